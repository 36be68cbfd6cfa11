// Stand-in for Risk of Rain 2's characters, teams, catalogs, damage records, cameras, layers and hulls:
// plain components holding what is set on them. Respawn, teleport and the body list work; motors, AI,
// damage, buffs' effects and models are not rebuilt.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace EntityStates
{
    public class EntityState { }
    public struct SerializableEntityStateType { public string typeName; }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject { }
}

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour { }
}

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster, Lunar, Void }
    public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.None; }

    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;

        public bool isPlayerControlled, hasEffectiveAuthority, isChampion;
        public CharacterMaster master;
        public Transform aimOriginTransform;
        public HurtBox mainHurtBox;
        public BodyIndex bodyIndex = BodyIndex.None;
        public float baseMaxHealth, baseMoveSpeed, baseDamage;
        public VehicleSeat currentVehicle;
        internal readonly List<(BuffDef buff, float expiry)> timedBuffs = new List<(BuffDef, float)>();

        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up;

        public void AddTimedBuff(BuffDef buffDef, float duration) { timedBuffs.Add((buffDef, Time.time + duration)); }

        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }
        void OnDestroy() { instancesList.Remove(this); }
        void Start() { onBodyStartGlobal?.Invoke(this); }
    }

    public class CharacterMotor : MonoBehaviour { public Vector3 velocity; public bool isGrounded; }

    public class InputBankTest : MonoBehaviour
    {
        /// <summary>
        /// Only the current state is kept here, while the game's ButtonState also keeps the
        /// previous one so that it can tell when a press has just begun.
        /// </summary>
        public class ButtonState { public bool down; public void PushState(bool newState) { down = newState; } }
        public Vector3 moveVector;
        public ButtonState skill1 = new ButtonState(), skill2 = new ButtonState(), skill3 = new ButtonState(),
            skill4 = new ButtonState(), jump = new ButtonState(), interact = new ButtonState(), sprint = new ButtonState();
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public MasterCatalog.MasterIndex masterIndex = MasterCatalog.MasterIndex.none;
        CharacterBody body;

        public CharacterBody GetBody() { return body ? body : null; }

        // Gives the master a new body standing at position (no prefab is copied: the body is plain).
        public CharacterBody Respawn(Vector3 position, Quaternion rotation)
        {
            if (body) Destroy(body.gameObject);
            var go = new GameObject(bodyPrefab ? bodyPrefab.name : "SurvivorBody");
            go.transform.position = position;
            go.transform.rotation = rotation;
            body = go.AddComponent<CharacterBody>();
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            go.AddComponent<InputBankTest>();
            go.AddComponent<Interactor>();
            body.master = this;
            foreach (var user in NetworkUser.readOnlyInstancesList)
                if (user && user.master == this) { body.isPlayerControlled = true; body.hasEffectiveAuthority = true; }
            return body;
        }

        public void TrueKill()
        {
            if (body) Destroy(body.gameObject);
            Destroy(gameObject);
        }
    }

    public class VehicleSeat : MonoBehaviour
    {
        /// <summary>
        /// No body is ever seated in this stub, so hasPassenger is false and ejecting does nothing,
        /// whereas in the game both follow the seat's passenger.
        /// </summary>
        public bool hasPassenger => false;
        public void EjectPassenger() { }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float combinedHealth = 100f, fullCombinedHealth = 100f;
        public bool alive => combinedHealth > 0f;
        public void Suicide() { combinedHealth = 0f; Destroy(gameObject); }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
        /// <summary>
        /// The body is empty here, so the model is not moved along with the body each frame as the
        /// game's ModelLocator does.
        /// </summary>
        public void LateUpdate() { }
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo { public Renderer renderer; public Material defaultMaterial; }
        public enum VisibilityLevel { Invisible, Cloaked, Revealed, Visible }
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public VisibilityLevel visibility = VisibilityLevel.Visible;
        public int invisibilityCount;
#pragma warning disable CS0414 // read by src/ through reflection
        float fade = 1f, distanceFade = 1f, firstPersonFade = 1f;
#pragma warning restore CS0414
    }

    public class HurtBox : MonoBehaviour { public HealthComponent healthComponent; }
    public class HurtBoxGroup : MonoBehaviour { public HurtBox[] hurtBoxes = new HurtBox[0]; public HurtBox mainHurtBox; }

    public class ChildLocator : MonoBehaviour
    {
        public struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
        public Transform FindChild(string childName)
        {
            foreach (var pair in transformPairs) if (pair.name == childName) return pair.transform;
            return null;
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityStates.SerializableEntityStateType initialStateType, mainStateType;
        public EntityStates.EntityState state;
    }

    public class GenericSkill : MonoBehaviour { public Skills.SkillDef skillDef; }
    public class Interactor : MonoBehaviour { }

    public static class TeleportHelper
    {
        /// <summary>
        /// Only the transform is moved here, while the game's helper also moves the body's
        /// character motor.
        /// </summary>
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition) { body.transform.position = targetFootPosition; }
    }

    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        // No bodies are registered in the stand-in.
        public static BodyIndex FindBodyIndex(string bodyName) => BodyIndex.None;
        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => null;
    }

    public static class MasterCatalog
    {
        public struct MasterIndex : IEquatable<MasterIndex>
        {
            readonly int value;
            public MasterIndex(int value) { this.value = value; }
            public static readonly MasterIndex none = new MasterIndex(-1);
            public bool isValid => value >= 0;
            public bool Equals(MasterIndex other) => value == other.value;
            public override bool Equals(object obj) => obj is MasterIndex other && Equals(other);
            public override int GetHashCode() => value;
            public override string ToString() => value.ToString();
            public static bool operator ==(MasterIndex a, MasterIndex b) => a.value == b.value;
            public static bool operator !=(MasterIndex a, MasterIndex b) => a.value != b.value;
        }
        // No masters are registered in the stand-in.
        public static MasterIndex FindMasterIndex(string masterName) => MasterIndex.none;
        public static GameObject GetMasterPrefab(MasterIndex masterIndex) => null;
    }

    public class DamageInfo { public bool rejected; }
    public class DamageReport
    {
        public HealthComponent victim;
        public CharacterBody attackerBody;
        public float damageDealt, combinedHealthBeforeDamage;
        public DamageInfo damageInfo;
    }

    public class BulletAttack
    {
        public enum FalloffModel { None }
        public GameObject owner, weapon;
        public Vector3 origin, aimVector;
        public float damage, force, procCoefficient, maxDistance;
        public bool isCrit;
        public LayerMask hitMask, stopperMask;
        public FalloffModel falloffModel;
        public void Fire() { } // damage is not rebuilt
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
#pragma warning disable CS0067 // never raised: damage is not rebuilt
        public static event Action<DamageReport> onServerDamageDealt;
#pragma warning restore CS0067
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public class CameraRigController : MonoBehaviour { public GameObject firstPersonTarget; }

    public class SceneCamera : MonoBehaviour
    {
        public static Camera _camera;
        public Camera camera => GetComponent<Camera>();
        public CameraRigController cameraRigController
        {
            get
            {
                for (var t = transform; t; t = t.parent) { var rig = t.GetComponent<CameraRigController>(); if (rig) return rig; }
                return null;
            }
        }
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 12 };
        public static readonly LayerIndex collideWithCharacterHullOnly = new LayerIndex { intVal = 15 };
        public static readonly LayerIndex postProcess = new LayerIndex { intVal = 20 };
    }

    public class MapZone : MonoBehaviour
    {
        public enum TriggerType { TriggerEnter, TriggerExit }
        public enum ZoneType { OutOfBounds }
        public TriggerType triggerType;
        public ZoneType zoneType;
    }

    public class JumpVolume : MonoBehaviour
    {
        public TeamIndex acceptTeam;
        public float time;
        public Vector3 jumpVelocity;
        public bool AllowAirControl, disableFallDamage;
        public string jumpSoundString;
        public UnityEngine.Events.UnityEvent<CharacterBody> onJump;
    }

    public enum HullClassification { Human, Golem, BeetleQueen }
    [Flags] public enum HullMask { Human = 1, Golem = 2, BeetleQueen = 4 }

    public struct HullDef
    {
        public float radius, height;
        static readonly HullDef[] hulls = {
            new HullDef { radius = 0.5f, height = 2f },   // Human
            new HullDef { radius = 1f, height = 4f },     // Golem
            new HullDef { radius = 5f, height = 10f },    // BeetleQueen
        };
        public static HullDef Find(HullClassification hullClassification) => hulls[(int)hullClassification];
    }

    public class SerializableBitArray
    {
        readonly bool[] bits;
        public SerializableBitArray(int length) { bits = new bool[length]; }
        public bool this[int index] { get => bits[index]; set => bits[index] = value; }
    }
}
