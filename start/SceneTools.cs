using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Elrelio.Client.UI.Components.Toasts;

namespace Elrelio.Start
{
    /// <summary>
    /// What Unity's scene file and its serializer do for each object: create it, fill its serialized
    /// fields (nulls become empty events, strings, arrays and serializable objects), set the values
    /// the scene holds, and add the persistent listeners of its events.
    /// </summary>
    public static class SceneTools
    {
        /// <summary>
        /// Instance fields of any visibility; static fields are never seen, so FillFields and
        /// FindField skip them.
        /// </summary>
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static GameObject Go(string name, Transform parent, bool active = true)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Set before components are added, so an object made inactive gets its components'
            // Awake and OnEnable only when it is later activated.
            go.SetActive(active);
            if (parent != null)
            {
                // false keeps the local position, rotation and scale rather than shifting them to
                // hold the world position.
                go.transform.SetParent(parent, false);
            }
            ((RectTransform)go.transform).sizeDelta = new Vector2(360, 40);
            return go;
        }

        public static T Add<T>(GameObject go) where T : Component
        {
            // An existing T is reused, so a component already there, such as RectTransform, is not
            // added twice. Add<Component> would match any component, so it always adds.
            var component = go.GetComponent<T>();
            if (component == null || typeof(T) == typeof(Component))
            {
                component = go.AddComponent<T>();
            }
            // Runs on a reused component too; only null fields are filled, so values already set
            // stay.
            FillSerialized(component);
            return component;
        }

        public static T Add<T>(string name, Transform parent, bool active = true) where T : Component
        {
            return Add<T>(Go(name, parent, active));
        }

        /// <summary>
        /// Sets a serialized field by name (a private field of the type or a base type, or the
        /// backing field of a [field: SerializeField] property); a wrong name is a fault of the scene.
        /// </summary>
        public static T Set<T>(T target, string name, object value) where T : class
        {
            FieldInfo field = FindField(target.GetType(), name);
            if (field == null)
            {
                throw new MissingFieldException(target.GetType().FullName, name);
            }
            // A List or other IList given for an array field is copied into a new array of the
            // element type: a List<Button> of 3 for a Button[] field gives a Button[3]. A value
            // that already fits is set as is.
            if (value != null && field.FieldType.IsArray && value is IList list && !field.FieldType.IsInstanceOfType(value))
            {
                var array = Array.CreateInstance(field.FieldType.GetElementType(), list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    array.SetValue(list[i], i);
                }
                value = array;
            }
            field.SetValue(target, value);
            return target;
        }

        public static object Get(object target, string name)
        {
            FieldInfo field = FindField(target.GetType(), name) ?? throw new MissingFieldException(target.GetType().FullName, name);
            return field.GetValue(target);
        }

        /// <summary>A new instance of a serializable class the scene holds (nested private types included).</summary>
        public static object New(Type owner, string typeName, params (string, object)[] values)
        {
            Type type = owner.GetNestedType(typeName, BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new TypeLoadException(owner.FullName + "+" + typeName);
            // true allows a non-public parameterless constructor. Fields are filled before the
            // given values, so those values override the fresh defaults.
            object value = Activator.CreateInstance(type, true);
            FillFields(value);
            foreach (var (name, v) in values)
            {
                Set(value, name, v);
            }
            return value;
        }

        private static FieldInfo FindField(Type type, string name)
        {
            // Each base type is searched with DeclaredOnly, because private fields of a base type
            // are not returned by GetField on the derived type. The most derived match wins.
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, Instance | BindingFlags.DeclaredOnly)
                    ?? t.GetField($"<{name}>k__BackingField", Instance | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }

        public static void FillSerialized(object component)
        {
            FillFields(component);
        }

        private static void FillFields(object target)
        {
            // Stops at MonoBehaviour, so fields of Unity's own base classes are never touched; a
            // plain serializable class stops at object.
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(Instance | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(field) || field.GetValue(target) != null)
                    {
                        continue;
                    }
                    // A null from Fresh leaves the field null, as with a scene that holds no
                    // reference.
                    object value = Fresh(field.FieldType);
                    if (value != null)
                    {
                        field.SetValue(target, value);
                    }
                }
            }
        }

        private static bool IsSerialized(FieldInfo field)
        {
            if (field.IsInitOnly || field.IsLiteral || field.GetCustomAttribute<NonSerializedAttribute>() != null)
            {
                return false;
            }
            return field.IsPublic || field.GetCustomAttribute<SerializeField>() != null;
        }

        private static object Fresh(Type type)
        {
            if (type == typeof(string))
            {
                return "";
            }
            if (type.IsArray)
            {
                return Array.CreateInstance(type.GetElementType(), 0);
            }
            // Unity objects stay null until the scene sets a reference; value types are never
            // null, so they never reach this point from FillFields.
            if (typeof(UnityEngine.Object).IsAssignableFrom(type) || type.IsValueType || type.IsAbstract || type.IsInterface)
            {
                return null;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return Activator.CreateInstance(type);
            }
            // A UnityEvent or a [Serializable] class is created only when it has a parameterless
            // constructor of any visibility. Only the serializable class has its own fields
            // filled.
            if (typeof(UnityEventBase).IsAssignableFrom(type) || type.GetCustomAttribute<SerializableAttribute>() != null)
            {
                if (type.GetConstructor(Instance, Type.EmptyTypes) == null)
                {
                    return null;
                }
                object value = Activator.CreateInstance(type, true);
                if (!typeof(UnityEventBase).IsAssignableFrom(type))
                {
                    FillFields(value);
                }
                return value;
            }
            return null;
        }

        /// <summary>
        /// A persistent listener, as the scene's event wiring: the target's method by name, called with
        /// the event's arguments, with none (Unity's void mode), or with the given constant arguments.
        /// A name that fits no listener is a fault of the scene.
        /// </summary>
        public static void Wire(UnityEventBase ev, UnityEngine.Object target, string method, params object[] arguments)
        {
            Type eventType = ev.GetType();
            // Walks up to the class directly under UnityEventBase. For a subclass of
            // UnityEvent<bool>, this gives [bool] as the event's arguments.
            while (eventType.BaseType != typeof(UnityEventBase))
            {
                eventType = eventType.BaseType;
            }
            Type[] eventArgs = eventType.IsGenericType ? eventType.GetGenericArguments() : Type.EmptyTypes;
            Type[] wanted = arguments.Length > 0 ? Array.ConvertAll(arguments, a => a.GetType()) : eventArgs;
            // A method that takes the event's arguments is tried first. A parameterless one is
            // tried only when no constants are given. Constants match by their runtime type: 2
            // looks for an int parameter, and a float parameter does not fit.
            MethodInfo m = FindMethod(target.GetType(), method, wanted) ?? (arguments.Length == 0 ? FindMethod(target.GetType(), method, Type.EmptyTypes) : null)
                ?? throw new MissingMethodException($"{target.GetType().Name}.{method} fits no listener of {eventType.Name}");
            Delegate call;
            if (arguments.Length > 0)
            {
                // DoNotWrapExceptions lets the method's own exception surface, not a
                // TargetInvocationException.
                UnityAction constant = () => m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, arguments, null);
                call = constant;
            }
            else if (m.GetParameters().Length == 0)
            {
                call = Delegate.CreateDelegate(typeof(UnityAction), target, m);
            }
            else
            {
                Type action = eventArgs.Length == 1 ? typeof(UnityAction<>) : typeof(UnityAction<,>);
                call = Delegate.CreateDelegate(action.MakeGenericType(eventArgs), target, m);
            }
            // The overload is chosen by the delegate's exact type, so call must be one of the
            // UnityAction types built above.
            eventType.GetMethod("AddPersistentListener", new[] { call.GetType() }).Invoke(ev, new object[] { call });
        }

        private static MethodInfo FindMethod(Type type, string name, Type[] parameters)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(Instance | BindingFlags.DeclaredOnly))
                {
                    ParameterInfo[] p = m.GetParameters();
                    // A parameter fits when it accepts the given type, so a method taking object
                    // fits a bool event.
                    if (m.Name == name && p.Length == parameters.Length && Array.TrueForAll(p, x => x.ParameterType.IsAssignableFrom(parameters[x.Position])))
                    {
                        return m;
                    }
                }
            }
            return null;
        }

        public static void Wire(object owner, string eventField, UnityEngine.Object target, string method, params object[] arguments)
        {
            Wire((UnityEventBase)Get(owner, eventField), target, method, arguments);
        }

        // ---- UI building blocks ----

        public static TextMeshProUGUI Txt(Transform parent, string name, string text, bool active = true)
        {
            var label = Add<TextMeshProUGUI>(name, parent, active);
            label.text = text;
            // Labels take no pointer events, so a click on a button's label reaches the button's
            // image.
            label.raycastTarget = false;
            return label;
        }

        public static Image Img(Transform parent, string name, Color color, bool active = true)
        {
            var image = Add<Image>(name, parent, active);
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        public static Button Btn(Transform parent, string name, string label, bool active = true)
        {
            GameObject go = Go(name, parent, active);
            var image = Add<Image>(go);
            image.color = Scene.ButtonColor;
            var button = Add<Button>(go);
            // The image behind the label is the graphic that Button's transitions tint.
            button.targetGraphic = image;
            if (label != null)
            {
                Txt(go.transform, "Label", label);
            }
            return button;
        }

        public static Button Btn(Transform parent, string name, string label, UnityEngine.Object target, string method, params object[] arguments)
        {
            Button button = Btn(parent, name, label);
            Wire(button.onClick, target, method, arguments);
            return button;
        }

        public static RectTransform RT(GameObject go) => (RectTransform)go.transform;

        public static RectTransform Size(Component c, float width, float height)
        {
            var rect = (RectTransform)c.transform;
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        public static AnimationCurve Linear() => AnimationCurve.Linear(0, 0, 1, 1);

        public static ToastData ToastOf(string description, ToastType type = ToastType.Error, float duration = 5)
        {
            return new ToastData { Description = description, Type = type, Duration = duration };
        }
    }
}

namespace Elrelio.Start
{
    /// <summary>Stands in for Unity's EventTrigger on the scene's hover targets: pointer enter and exit as one bool event.</summary>
    public class HoverRelay : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        /// <summary>
        /// Null until SceneTools.Add or FillSerialized fills it; with AddComponent alone, Invoke
        /// throws NullReferenceException.
        /// </summary>
        public UnityEvent<bool> OnHover;

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) => OnHover.Invoke(true);

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) => OnHover.Invoke(false);
    }
}
