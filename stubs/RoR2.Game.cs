// Stand-in for Risk of Rain 2's application side: scene definitions and the scene catalog, unlockables, buffs,
// content packs and their providers, the game's boot (RoR2Application.Boot, host side), the console with its
// [ConCommand] commands (`host`, `pregame_start_run`), network users, the run with its stage travel, and the stage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public enum SceneType { Invalid, Menu, Stage, Intermission }

    public class SceneDef : ScriptableObject
    {
        public string cachedName, baseSceneNameOverride, nameToken, subtitleToken, loreToken, portalSelectionMessageString;
        public bool isOfflineScene, suppressPlayerEntry, suppressNpcEntry, blockOrbitalSkills, shouldIncludeInLogbook, hasSafeStart, filterOutOfBazaar;
        public int stageOrder;
        public SceneType sceneType;
        public ExpansionManagement.ExpansionDef requiredExpansion;
        public Color environmentColor;
        public Texture previewTexture;
        public Material portalMaterial;
        public GameObject dioramaPrefab;
        public SceneCollection destinationsGroup;
        public object sceneAddress, previewTextureReference, portalMaterialReference, dioramaPrefabAddress;

        // A game stage as the catalog holds it (used by the boot and the content catalog).
        internal static SceneDef MakeStage(string name, int stageOrder, SceneCollection destinations)
        {
            var scene = CreateInstance<SceneDef>();
            scene.name = scene.cachedName = name;
            scene.nameToken = "MAP_" + name.ToUpperInvariant() + "_TITLE";
            scene.subtitleToken = "MAP_" + name.ToUpperInvariant() + "_SUBTITLE";
            scene.loreToken = "MAP_" + name.ToUpperInvariant() + "_LORE";
            scene.stageOrder = stageOrder;
            scene.sceneType = SceneType.Stage;
            scene.shouldIncludeInLogbook = true;
            scene.destinationsGroup = destinations;
            return scene;
        }
    }

    public class SceneCollection : ScriptableObject
    {
        [Serializable] public struct SceneEntry { public SceneDef sceneDef; public float weight; }
        private SceneEntry[] _sceneEntries = new SceneEntry[0];
        public IReadOnlyList<SceneEntry> sceneEntries => _sceneEntries;

        internal static SceneCollection Make(string name, params SceneDef[] scenes)
        {
            var group = CreateInstance<SceneCollection>();
            group.name = name;
            group._sceneEntries = scenes.Select(s => new SceneEntry { sceneDef = s, weight = 1f }).ToArray();
            return group;
        }
    }

    public static class SceneCatalog
    {
        static SceneDef[] sceneDefs = new SceneDef[0];
        public static SceneDef[] allSceneDefs => sceneDefs;
        public static IEnumerable<SceneDef> allStageSceneDefs => sceneDefs.Where(s => s.sceneType == SceneType.Stage);
        public static SceneDef FindSceneDef(string name) => Array.Find(sceneDefs, s => s.cachedName == name);
        internal static void SetSceneDefs(IEnumerable<SceneDef> defs) { sceneDefs = defs.Distinct().ToArray(); }
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName, nameToken;
        public Func<string> getHowToUnlockString, getUnlockedString;
        public bool hidden;
    }

    public class BuffDef { public string name; }

    public static class RoR2Content
    {
        public static class Buffs { public static BuffDef HiddenInvincibility = new BuffDef { name = "bdHiddenInvincibility" }; }
    }

    public static class RoR2Application
    {
        public static object CachedCoroutineWaitForEndOfFrame;
        public static event Action onLoad;
        public static bool loadFinished;

        // Host side (not the game's API): the game's boot. Loads the content packs, creates the console,
        // fills the scene catalog with the game's stages and the packs' scenes, then raises onLoad.
        public static void Boot()
        {
            var packs = ContentManager.LoadContentPacks();
            if (!Console.instance)
            {
                var console = new GameObject("Console");
                UnityEngine.Object.DontDestroyOnLoad(console);
                console.AddComponent<Console>();
            }
            var foggyswamp = UnityEngine.AddressableAssets.GameAssetCatalog.Load<SceneDef>("RoR2/Base/foggyswamp/foggyswamp.asset");
            var stage2 = SceneCollection.Make("sgStage2", foggyswamp);
            var scenes = new List<SceneDef> { SceneDef.MakeStage("golemplains", 1, stage2), SceneDef.MakeStage("blackbeach", 1, stage2), foggyswamp };
            scenes.AddRange(foggyswamp.destinationsGroup.sceneEntries.Select(e => e.sceneDef));
            foreach (var pack in packs) scenes.AddRange(pack.sceneDefs);
            SceneCatalog.SetSceneDefs(scenes);
            loadFinished = true;
            onLoad?.Invoke();
        }
    }

    public class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }

        public void SubmitCmd(NetworkUser sender, string cmd)
        {
            // Words are split on whitespace only, so quotes do not hold an argument together as
            // they do in the game's console.
            var words = (cmd ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            var command = FindCommand(words[0]);
            if (command == null) { System.Console.WriteLine("Unknown command: " + words[0]); return; }
            var args = new ConCommandArgs { sender = sender, commandName = words[0], userArgs = words.Skip(1).ToList() };
            // The command's flags, such as SenderMustBeServer, are not checked before it runs,
            // unlike in the game's console.
            try { command.Invoke(null, new object[] { args }); }
            catch (TargetInvocationException error)
            {
                var inner = error.InnerException;
                System.Console.WriteLine(inner is ConCommandException ? inner.Message : inner.ToString());
            }
        }

        // The static method marked [ConCommand(commandName = name)], in any loaded assembly that can declare one.
        static MethodInfo FindCommand(string name)
        {
            var own = typeof(ConCommandAttribute).Assembly;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly != own && (assembly.IsDynamic ||
                    !assembly.GetReferencedAssemblies().Any(r => r.Name == own.GetName().Name))) continue;
                foreach (var type in assembly.GetTypes())
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (method.GetCustomAttributes<ConCommandAttribute>().Any(a => a.commandName == name)) return method;
            }
            return null;
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : Attribute { public string commandName, helpText; public ConVarFlags flags; }

    [Flags] public enum ConVarFlags { None = 0, SenderMustBeServer = 1 }

    public struct ConCommandArgs { public List<string> userArgs; public NetworkUser sender; public string commandName; }

    public class ConCommandException : Exception { public ConCommandException(string message) : base(message) { } }

    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }

        [ConCommand(commandName = "host", helpText = "Hosts a game on this machine.")]
        static void CCHost(ConCommandArgs args) { Host(); }

        [ConCommand(commandName = "pregame_start_run", flags = ConVarFlags.SenderMustBeServer, helpText = "Starts the run from the lobby.")]
        static void CCPregameStartRun(ConCommandArgs args)
        {
            if (!NetworkServer.active) Host();
            var run = new GameObject("Run");
            DontDestroyOnLoad(run);
            // The Run component here loads no stage by itself, and nothing happens until
            // AdvanceStage is called, whereas the game's run goes to its first stage on its own.
            run.AddComponent<Run>();
        }

        // The server is up, with a lobby and one local user whose master waits for a body.
        static void Host()
        {
            NetworkServer.active = true;
            var pregame = new GameObject("PreGameController");
            DontDestroyOnLoad(pregame);
            pregame.AddComponent<PreGameController>();
            var master = new GameObject("PlayerMaster");
            DontDestroyOnLoad(master);
            var user = new GameObject("NetworkUser");
            DontDestroyOnLoad(user);
            user.AddComponent<NetworkUser>().master = master.AddComponent<CharacterMaster>();
        }
    }

    public class NetworkUser : MonoBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();
        public CharacterMaster master;
        void Awake() { instances.Add(this); }
        void OnDestroy() { instances.Remove(this); }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }

        public void AdvanceStage(SceneDef nextScene) { StartCoroutine(LoadStage(nextScene)); }

        IEnumerator LoadStage(SceneDef sceneDef)
        {
            yield return SceneManager.LoadSceneAsync(sceneDef.cachedName);
            new GameObject("Stage").AddComponent<Stage>().sceneDef = sceneDef;
        }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public SceneDef sceneDef;
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public class ModelPanelParameters : MonoBehaviour
    {
        public Transform focusPointTransform, cameraPositionTransform;
        public float minDistance, maxDistance;
        public UnityEngine.Events.UnityEvent triggerOnLogbook;
    }

    public class UnlockableGranter : MonoBehaviour { public UnlockableDef unlockableDef; public string unlockableString; }

    public class MusicController : MonoBehaviour
    {
#pragma warning disable 67
        private static event Action<MusicController> pickTrackHook;
#pragma warning restore 67
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef { public string name; }
}

namespace RoR2.WwiseUtils
{
    public class SoundbankLoader : UnityEngine.MonoBehaviour
    {
#pragma warning disable 169
        private static int pendingLoads;
#pragma warning restore 169
    }
}

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs { public float progress; public void ReportProgress(float fraction) { progress = fraction; } }
    public class GetContentPackAsyncArgs { public ContentPack output; public float progress; public void ReportProgress(float fraction) { progress = fraction; } }
    public class FinalizeAsyncArgs { public float progress; public void ReportProgress(float fraction) { progress = fraction; } }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> assets = new List<T>();
        public void Add(T[] newAssets) { assets.AddRange(newAssets); }
        internal void CopyFrom(NamedAssetCollection<T> source) { assets.Clear(); assets.AddRange(source.assets); }
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public NamedAssetCollection<SceneDef> sceneDefs = new NamedAssetCollection<SceneDef>();
        public NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();
        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.sceneDefs.CopyFrom(src.sceneDefs);
            dest.unlockableDefs.CopyFrom(src.unlockableDefs);
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        // The boot's content load: every provider's three steps, each run to its end, one content pack per provider.
        internal static List<ContentPack> LoadContentPacks()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (var provider in providers) RunToEnd(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            var packs = new List<ContentPack>();
            foreach (var provider in providers)
            {
                var args = new GetContentPackAsyncArgs { output = new ContentPack() };
                RunToEnd(provider.GenerateContentPackAsync(args));
                packs.Add(args.output);
            }
            foreach (var provider in providers) RunToEnd(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            return packs;
        }

        /// <summary>
        /// Only yielded IEnumerator values are followed, and they run to their end at once. Any
        /// other yielded value, such as an AsyncOperation, is stepped past without waiting, unlike
        /// Unity's coroutine runner.
        /// </summary>
        static void RunToEnd(IEnumerator steps) { while (steps.MoveNext()) if (steps.Current is IEnumerator inner) RunToEnd(inner); }
    }
}
