// Stand-in for Unity's Addressables as Risk of Rain 2 ships them: one resource locator, the game's content catalog,
// whose keys are the game addresses the plug-in loads, each mapped to one game asset of the right type, made once
// on first load. Loading completes at once.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation { string PrimaryKey { get; } Type ResourceType { get; } }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        public T Result { get; }
        internal AsyncOperationHandle(T result) { Result = result; }
        /// <summary>
        /// Every handle here is complete from the moment it is made, so this returns at once. In
        /// Unity's Addressables, WaitForCompletion blocks until a load that may still be running
        /// has finished.
        /// </summary>
        public T WaitForCompletion() => Result;
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly IResourceLocator[] locators = { GameAssetCatalog.instance };
        public static IEnumerable<IResourceLocator> ResourceLocators => locators;
        /// <summary>
        /// The asset is built or fetched from the catalog before the handle is created, so the load
        /// has finished when this returns. In Unity, LoadAssetAsync starts a load that completes
        /// later. The location's ResourceType is not consulted here.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(IResourceLocation location) =>
            new AsyncOperationHandle<T>((T)(object)GameAssetCatalog.instance.Get(location.PrimaryKey));
    }

    sealed class GameAssetCatalog : IResourceLocator
    {
        internal static readonly GameAssetCatalog instance = new GameAssetCatalog();

        sealed class Location : IResourceLocation
        {
            public string PrimaryKey { get; set; }
            public Type ResourceType { get; set; }
        }

        readonly Dictionary<string, (Type type, Func<Object> make)> entries = new Dictionary<string, (Type, Func<Object>)>
        {
            ["RoR2/Base/foggyswamp/foggyswamp.asset"] = (typeof(SceneDef), () => SceneDef.MakeStage("foggyswamp", 2,
                SceneCollection.Make("sgStage3", SceneDef.MakeStage("frozenwall", 3, null), SceneDef.MakeStage("wispgraveyard", 3, null)))),
            ["RoR2/Base/foggyswamp/dpFoggySwampMonsters.asset"] = (typeof(DccsPool), () => Asset<DccsPool>("dpFoggySwampMonsters")),
            ["RoR2/Base/foggyswamp/dpFoggySwampInteractables.asset"] = (typeof(DccsPool), () => Asset<DccsPool>("dpFoggySwampInteractables")),
            ["RoR2/Base/Teleporters/iscTeleporter.asset"] = (typeof(InteractableSpawnCard), () => Card<InteractableSpawnCard>("iscTeleporter",
                Prefab("Teleporter1", go => go.AddComponent<TeleporterInteraction>()))),
            ["RoR2/CU8/LemurianEgg/iscLemurianEgg.asset"] = (typeof(InteractableSpawnCard), () => Card<InteractableSpawnCard>("iscLemurianEgg",
                Prefab("LemurianEgg", null))),
            ["RoR2/Base/NewtStatue/NewtStatue.prefab"] = (typeof(GameObject), () => Prefab("NewtStatue", go => go.AddComponent<UnlockableGranter>())),
            ["RoR2/Base/Chest1/Chest1.prefab"] = (typeof(GameObject), () => Prefab("Chest1", null)),
            ["RoR2/Base/Wisp/cscLesserWisp.asset"] = (typeof(CharacterSpawnCard), () => Card<CharacterSpawnCard>("cscLesserWisp", null)),
            ["RoR2/Base/GreaterWisp/cscGreaterWisp.asset"] = (typeof(CharacterSpawnCard), () => Card<CharacterSpawnCard>("cscGreaterWisp", null)),
        };
        readonly Dictionary<string, Object> made = new Dictionary<string, Object>();

        public IEnumerable<object> Keys => entries.Keys;

        public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
        {
            locations = null;
            if (!(key is string address) || !entries.TryGetValue(address, out var entry) || !type.IsAssignableFrom(entry.type)) return false;
            locations = new List<IResourceLocation> { new Location { PrimaryKey = address, ResourceType = entry.type } };
            return true;
        }

        internal Object Get(string address)
        {
            if (!made.TryGetValue(address, out var asset)) made[address] = asset = entries[address].make();
            return asset;
        }

        // The game side's own access to a catalog asset (the boot takes foggyswamp from here).
        internal static T Load<T>(string address) where T : Object => (T)instance.Get(address);

        static T Asset<T>(string name) where T : ScriptableObject
        {
            var asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            return asset;
        }

        static T Card<T>(string name, GameObject prefab) where T : SpawnCard
        {
            var card = Asset<T>(name);
            card.prefab = prefab;
            return card;
        }

        static GameObject Prefab(string name, Action<GameObject> build)
        {
            var prefab = new GameObject(name) { isAsset = true };
            build?.Invoke(prefab);
            return prefab;
        }
    }
}
