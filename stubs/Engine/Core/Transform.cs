// Stand-in for the Unity engine: Transform (hierarchy, 2D placement with rotation about z) and RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentRef;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        [NonSerialized] private bool changed = true;
        [SerializeField] internal Vector3 localPositionValue;
        [SerializeField] internal Vector3 localScaleValue = Vector3.one;
        [SerializeField] internal Vector3 localEulerValue;

        public Transform parent
        {
            get => parentRef;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public bool hasChanged
        {
            get => changed;
            set => changed = value;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, parentRef))
            {
                return;
            }
            if (newParent is not null && newParent.IsChildOf(this))
            {
                Debug.LogError($"Cannot make {name} a child of its own descendant {newParent.name}");
                return;
            }
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPosition = position;
            Vector3 worldScale = lossyScale;
            float worldAngle = WorldAngle();
            StandInPlayer.SendToTree(this, "OnBeforeTransformParentChanged");
            Transform old = parentRef;
            old?.children.Remove(this);
            parentRef = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                Vector3 parentScale = newParent is null ? Vector3.one : newParent.lossyScale;
                localScaleValue = new Vector3(Div(worldScale.x, parentScale.x), Div(worldScale.y, parentScale.y), Div(worldScale.z, parentScale.z));
                // Unity reports local Euler angles in 0 to 360, but this difference is stored
                // unwrapped, so localEulerAngles.z can read below 0 or above 360 after a reparent
                // until it is set again.
                localEulerValue.z = worldAngle - (newParent is null ? 0f : newParent.WorldAngle());
                position = worldPosition;
            }
            MarkChanged();
            StandInPlayer.SendToTree(this, "OnTransformParentChanged");
            StandInPlayer.SendToTree(this, "OnCanvasHierarchyChanged");
            if (old is not null)
            {
                StandInPlayer.SendToObject(old.gameObject, "OnTransformChildrenChanged");
            }
            if (newParent is not null)
            {
                StandInPlayer.SendToObject(newParent.gameObject, "OnTransformChildrenChanged");
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive)
            {
                if (nowActive)
                {
                    StandInPlayer.Activate(gameObject);
                }
                else
                {
                    StandInPlayer.Deactivate(gameObject);
                }
            }
        }

        /// <summary>
        /// In this stub a root always reports index 0 and SetSiblingIndex leaves it alone, while
        /// Unity orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => parentRef is null ? 0 : parentRef.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentRef is null)
            {
                return;
            }
            List<Transform> siblings = parentRef.children;
            siblings.Remove(this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
            MarkChanged();
            StandInPlayer.SendToObject(parentRef.gameObject, "OnTransformChildrenChanged");
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.parentRef)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        internal virtual Vector3 GetLocalPosition() => localPositionValue;

        internal virtual void SetLocalPosition(Vector3 value) => localPositionValue = value;

        public Vector3 localPosition
        {
            get => GetLocalPosition();
            set
            {
                SetLocalPosition(value);
                MarkChanged();
            }
        }

        public Vector3 position
        {
            get => parentRef is null ? localPosition : parentRef.TransformPoint(localPosition);
            set => localPosition = parentRef is null ? value : parentRef.InverseTransformPoint(value);
        }

        public Vector3 localScale
        {
            get => localScaleValue;
            set
            {
                localScaleValue = value;
                MarkChanged();
            }
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 p = parentRef is null ? Vector3.one : parentRef.lossyScale;
                return new Vector3(p.x * localScaleValue.x, p.y * localScaleValue.y, p.z * localScaleValue.z);
            }
        }

        public Vector3 localEulerAngles
        {
            get => localEulerValue;
            set
            {
                localEulerValue = new Vector3(Wrap(value.x), Wrap(value.y), Wrap(value.z));
                MarkChanged();
            }
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => localEulerAngles = localEulerValue + new Vector3(xAngle, yAngle, zAngle);

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = Turn(new Vector3(point.x * localScaleValue.x, point.y * localScaleValue.y, point.z * localScaleValue.z), localEulerValue.z);
            p = p + localPosition;
            return parentRef is null ? p : parentRef.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = (parentRef is null ? position : parentRef.InverseTransformPoint(position)) - localPosition;
            p = Turn(p, -localEulerValue.z);
            return new Vector3(Div(p.x, localScaleValue.x), Div(p.y, localScaleValue.y), Div(p.z, localScaleValue.z));
        }

        internal void MarkChanged()
        {
            changed = true;
            foreach (Transform child in children)
            {
                child.MarkChanged();
            }
        }

        private float WorldAngle() => localEulerValue.z + (parentRef is null ? 0f : parentRef.WorldAngle());

        private static Vector3 Turn(Vector3 v, float degrees)
        {
            if (degrees == 0f)
            {
                return v;
            }
            double r = degrees * Math.PI / 180.0;
            float c = (float)Math.Cos(r);
            float s = (float)Math.Sin(r);
            return new Vector3(v.x * c - v.y * s, v.x * s + v.y * c, v.z);
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        private static float Wrap(float degrees)
        {
            degrees %= 360f;
            return degrees < 0f ? degrees + 360f : degrees;
        }
    }

    public sealed class RectTransform : Transform
    {
        [SerializeField] private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 anchoredPositionValue;
        [SerializeField] private Vector2 sizeDeltaValue = new Vector2(100f, 100f);
        [SerializeField] private Vector2 pivotValue = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin
        {
            get => anchorMinValue;
            set => Change(() => anchorMinValue = value);
        }

        public Vector2 anchorMax
        {
            get => anchorMaxValue;
            set => Change(() => anchorMaxValue = value);
        }

        public Vector2 anchoredPosition
        {
            get => anchoredPositionValue;
            set => Change(() => anchoredPositionValue = value);
        }

        public Vector2 sizeDelta
        {
            get => sizeDeltaValue;
            set => Change(() => sizeDeltaValue = value);
        }

        public Vector2 pivot
        {
            get => pivotValue;
            set => Change(() => pivotValue = value);
        }

        public Rect rect
        {
            get
            {
                Vector2 size = ParentRect().size * (anchorMaxValue - anchorMinValue) + sizeDeltaValue;
                return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // A null array or one shorter than four throws here, while Unity logs an error and
            // returns without filling it.
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // The pivot sits at anchoredPosition from the point of the anchor rectangle that the pivot names.
        internal override Vector3 GetLocalPosition()
        {
            Rect p = ParentRect();
            Vector2 anchorPoint = p.position + p.size * (anchorMinValue + (anchorMaxValue - anchorMinValue) * pivotValue);
            Vector2 local = anchorPoint + anchoredPositionValue;
            return new Vector3(local.x, local.y, localPositionValue.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            Vector3 current = GetLocalPosition();
            anchoredPositionValue += new Vector2(value.x - current.x, value.y - current.y);
            localPositionValue.z = value.z;
        }

        private Rect ParentRect() => parentRef is RectTransform p ? p.rect : default;

        private void Change(Action set)
        {
            Rect before = rect;
            set();
            MarkChanged();
            if (rect != before)
            {
                DimensionsChanged(this, true);
            }
        }

        private static void DimensionsChanged(RectTransform t, bool self)
        {
            if (self || t.anchorMinValue != t.anchorMaxValue)
            {
                StandInPlayer.SendToObject(t.gameObject, "OnRectTransformDimensionsChange");
                foreach (Transform child in t.children)
                {
                    if (child is RectTransform r)
                    {
                        DimensionsChanged(r, false);
                    }
                }
            }
        }
    }
}
