// Stand-in for the Unity engine: UnityEvent with persistent (scene-wired) and runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        private readonly List<Delegate> persistent = new List<Delegate>();
        private readonly List<Delegate> runtime = new List<Delegate>();

        public void RemoveAllListeners() => runtime.Clear();

        protected void AddRuntime(Delegate call) => runtime.Add(call);

        protected void RemoveRuntime(Delegate call) => runtime.RemoveAll(d => d.Equals(call));

        protected void AddPersistent(Delegate call) => persistent.Add(call);

        // Persistent listeners first, then runtime ones, as Unity calls them.
        protected List<Delegate> Calls()
        {
            var calls = new List<Delegate>(persistent);
            calls.AddRange(runtime);
            return calls;
        }

        // Instantiate's copy: persistent listeners only, their targets moved into the copied hierarchy.
        internal UnityEventBase CloneFor(Dictionary<object, object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            foreach (Delegate d in persistent)
            {
                copy.persistent.Add(d.Target != null && map.TryGetValue(d.Target, out object target)
                    ? Delegate.CreateDelegate(d.GetType(), target, d.Method)
                    : d);
            }
            return copy;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddRuntime(call);

        public void RemoveListener(UnityAction call) => RemoveRuntime(call);

        /// <summary>Stand-in: a listener wired in the scene (kept by RemoveAllListeners, copied by Instantiate).</summary>
        public void AddPersistentListener(UnityAction call) => AddPersistent(call);

        public void Invoke()
        {
            foreach (Delegate d in Calls())
            {
                ((UnityAction)d)();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddRuntime(call);

        public void RemoveListener(UnityAction<T0> call) => RemoveRuntime(call);

        /// <summary>Stand-in: a listener wired in the scene (kept by RemoveAllListeners, copied by Instantiate).</summary>
        public void AddPersistentListener(UnityAction<T0> call) => AddPersistent(call);

        /// <summary>Stand-in: a scene-wired listener that takes no argument.</summary>
        public void AddPersistentListener(UnityAction call) => AddPersistent(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in Calls())
            {
                if (d is UnityAction plain)
                {
                    plain();
                }
                else
                {
                    ((UnityAction<T0>)d)(arg0);
                }
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => AddRuntime(call);

        public void RemoveListener(UnityAction<T0, T1> call) => RemoveRuntime(call);

        /// <summary>Stand-in: a listener wired in the scene (kept by RemoveAllListeners, copied by Instantiate).</summary>
        public void AddPersistentListener(UnityAction<T0, T1> call) => AddPersistent(call);

        /// <summary>Stand-in: a scene-wired listener that takes no argument.</summary>
        public void AddPersistentListener(UnityAction call) => AddPersistent(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (Delegate d in Calls())
            {
                if (d is UnityAction plain)
                {
                    plain();
                }
                else
                {
                    ((UnityAction<T0, T1>)d)(arg0, arg1);
                }
            }
        }
    }
}
