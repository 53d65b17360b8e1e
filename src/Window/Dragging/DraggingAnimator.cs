/*
 * Eases a window's corner radii and RectTransform pivot toward targets derived from the parent
 * WindowDragManager's four dock flags, either smoothly (Animate) or in one step (SnapAnimate).
 * Nothing runs on its own: each call does a single step, so smooth motion depends on the caller
 * invoking Animate every frame.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Elrelio.Client.Window.Dragging
{
    public class DraggingAnimator : MonoBehaviour
    {
        [SerializeField] private FreeModifier freeModifier;
        [SerializeField] private RectTransform pivotTransform;
        
        [SerializeField] private float maxCornerRadius = 12f;
        [SerializeField] private float cornerRadiusLerp = 7f;
        [SerializeField] private float pivotLerp = 15f;

        private WindowDragManager dragManager;

        public void Animate()
        {
            Animate(true);
        }

        public void SnapAnimate()
        {
            Animate(false);
        }

        private void Animate(bool smooth)
        {
            if (!isActiveAndEnabled)
            {
                return;
            }
            
            if (freeModifier != null)
            {
                UpdateCornerRadii(smooth);
            }

            if (pivotTransform != null)
            {
                UpdatePivot(smooth);
            }
        }

        void UpdateCornerRadii(bool useLerp)
        {
            var dock = dragManager.DockState;
            // A corner stays rounded only when neither dock flag on its two sides is set; for
            // example dock.x alone gives radii (0, 12, 12, 0) with the default maximum.
            var inward = new bool4(
                !dock.x && !dock.w,
                !dock.y && !dock.w,
                !dock.y && !dock.z,
                !dock.x && !dock.z
                );

            var newRadii = math.select(0f, maxCornerRadius, inward);
            // Lerps while any corner is more than 0.05 off, then sets the exact value so the
            // exponential approach actually finishes.
            if (math.any(math.abs((float4)freeModifier.Radius - newRadii) > 0.05f))
            {
                // 1 - exp(-dt * rate) makes each step independent of frame rate: at 60 fps with
                // rate 7, about 11% of the remaining gap closes per frame.
                freeModifier.Radius = useLerp ? math.lerp(freeModifier.Radius, newRadii, 1f - Mathf.Exp(-Time.deltaTime * cornerRadiusLerp)) : newRadii;                
            } else if (freeModifier.Radius != (Vector4)newRadii)
            {
                freeModifier.Radius = newRadii;
            }
        }

        void UpdatePivot(bool useLerp)
        {
            var dock = dragManager.DockState;

            // On each axis the first flag wins: dock.x (or dock.z) gives 0, otherwise dock.y (or
            // dock.w) gives 1, otherwise 0.5.
            float2 newPivot = new float2(
                dock.x ? 0f :
                    dock.y ? 1f : 0.5f,
                dock.z ? 0f :
                    dock.w ? 1f : 0.5f);

            if (math.any(math.abs((float2)pivotTransform.pivot - newPivot) > 0.001f))
            {
                pivotTransform.pivot = useLerp ? math.lerp(pivotTransform.pivot, newPivot, 1f - Mathf.Exp(-Time.deltaTime * pivotLerp)) : newPivot;
            } else if (pivotTransform.pivot != (Vector2)newPivot)
            {
                pivotTransform.pivot = newPivot;
            }
        }
        
        void Awake()
        {
            dragManager = GetComponentInParent<WindowDragManager>();
        }
    }
}
