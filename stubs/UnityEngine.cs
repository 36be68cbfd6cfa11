// Stand-in for the Unity engine's runtime: objects with Unity's fake null, GameObjects, components and transforms,
// the message methods (Awake, OnEnable, Start, Update, ...), a frame loop on a simulated clock with coroutines,
// scenes, asset bundles read as a list of asset paths, and the small static services src/ calls.
// EngineLoop is the host's side (the game's executable runs the frames); it is not Unity API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        static int nextId;
        int id;
        internal bool destroyed;
        string objectName = "";

        public Object() { Register(); }
        void Register() { id = ++nextId; destroyed = false; live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        void Kill() { destroyed = true; live.Remove(this); EngineLoop.worldVersion++; }

        public static void Destroy(Object o)
        {
            // Destroy takes effect at once here, running OnDisable and OnDestroy and removing the
            // object before the call returns, unlike Unity, which delays destruction until after
            // the current Update loop; passing a Transform silently does nothing here, while Unity
            // logs an error.
            if (!o || o is Transform) return;
            if (o is GameObject g)
            {
                bool active = g.activeInHierarchy;
                foreach (var child in g.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in g.components.ToArray()) DestroyComponent(c, active);
                g.transform.parentTransform?.children.Remove(g.transform);
                g.Kill();
            }
            else if (o is Component c) DestroyComponent(c, c.gameObject.activeInHierarchy);
            else o.Kill();
        }

        static void DestroyComponent(Component c, bool active)
        {
            if (c.awoken && active && c is Behaviour b && b.enabled) EngineLoop.Send(c, "OnDisable");
            if (c.awoken) EngineLoop.Send(c, "OnDestroy");
            c.gameObject.components.Remove(c);
            c.Kill();
        }

        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go) go.root.sceneHandle = SceneManager.DontDestroyOnLoadHandle;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            var all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in live)
                if (o is T t && (o is GameObject g ? g.activeInHierarchy :
                    !(o is Component c) || c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled))) found.Add(t);
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, Quaternion.identity);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, position, rotation);

        static Object Clone(Object original, Vector3? position, Quaternion rotation)
        {
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = (Object)original.MemberwiseClone();
                copy.Register();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(source, null, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component component) Remap(component, map);
            if (position.HasValue) { root.transform.position = position.Value; root.transform.rotation = rotation; }
            if (root.activeInHierarchy) GameObject.Activation(root, true);
            return map[original];
        }

        static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)source.MemberwiseClone();
            copy.Register();
            copy.isAsset = false;
            copy.sceneHandle = SceneManager.activeHandle;
            copy.components = new List<Component>();
            map[source] = copy;
            foreach (var component in source.components)
            {
                var clone = (Component)component.MemberwiseClone();
                clone.Register();
                clone.gameObject = copy;
                clone.awoken = false;
                if (clone is MonoBehaviour script) script.started = false;
                copy.components.Add(clone);
                map[component] = clone;
                if (clone is Transform t)
                {
                    copy.transform = t;
                    t.children = new List<Transform>();
                    t.parentTransform = parent;
                    parent?.children.Add(t);
                }
            }
            foreach (var child in source.transform.children) CopyTree(child.gameObject, copy.transform, map);
            return copy;
        }

        // References from a copied component into the copied hierarchy point at the copies.
        static void Remap(Component component, Dictionary<Object, Object> map)
        {
            for (var type = component.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(component) is Object value &&
                        map.TryGetValue(value, out var copy) && field.Name != "parentTransform")
                        field.SetValue(component, copy);
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool isAsset;
        internal int sceneHandle = SceneManager.activeHandle;
        bool active = true;
        int layerIndex;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; internal set; }
        public int layer { get => layerIndex; set { layerIndex = value; EngineLoop.worldVersion++; } }
        internal GameObject root { get { var t = transform; while (!ReferenceEquals(t.parentTransform, null)) t = t.parentTransform; return t.gameObject; } }
        public Scene scene => new Scene { handle = root.sceneHandle };
        public bool activeInHierarchy => active && (ReferenceEquals(transform.parentTransform, null) ? !isAsset : transform.parentTransform.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Activation(this, !was);
            EngineLoop.worldVersion++;
        }

        // Runs Awake/OnEnable (or OnDisable) down the hierarchy when it becomes active (inactive).
        internal static void Activation(GameObject go, bool nowActive)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c.destroyed) continue;
                if (nowActive) Wake(c);
                else if (c.awoken && c is Behaviour b && b.enabled) EngineLoop.Send(c, "OnDisable");
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.active) Activation(child.gameObject, nowActive);
        }

        static void Wake(Component c)
        {
            if (!c.awoken) { c.awoken = true; EngineLoop.Send(c, "Awake"); }
            if (!c.destroyed && c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) EngineLoop.Send(c, "OnEnable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(required.type) == null) AddComponent(required.type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            EngineLoop.worldVersion++;
            if (activeInHierarchy) Wake(c);
            return c;
        }

        internal Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (var c in components) if (c is T t) found.Add(t);
            return found.ToArray();
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components) if (c is T t) found.Add(t);
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var half = type == PrimitiveType.Capsule ? new Vector3(.5f, 1f, .5f) : new Vector3(.5f, .5f, .5f);
            var mesh = new Mesh { name = type.ToString() };
            var corners = new Vector3[8];
            // Every primitive here gets the same eight-corner box mesh (taller for Capsule),
            // unlike Unity, which builds a real sphere, capsule, cylinder, plane or quad mesh for
            // each type.
            for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
            mesh.vertices = corners;
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            // Sphere, Cylinder, Plane and Quad all get a BoxCollider here, unlike Unity, which
            // gives Sphere a SphereCollider, Cylinder a CapsuleCollider, and Plane and Quad a
            // MeshCollider.
            if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        internal bool awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                if (awoken && gameObject.activeInHierarchy) EngineLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => isEnabled && awoken && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine, owner = this };
            EngineLoop.Step(coroutine);
            if (!coroutine.done) EngineLoop.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance here, unlike Unity, which calls both
        /// when CreateInstance makes a ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        Vector3 localPositionValue, localScaleValue = Vector3.one;
        Quaternion localRotationValue = Quaternion.identity;

        public Vector3 localPosition { get => localPositionValue; set { localPositionValue = value; EngineLoop.worldVersion++; } }
        public Quaternion localRotation { get => localRotationValue; set { localRotationValue = value; EngineLoop.worldVersion++; } }
        public Vector3 localScale { get => localScaleValue; set { localScaleValue = value; EngineLoop.worldVersion++; } }
        bool HasParent => !ReferenceEquals(parentTransform, null);
        public Vector3 position
        {
            get => HasParent ? parentTransform.TransformPoint(localPositionValue) : localPositionValue;
            set => localPosition = HasParent ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => HasParent ? parentTransform.rotation * localRotationValue : localRotationValue;
            set => localRotation = HasParent ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 lossyScale => HasParent ? Vector3.Scale(parentTransform.lossyScale, localScaleValue) : localScaleValue;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }

        public Vector3 TransformPoint(Vector3 p)
        {
            var world = localRotationValue * Vector3.Scale(localScaleValue, p) + localPositionValue;
            return HasParent ? parentTransform.TransformPoint(world) : world;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (HasParent) p = parentTransform.InverseTransformPoint(p);
            p = Quaternion.Inverse(localRotationValue) * (p - localPositionValue);
            return new Vector3(p.x / localScaleValue.x, p.y / localScaleValue.y, p.z / localScaleValue.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            int handle = gameObject.root.sceneHandle;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (!HasParent) gameObject.sceneHandle = handle;
            if (worldPositionStays)
            {
                position = p; rotation = r;
                var ps = HasParent ? parentTransform.lossyScale : Vector3.one;
                localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
            }
            EngineLoop.worldVersion++;
            if (wasActive != gameObject.activeInHierarchy) GameObject.Activation(gameObject, !wasActive);
        }

        public void LookAt(Vector3 target) { rotation = Quaternion.LookRotation(target - position); }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; !ReferenceEquals(t, null); t = t.parentTransform) if (ReferenceEquals(t, other)) return true;
            return false;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal bool done;
        internal int steppedFrame;
        internal Func<bool> waiting;
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForSecondsRealtime
    {
        internal readonly float until;
        public WaitForSecondsRealtime(float seconds) { until = Time.realtimeSinceStartup + seconds; }
    }
    public class AsyncOperation : YieldInstruction { public bool isDone { get; internal set; } }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance(float step)
        {
            frameCount++;
            unscaledTime += step;
            realtimeSinceStartup += step;
            time += step * timeScale;
        }
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static void Quit() { EngineLoop.quitRequested = true; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Without -nographics this always reports OpenGLCore, unlike Unity, which reports
        /// whichever graphics API the player actually started with.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-nographics") >= 0 ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.OpenGLCore;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in Object.live) if (o is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public static class JsonUtility
    {
        // The public fields of plain value types, as JSON.
        public static string ToJson(object obj)
        {
            var parts = new List<string>();
            // Only public string, bool and primitive fields are written here, and a null string
            // field is dropped; Unity also serializes nested serializable classes, arrays, lists
            // and private fields marked SerializeField.
            foreach (var field in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var value = field.GetValue(obj);
                if (value is string s) parts.Add("\"" + field.Name + "\":\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
                else if (value is bool b) parts.Add("\"" + field.Name + "\":" + (b ? "true" : "false"));
                else if (value is IConvertible c && value.GetType().IsPrimitive) parts.Add("\"" + field.Name + "\":" + c.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return "{" + string.Join(",", parts) + "}";
        }
    }

    public sealed class AssetBundle : Object
    {
        readonly List<string> paths = new List<string>();
        readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        // The bundle file is read as its list of asset paths, one a line.
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var line in File.ReadAllLines(path)) if (line.Trim().Length > 0) bundle.paths.Add(line.Trim());
            return bundle;
        }

        public string[] GetAllScenePaths() => paths.FindAll(p => p.EndsWith(".unity", StringComparison.OrdinalIgnoreCase)).ToArray();

        public T LoadAsset<T>(string path) where T : Object
        {
            if (!paths.Contains(path)) return null;
            if (!loaded.TryGetValue(path, out var asset) || !asset)
            {
                // The asset is a new, empty T carrying only its path as a name, unlike Unity,
                // which returns the asset stored in the bundle with its data. The same object is
                // returned again until it is destroyed.
                asset = (Object)Activator.CreateInstance(typeof(T), true);
                asset.name = path;
                loaded[path] = asset;
            }
            return asset as T;
        }
    }

    // The host's frame loop on a simulated clock: not Unity API.
    public static class EngineLoop
    {
        public const float StepSeconds = 1f / 30f;
        public static bool quitRequested;
        internal static int worldVersion;
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Frame()
        {
            SceneManager.FinishLoads();
            Time.Advance(StepSeconds);
            var scripts = new List<MonoBehaviour>();
            foreach (var o in Object.live) if (o is MonoBehaviour m && m.isActiveAndEnabled) scripts.Add(m);
            foreach (var m in scripts) if (!m.started && m.isActiveAndEnabled) { m.started = true; Send(m, "Start"); }
            // FixedUpdate runs exactly once per frame here, unlike Unity, which runs it zero or
            // more times per frame to follow its own fixed timestep.
            foreach (var m in scripts) if (m.isActiveAndEnabled) Send(m, "FixedUpdate");
            foreach (var m in scripts) if (m.isActiveAndEnabled) Send(m, "Update");
            foreach (var c in coroutines.ToArray())
            {
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) c.done = true;
                else if (c.steppedFrame < Time.frameCount && (c.waiting == null || !c.waiting())) Step(c);
                if (c.done) coroutines.Remove(c);
            }
            foreach (var m in scripts) if (m.isActiveAndEnabled) Send(m, "LateUpdate");
        }

        // Frames until that much simulated time has passed or Application.Quit was called; true when quit.
        public static bool RunFor(float seconds)
        {
            float end = Time.unscaledTime + seconds;
            while (!quitRequested && Time.unscaledTime < end) Frame();
            return quitRequested;
        }

        internal static void Step(Coroutine c)
        {
            c.steppedFrame = Time.frameCount;
            try
            {
                if (!c.routine.MoveNext()) { c.done = true; return; }
                var current = c.routine.Current;
                if (current is WaitForSeconds wait) { float until = Time.time + wait.seconds; c.waiting = () => Time.time < until; }
                else if (current is WaitForSecondsRealtime real) c.waiting = () => Time.realtimeSinceStartup < real.until;
                else if (current is Coroutine other) c.waiting = () => !other.done;
                else if (current is AsyncOperation operation) c.waiting = () => !operation.isDone;
                else c.waiting = null;
            }
            catch (Exception error) { c.done = true; Report(error); }
        }

        internal static void Send(Object target, string message)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException error) { Report(error.InnerException); }
        }

        internal static void Report(Exception error) { Console.Out.WriteLine("[Error  :  Unity Log] " + error); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public string name => SceneManager.names.TryGetValue(handle, out var n) ? n : "";
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;
        internal static int activeHandle = 1;
        internal static readonly Dictionary<int, string> names = new Dictionary<int, string> { { -1, "DontDestroyOnLoad" }, { 1, "title" } };
        static readonly List<(string name, AsyncOperation operation)> pending = new List<(string, AsyncOperation)>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene { handle = activeHandle };
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { go.sceneHandle = scene.handle; }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            var operation = new AsyncOperation();
            pending.Add((sceneName, operation));
            return operation;
        }

        // Single mode: the active scene's objects go, but those under DontDestroyOnLoad and the catalog's assets.
        public static void LoadScene(string sceneName)
        {
            // The load happens at once and creates no objects, so the scene is only a new handle
            // and name; Unity finishes LoadScene in the next frame and instantiates the scene's
            // contents before sceneLoaded fires.
            foreach (var o in Object.live.ToArray())
                if (o is GameObject go && o && !go.isAsset && ReferenceEquals(go.transform.parentTransform, null) && go.sceneHandle != DontDestroyOnLoadHandle)
                    Object.Destroy(go);
            activeHandle = names.Count + 1;
            names[activeHandle] = sceneName;
            try { sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single); }
            catch (Exception error) { EngineLoop.Report(error); }
        }

        internal static void FinishLoads()
        {
            var loads = pending.ToArray();
            pending.Clear();
            // Every pending asynchronous load finishes in full at the start of the next Frame,
            // unlike Unity, where loading can span several frames and isDone tracks its progress.
            foreach (var (sceneName, operation) in loads) { LoadScene(sceneName); operation.isDone = true; }
        }
    }
}
