// Stand-in for Unity: the player loop, lifecycle messages, destruction and scene loading (stand-in only, for the host and tests).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class PlayerLoop
    {
        public static Action<string> SceneBuilder;
        public static string[] SceneNames;
        public static bool QuitRequested { get; internal set; }
        public static readonly List<string> Log = new List<string>();
        public static event Action FrameStarted;
        public static event Action EndOfFrame;

        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Component> Components = new List<Component>();
        private static readonly List<Component> s_ticking = new List<Component>();
        private static readonly List<Component> s_snapshot = new List<Component>();
        private static readonly List<(Object obj, float time)> s_doomed = new List<(Object, float)>();
        private static readonly Dictionary<Type, (MethodInfo[] messages, int order)> s_types = new Dictionary<Type, (MethodInfo[], int)>();
        /// <summary>
        /// Only these seven messages are ever sent; Unity's FixedUpdate, OnApplicationQuit and
        /// other messages never run in this stub.
        /// </summary>
        private static readonly string[] s_names = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
        private const int Awake = 0, OnEnable = 1, Begin = 2, Update = 3, LateUpdate = 4, OnDisable = 5, OnDestroy = 6;
        private static string s_pendingScene;
        private static bool s_dirty;

        public static void Start(string firstScene)
        {
            var hooks = new List<(RuntimeInitializeLoadType type, MethodInfo method)>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string n = asm.GetName().Name;
                if (asm.IsDynamic || n.StartsWith("System") || n.StartsWith("Microsoft") || n.StartsWith("xunit") || n == "netstandard" || n == "mscorlib") continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var t in types)
                    if (t != null)
                        foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a) hooks.Add((a.loadType, m));
            }
            // Only three load types run here; hooks marked AfterAssembliesLoaded or
            // BeforeSplashScreen, which Unity also calls, are skipped.
            RunHooks(hooks, RuntimeInitializeLoadType.SubsystemRegistration);
            RunHooks(hooks, RuntimeInitializeLoadType.BeforeSceneLoad);
            if (firstScene != null) LoadNow(firstScene);
            RunHooks(hooks, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        private static void RunHooks(List<(RuntimeInitializeLoadType type, MethodInfo method)> hooks, RuntimeInitializeLoadType type)
        {
            foreach (var h in hooks)
                if (h.type == type)
                    Guard(() => h.method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null));
        }

        private static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Guard(() => FrameStarted?.Invoke());
            Snapshot();
            foreach (var c in s_snapshot)
                if (c._running && !c._started) { c._started = true; Call(c, Begin); }
            Tick(Update);
            Tick(LateUpdate);
            Guard(Canvas.RaiseWillRenderCanvases);
            Guard(() => EndOfFrame?.Invoke());
            for (int i = 0; i < s_doomed.Count; i++)
            {
                if (s_doomed[i].time > Time.time) continue;
                var o = s_doomed[i].obj;
                s_doomed.RemoveAt(i--);
                if (o) DestroyNow(o);
            }
            if (s_pendingScene != null)
            {
                string scene = s_pendingScene;
                s_pendingScene = null;
                LoadNow(scene);
            }
            if (s_dirty)
            {
                s_dirty = false;
                Components.RemoveAll(c => c._destroyed);
                s_ticking.RemoveAll(c => c._destroyed);
                GameObjects.RemoveAll(g => g._destroyed);
            }
        }

        private static void Snapshot()
        {
            s_snapshot.Clear();
            s_snapshot.AddRange(s_ticking);
        }

        private static void Tick(int message)
        {
            Snapshot();
            foreach (var c in s_snapshot)
                if (c._running && c._started) Call(c, message);
        }

        public static void Reset(bool keepPrefs = false)
        {
            foreach (var go in GameObjects.ToArray())
                if (!go._destroyed && go._transform._parent == null) DestroyNow(go);
            GameObjects.Clear();
            Components.Clear();
            s_ticking.Clear();
            s_doomed.Clear();
            s_pendingScene = null;
            QuitRequested = false;
            SceneManager.Reset();
            Application.Reset();
            Time.Reset();
            lock (Log) Log.Clear();
            if (!keepPrefs) PlayerPrefs.Clear();
            UnityEngine.InputSystem.InputState.Reset();
        }

        internal static void RequestScene(string name)
        {
            // With SceneNames null any name is accepted, even one that Unity would reject as not
            // in the build.
            if (SceneNames != null && Array.IndexOf(SceneNames, name) < 0)
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it is not in SceneNames.");
            else s_pendingScene = name;
        }

        private static void LoadNow(string name)
        {
            foreach (var go in GameObjects.ToArray())
                if (!go._destroyed && !go._keep && go._transform._parent == null) DestroyNow(go);
            SceneManager.s_active = name;
            Guard(() => SceneBuilder?.Invoke(name));
            SceneManager.RaiseLoaded(new Scene(name));
        }

        private static (MethodInfo[] messages, int order) Info(Type type)
        {
            if (s_types.TryGetValue(type, out var info)) return info;
            var messages = new MethodInfo[s_names.Length];
            for (int i = 0; i < s_names.Length; i++)
                for (var t = type; t != typeof(Object) && messages[i] == null; t = t.BaseType)
                    messages[i] = t.GetMethod(s_names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            int order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return s_types[type] = (messages, order);
        }

        private static void Call(Component c, int message)
        {
            var m = Info(c.GetType()).messages[message];
            if (m == null) return;
            try { m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Register(Component c)
        {
            Components.Add(c);
            var info = Info(c.GetType());
            c._order = info.order;
            if (info.messages[Begin] == null && info.messages[Update] == null && info.messages[LateUpdate] == null) return;
            int i = s_ticking.Count;
            while (i > 0 && s_ticking[i - 1]._order > c._order) i--;
            s_ticking.Insert(i, c);
        }

        // Runs Awake, OnEnable or OnDisable as the component's active and enabled state now requires.
        internal static void Refresh(Component c)
        {
            if (c._dying || c._destroyed) return;
            if (!c._awoken && c._go.activeInHierarchy)
            {
                c._awoken = true;
                Call(c, Awake);
                if (c._dying || c._destroyed) return;
            }
            bool want = c._awoken && c._go.activeInHierarchy && (c is not Behaviour b || b._enabled);
            if (want == c._running) return;
            c._running = want;
            Call(c, want ? OnEnable : OnDisable);
        }

        internal static void RefreshTree(GameObject go)
        {
            var list = new List<Component>();
            Collect(go, list, null);
            list.Sort((a, b) => a._order != b._order ? a._order.CompareTo(b._order) : a._id.CompareTo(b._id));
            foreach (var c in list) Refresh(c);
        }

        private static void Collect(GameObject go, List<Component> components, List<GameObject> objects)
        {
            objects?.Add(go);
            components.AddRange(go._components);
            foreach (var child in go._transform._children) Collect(child._go, components, objects);
        }

        internal static void DestroyLater(Object obj, float t) => s_doomed.Add((obj, Time.time + t));

        internal static void DestroyNow(Object obj)
        {
            // Destroying a Transform is silently ignored here; Unity logs an error instead.
            if (obj._dying || obj is Transform) return;
            var components = new List<Component>();
            var objects = new List<GameObject>();
            if (obj is GameObject go) Collect(go, components, objects);
            else if (obj is Component comp) components.Add(comp);
            obj._dying = true;
            foreach (var c in components) c._dying = true;
            foreach (var g in objects) g._dying = true;
            foreach (var c in components)
                if (c._running) { c._running = false; Call(c, OnDisable); }
            foreach (var c in components)
                if (c._awoken) Call(c, OnDestroy);
            if (obj is GameObject root) root._transform._parent?._children.Remove(root._transform);
            else if (obj is Component single) single._go._components.Remove(single);
            obj._destroyed = true;
            foreach (var c in components) c._destroyed = true;
            foreach (var g in objects) g._destroyed = true;
            s_dirty = true;
        }
    }
}
