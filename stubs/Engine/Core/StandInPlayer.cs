// Stand-in for the Unity player: the frame loop, lifecycle messages, coroutines, the main-thread
// SynchronizationContext, deferred destruction and the [RuntimeInitializeOnLoadMethod] hooks.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class StandInPlayer
    {
        private static readonly List<Component> live = new List<Component>();
        private static bool liveSorted = true;
        private static long nextId;
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly List<(Func<bool> done, Action complete)> frameWaits = new List<(Func<bool>, Action)>();
        private static readonly List<MethodInfo> afterSceneLoadHooks = new List<MethodInfo>();
        private static readonly ConcurrentDictionary<(Type, string), MethodInfo> messageCache = new ConcurrentDictionary<(Type, string), MethodInfo>();
        private static readonly ConcurrentDictionary<Type, int> orderCache = new ConcurrentDictionary<Type, int>();
        private static readonly MainThreadContext context = new MainThreadContext();
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double lastFrameStart = -1;

        /// <summary>URLs passed to Application.OpenURL, in order.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();

        /// <summary>Set by Application.Quit once no wantsToQuit handler refused.</summary>
        public static bool QuitRequested { get; internal set; }

        public static void Configure(string dataPath = null, string persistentDataPath = null, string temporaryCachePath = null,
            string streamingAssetsPath = null, string productName = null, string companyName = null, string version = null,
            string buildGUID = null)
        {
            EnsureMainThread();
            Application.productNameValue = productName ?? Application.productNameValue;
            Application.companyNameValue = companyName ?? Application.companyNameValue;
            Application.versionValue = version ?? Application.versionValue;
            Application.buildGUIDValue = buildGUID ?? Application.buildGUIDValue;
            Application.dataPathValue = dataPath ?? Application.dataPathValue;
            Application.persistentDataPathValue = persistentDataPath;
            Application.temporaryCachePathValue = temporaryCachePath;
            Application.streamingAssetsPathValue = streamingAssetsPath;
            Directory.CreateDirectory(Application.persistentDataPath);
            Directory.CreateDirectory(Application.temporaryCachePath);
        }

        /// <summary>Runs the static [RuntimeInitializeOnLoadMethod] methods in Unity's order; AfterSceneLoad ones run at the first frame.</summary>
        public static void RunStartupHooks(params Assembly[] assemblies)
        {
            EnsureMainThread();
            var hooks = new List<(MethodInfo method, RuntimeInitializeLoadType type)>();
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types)
                {
                    foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attribute = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute != null && m.GetParameters().Length == 0)
                        {
                            hooks.Add((m, attribute.loadType));
                        }
                    }
                }
            }
            var order = new[]
            {
                RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad,
            };
            foreach (RuntimeInitializeLoadType phase in order)
            {
                foreach (var hook in hooks.Where(h => h.type == phase))
                {
                    Call(hook.method, null, null);
                }
            }
            afterSceneLoadHooks.AddRange(hooks.Where(h => h.type == RuntimeInitializeLoadType.AfterSceneLoad).Select(h => h.method));
        }

        /// <summary>Loops frames at Application.targetFrameRate (60 when unset) until Application.Quit or stop().</summary>
        public static void Run(Func<bool> stop = null)
        {
            EnsureMainThread();
            while (!QuitRequested && (stop == null || !stop()))
            {
                double start = Clock.Elapsed.TotalSeconds;
                Frame();
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double wait = start + 1.0 / fps - Clock.Elapsed.TotalSeconds;
                if (wait > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
                }
            }
            if (QuitRequested)
            {
                Shutdown();
            }
        }

        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            EnsureMainThread();
            double now = Clock.Elapsed.TotalSeconds;
            Time.BeginFrame(lastFrameStart < 0 ? 0.02 : now - lastFrameStart);
            lastFrameStart = now;
            Input.BeginFrame();
            if (afterSceneLoadHooks.Count > 0)
            {
                var hooks = afterSceneLoadHooks.ToList();
                afterSceneLoadHooks.Clear();
                hooks.ForEach(h => Call(h, null, null));
            }
            RunPendingStarts();
            // This stub never sends FixedUpdate, unlike Unity, which runs it at the fixed timestep
            // before Update.
            foreach (Component c in Snapshot())
            {
                if (c.started && c.enabledCalled && !c.isDestroyed)
                {
                    SendMessage(c, "Update");
                }
            }
            List<(Func<bool> done, Action complete)> waits;
            lock (frameWaits)
            {
                waits = frameWaits.ToList();
            }
            foreach (var wait in waits)
            {
                if (wait.done())
                {
                    lock (frameWaits)
                    {
                        frameWaits.Remove(wait);
                    }
                    try
                    {
                        wait.complete();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            foreach (Coroutine co in coroutines.ToList())
            {
                if (co.owner.isDestroyed)
                {
                    co.Stop();
                }
                co.Step();
            }
            coroutines.RemoveAll(co => co.finished);
            context.Drain();
            foreach (Component c in Snapshot())
            {
                if (c.started && c.enabledCalled && !c.isDestroyed)
                {
                    SendMessage(c, "LateUpdate");
                }
            }
            // Rendering: the canvases' layout and graphic rebuilds, then the enabled cameras.
            Canvas.StandInRenderCanvases();
            if (UnityEngine.Rendering.OnDemandRendering.willCurrentFrameRender)
            {
                foreach (Camera camera in Camera.allCameras)
                {
                    camera.Render();
                }
            }
            // Deferred destruction runs after rendering here; Unity finishes it after the Update
            // loop and before rendering, so objects destroyed this frame are still drawn here.
            ProcessDestroys();
        }

        public static void SendApplicationFocus(bool focus) => SendToAll("OnApplicationFocus", focus);

        public static void SendApplicationPause(bool pause) => SendToAll("OnApplicationPause", pause);

        /// <summary>What Unity does when the player quits: OnApplicationQuit, Application.quitting, saving PlayerPrefs, destroying the scene.</summary>
        public static void Shutdown()
        {
            SendToAll("OnApplicationQuit", null);
            Application.RaiseQuitting();
            PlayerPrefs.Save();
            foreach (GameObject root in live.Select(c => c.gameObject).Where(g => g.transform.parentRef is null).Distinct().ToList())
            {
                DestroyNow(root);
            }
            Application.isPlayingValue = false;
        }

        // The thread that drives the player (Configure, RunStartupHooks, Frame, Run) is the main thread;
        // before any of them, the first thread that creates a component is.
        internal static void EnsureMainThread(bool claim = true)
        {
            if (claim || context.thread == null)
            {
                context.thread = Thread.CurrentThread;
            }
            if (Thread.CurrentThread == context.thread && SynchronizationContext.Current != context)
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        internal static void Register(Component c)
        {
            EnsureMainThread(false);
            c.creationId = nextId++;
            live.Add(c);
            liveSorted = false;
        }

        internal static void Unregister(Component c) => live.Remove(c);

        internal static int OrderOf(Type type) =>
            orderCache.GetOrAdd(type, t => t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0);

        private static List<Component> Snapshot()
        {
            if (!liveSorted)
            {
                var sorted = live.OrderBy(c => OrderOf(c.GetType())).ThenBy(c => c.creationId).ToList();
                live.Clear();
                live.AddRange(sorted);
                liveSorted = true;
            }
            return live.ToList();
        }

        private static void RunPendingStarts()
        {
            for (int round = 0; round < 100; round++)
            {
                List<Component> pending = Snapshot().Where(c => !c.started && c.enabledCalled && c is MonoBehaviour).ToList();
                if (pending.Count == 0)
                {
                    return;
                }
                foreach (Component c in pending)
                {
                    if (!c.started && c.enabledCalled && !c.isDestroyed)
                    {
                        c.started = true;
                        SendMessage(c, "Start");
                    }
                }
            }
        }

        // Awake and OnEnable, script by script, in execution order, for the objects that have just become active.
        internal static void Activate(GameObject go)
        {
            var list = new List<Component>();
            CollectActive(go.transform, list);
            ActivateComponents(list);
        }

        private static void CollectActive(Transform t, List<Component> list)
        {
            if (!t.gameObject.activeSelfFlag)
            {
                return;
            }
            list.AddRange(t.gameObject.components);
            foreach (Transform child in t.children)
            {
                CollectActive(child, list);
            }
        }

        internal static void ActivateComponents(List<Component> list)
        {
            foreach (Component c in list.OrderBy(c => OrderOf(c.GetType())).ThenBy(c => c.creationId).ToList())
            {
                if (c.isDestroyed || !c.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (!c.awoken)
                {
                    c.awoken = true;
                    SendMessage(c, "Awake");
                }
                if (c is Behaviour b && b.enabled && !c.enabledCalled && !c.isDestroyed && c.gameObject.activeInHierarchy)
                {
                    c.enabledCalled = true;
                    SendMessage(c, "OnEnable");
                }
            }
        }

        // OnDisable for the objects that have just become inactive; their coroutines stop.
        internal static void Deactivate(GameObject go)
        {
            var list = new List<Component>();
            CollectAll(go.transform, list);
            foreach (Component c in list)
            {
                if (c.enabledCalled && !c.gameObject.activeInHierarchy)
                {
                    c.enabledCalled = false;
                    SendMessage(c, "OnDisable");
                }
                if (c is MonoBehaviour mb && !c.gameObject.activeInHierarchy)
                {
                    StopCoroutines(mb, null);
                }
            }
        }

        private static void CollectAll(Transform t, List<Component> list)
        {
            list.AddRange(t.gameObject.components);
            foreach (Transform child in t.children)
            {
                CollectAll(child, list);
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.isDestroyed || !b.gameObject.activeInHierarchy || !b.awoken)
            {
                return;
            }
            if (b.enabled && !b.enabledCalled)
            {
                b.enabledCalled = true;
                SendMessage(b, "OnEnable");
            }
            else if (!b.enabled && b.enabledCalled)
            {
                b.enabledCalled = false;
                SendMessage(b, "OnDisable");
            }
        }

        private static void SendToAll(string message, object arg)
        {
            foreach (Component c in Snapshot())
            {
                if (c.enabledCalled && !c.isDestroyed)
                {
                    SendMessage(c, message, arg);
                }
            }
        }

        internal static void SendToTree(Transform t, string message)
        {
            SendToObject(t.gameObject, message);
            foreach (Transform child in t.children.ToList())
            {
                SendToTree(child, message);
            }
        }

        internal static void SendToObject(GameObject go, string message)
        {
            foreach (Component c in go.components.ToList())
            {
                if (c.enabledCalled && !c.isDestroyed)
                {
                    SendMessage(c, message);
                }
            }
        }

        /// <summary>Calls the message method of that name (with one argument when arg is not null), if the class has one.</summary>
        internal static void SendMessage(object target, string message, object arg = null)
        {
            MethodInfo m = messageCache.GetOrAdd((target.GetType(), message + (arg == null ? "" : "/1")), key => FindMessage(key.Item1, message, arg?.GetType()));
            if (m != null)
            {
                object result = Call(m, target, arg == null ? null : new[] { arg });
                if (result is IEnumerator routine && target is MonoBehaviour mb)
                {
                    mb.StartCoroutine(routine);
                }
            }
        }

        private static MethodInfo FindMessage(Type type, string name, Type argType)
        {
            Type[] parameters = argType == null ? Type.EmptyTypes : new[] { argType };
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        }

        private static object Call(MethodInfo m, object target, object[] args)
        {
            try
            {
                return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target as Object);
                return null;
            }
        }

        internal static void ScheduleDestroy(Object obj)
        {
            if (obj && !pendingDestroy.Contains(obj))
            {
                pendingDestroy.Add(obj);
            }
        }

        private static void ProcessDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                Object obj = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj)
            {
                return;
            }
            if (obj is GameObject go)
            {
                var list = new List<Component>();
                CollectAll(go.transform, list);
                foreach (Component c in list)
                {
                    DisableForDestroy(c);
                }
                foreach (Component c in list)
                {
                    Finish(c);
                }
                Transform parent = go.transform.parentRef;
                parent?.children.Remove(go.transform);
                go.transform.parentRef = null;
                MarkTreeDestroyed(go.transform);
                if (parent is not null)
                {
                    SendToObject(parent.gameObject, "OnTransformChildrenChanged");
                }
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            }
            else if (obj is Component c)
            {
                // There is no RequireComponent check here; Unity refuses, with an error, to
                // destroy a component that another component on the same object requires.
                DisableForDestroy(c);
                Finish(c);
                c.gameObject.components.Remove(c);
            }
            else
            {
                obj.isDestroyed = true;
            }
        }

        private static void DisableForDestroy(Component c)
        {
            if (c.enabledCalled)
            {
                c.enabledCalled = false;
                SendMessage(c, "OnDisable");
            }
        }

        private static void Finish(Component c)
        {
            if (c.isDestroyed)
            {
                return;
            }
            if (c.awoken)
            {
                SendMessage(c, "OnDestroy");
            }
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb, null);
                mb.destroySource?.Cancel();
            }
            c.isDestroyed = true;
            live.Remove(c);
        }

        private static void MarkTreeDestroyed(Transform t)
        {
            t.gameObject.isDestroyed = true;
            foreach (Transform child in t.children)
            {
                MarkTreeDestroyed(child);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!owner || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!", owner);
                return null;
            }
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            co.Step();
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in coroutines)
            {
                if (ReferenceEquals(co.owner, owner) && (routine == null || ReferenceEquals(co.routine, routine)))
                {
                    co.Stop();
                }
            }
        }

        /// <summary>Calls complete on the main thread in the first frame (after the current one) in which done() holds.</summary>
        internal static void WaitForFrame(Func<bool> done, Action complete)
        {
            int frame = Time.frameCount;
            lock (frameWaits)
            {
                frameWaits.Add((() => Time.frameCount > frame && done(), complete));
            }
        }

        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback callback, object state, ManualResetEventSlim done)> queue =
                new ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)>();

            internal Thread thread;

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state, null));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == thread)
                {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                queue.Enqueue((d, state, done));
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            internal void Drain()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
                {
                    try
                    {
                        item.callback(item.state);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                    finally
                    {
                        item.done?.Set();
                    }
                }
            }
        }
    }
}
