// Stand-in for the Unity engine: GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeSelfFlag = true;
        [NonSerialized] internal Transform transformRef;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.Exists(components, t => typeof(RectTransform).IsAssignableFrom(t));
            transformRef = (Transform)AddComponentRaw(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t))
                {
                    AddComponent(t);
                }
            }
        }

        public Transform transform => transformRef;

        public GameObject gameObject => this;

        public bool activeSelf => activeSelfFlag;

        /// <summary>
        /// A destroyed object reads as inactive here, unlike Unity, which throws
        /// MissingReferenceException when a property of a destroyed GameObject is read.
        /// </summary>
        public bool activeInHierarchy => activeSelfFlag && !isDestroyed && (transformRef.parentRef is null || transformRef.parentRef.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfFlag)
            {
                return;
            }
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            bool now = activeInHierarchy;
            if (was != now)
            {
                if (now)
                {
                    StandInPlayer.Activate(this);
                }
                else
                {
                    StandInPlayer.Deactivate(this);
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) || componentType == typeof(Transform))
            {
                if (componentType == typeof(RectTransform) && transformRef is not RectTransform)
                {
                    ReplaceTransformWithRect();
                }
                return transformRef;
            }
            foreach (RequireComponent require in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type t in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (t != null && GetComponent(t) is null)
                    {
                        AddComponent(t);
                    }
                }
            }
            // An abstract type or one that is not a Component throws here, whereas Unity logs an
            // error and returns null.
            Component c = AddComponentRaw(componentType);
            if (activeInHierarchy)
            {
                StandInPlayer.ActivateComponents(new List<Component> { c });
            }
            return c;
        }

        internal Component AddComponentRaw(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectRef = this;
            components.Add(c);
            StandInPlayer.Register(c);
            return c;
        }

        private void ReplaceTransformWithRect()
        {
            Transform old = transformRef;
            var rect = new RectTransform { gameObjectRef = this };
            StandInPlayer.Register(rect);
            rect.localPositionValue = old.localPositionValue;
            rect.localScaleValue = old.localScaleValue;
            rect.localEulerValue = old.localEulerValue;
            rect.parentRef = old.parentRef;
            if (old.parentRef is not null)
            {
                old.parentRef.children[old.parentRef.children.IndexOf(old)] = rect;
            }
            foreach (Transform child in old.children)
            {
                child.parentRef = rect;
                rect.children.Add(child);
            }
            components[components.IndexOf(old)] = rect;
            transformRef = rect;
            old.isDestroyed = true;
            StandInPlayer.Unregister(old);
        }

        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    list.Add(t);
                }
            }
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            CollectInChildren(transformRef, includeInactive, list);
            return list.ToArray();
        }

        private static void CollectInChildren<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in t.gameObject.components)
            {
                if (c is T found)
                {
                    list.Add(found);
                }
            }
            foreach (Transform child in t.children)
            {
                CollectInChildren(child, includeInactive, list);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transformRef; t is not null; t = t.parentRef)
            {
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found && found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject gameObjectRef;
        [NonSerialized] internal long creationId;
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool enabledCalled;
        [NonSerialized] internal bool started;

        public GameObject gameObject => gameObjectRef;

        public Transform transform => gameObjectRef?.transformRef;

        internal override string GetName() => gameObjectRef?.name;

        internal override void SetName(string value)
        {
            if (gameObjectRef is not null)
            {
                gameObjectRef.name = value;
            }
        }

        public T GetComponent<T>() => gameObjectRef.GetComponent<T>();

        public T[] GetComponents<T>() => gameObjectRef.GetComponents<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObjectRef.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => gameObjectRef.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool standInEnabled = true;

        public bool enabled
        {
            get => standInEnabled;
            set
            {
                if (standInEnabled != value)
                {
                    standInEnabled = value;
                    StandInPlayer.EnabledChanged(this);
                }
            }
        }

        // As in Unity: true between OnEnable and OnDisable, so false during Awake, and false as soon
        // as the object is deactivated.
        public bool isActiveAndEnabled => enabledCalled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal CancellationTokenSource destroySource;

        public CancellationToken destroyCancellationToken
        {
            get
            {
                if (destroySource == null)
                {
                    destroySource = new CancellationTokenSource();
                    if (isDestroyed)
                    {
                        destroySource.Cancel();
                    }
                }
                return destroySource.Token;
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine) => StandInPlayer.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => routine?.Stop();

        public void StopCoroutine(IEnumerator routine) => StandInPlayer.StopCoroutines(this, routine);

        public void StopAllCoroutines() => StandInPlayer.StopCoroutines(this, null);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            StandInPlayer.SendMessage(so, "Awake");
            StandInPlayer.SendMessage(so, "OnEnable");
            return so;
        }
    }
}
