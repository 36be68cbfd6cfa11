// Stand-in for Risk of Rain 2's teleporter, stage info and directors: plain components holding what is set
// on them. The scene director places the teleporter on the server and the director core answers spawn
// requests; monsters, money, bosses and teleporter charging are not rebuilt.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class TeleporterInteraction : MonoBehaviour
    {
        public enum ActivationState { Idle, Charging, Charged }
        public static TeleporterInteraction instance;
        public CombatDirector bossDirector, companionBoss;
        public BossGroup bossGroup;
        public ActivationState activationState = ActivationState.Idle;
        public float chargeFraction;
        public bool isCharged => activationState == ActivationState.Charged;
        public void OnInteractionBegin(Interactor activator) { } // charging is not rebuilt
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public class BossGroup : MonoBehaviour { public CombatSquad combatSquad; public string bestObservedName; }

    public class CombatSquad : MonoBehaviour
    {
        internal readonly List<CharacterMaster> membersList = new List<CharacterMaster>();
        public ReadOnlyCollection<CharacterMaster> readOnlyMembersList => membersList.AsReadOnly();
        public int memberCount => membersList.Count;
        public bool ContainsMember(CharacterMaster master) => membersList.Contains(master);
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance;
#pragma warning disable CS0649 // set by src/ through reflection
        internal NodeGraph groundNodesAsset, airNodesAsset;
#pragma warning restore CS0649
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public class PurchaseInteraction : MonoBehaviour { }
    public class DccsPool : ScriptableObject { }

    public class ClassicStageInfo : MonoBehaviour
    {
        public class BonusInteractibleCreditObject { public GameObject target; public int points; }
        public static ClassicStageInfo instance;
        public WeightedSelection<DirectorCard> monsterSelection;
        public int sceneDirectorInteractibleCredits, sceneDirectorMonsterCredits;
        public BonusInteractibleCreditObject[] bonusInteractibleCreditObjects;
        internal DccsPool monsterDccsPool, interactableDccsPool;
        public void SetMonsterDCCSP(DccsPool pool) { monsterDccsPool = pool; }
        public void SetInteractableDCCSP(DccsPool pool) { interactableDccsPool = pool; }
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public class WeightedSelection<T>
    {
        public struct ChoiceInfo { public T value; public float weight; }
        internal readonly List<ChoiceInfo> choices = new List<ChoiceInfo>();
        public int Count => choices.Count;
        public ChoiceInfo GetChoice(int index) => choices[index];
    }

    public class SpawnCard : ScriptableObject { public GameObject prefab; }
    public class CharacterSpawnCard : SpawnCard { }
    public class InteractableSpawnCard : SpawnCard { }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight;
        public SpawnCard GetSpawnCard() => spawnCard;
    }

    public struct RangeFloat { public float min, max; }

    public class CombatDirector : MonoBehaviour
    {
        public Transform customPlacementBase;
        public DirectorCard lastAttemptedMonsterCard;
        public string customName;
        public RangeFloat[] moneyWaveIntervals;
        public float creditMultiplier, minSeriesSpawnInterval, maxSeriesSpawnInterval, minRerollSpawnInterval, maxRerollSpawnInterval;
        public bool skipSpawnIfTooCheap;
        public WeightedSelection<DirectorCard> GetFinalMonsterCardSelection() => null; // monsters are not rebuilt
    }

    public class SceneDirector : MonoBehaviour
    {
        public bool usePlacedSpawnPoints;
        public SpawnCard teleporterSpawnCard;
        public DirectorCard lumerianEgg;
        public float expRewardCoefficient, eliteBias, spawnDistanceMultiplier;

        // On the server: the teleporter stands at the first ground node flagged TeleporterOK. Nothing else is placed.
        void Start()
        {
            if (!NetworkServer.active || !teleporterSpawnCard || !teleporterSpawnCard.prefab) return;
            var info = SceneInfo.instance;
            var graph = info ? info.groundNodesAsset : null;
            if (!graph || graph.nodes == null) return;
            foreach (var node in graph.nodes)
                if ((node.flags & NodeFlags.TeleporterOK) != 0)
                {
                    NetworkServer.Spawn(Instantiate(teleporterSpawnCard.prefab, node.position, Quaternion.identity));
                    return;
                }
        }
    }

    public class SpawnPoint : MonoBehaviour { }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance;
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }

        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            var prefab = request.spawnCard ? request.spawnCard.prefab : null;
            if (!prefab) return null;
            // Only the prefab and placementRule.position are used, so placementMode, rng,
            // teamIndexOverride and ignoreTeamMemberLimit are ignored. The game places by the
            // rule's mode, draws from rng and, for a character card, spawns a master on the chosen
            // team.
            var spawned = Instantiate(prefab, request.placementRule.position, Quaternion.identity);
            NetworkServer.Spawn(spawned);
            return spawned;
        }
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        { this.spawnCard = spawnCard; this.placementRule = placementRule; this.rng = rng; }
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Direct }
        public PlacementMode placementMode;
        public Vector3 position;
    }

    public class Xoroshiro128Plus
    {
        internal readonly ulong seed;
        public Xoroshiro128Plus(ulong seed) { this.seed = seed; }
    }
}
