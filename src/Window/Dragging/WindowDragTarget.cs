/*
 * Applies the offsets WindowDragManager computes to this target's anchored position, and reports
 * its rect relative to its parent for the manager's sizing and docking math.
 */
using Elrelio.Client.UI.Animations;
using Elrelio.Client.UI.Utility;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Elrelio.Client.Window.Dragging;

public class WindowDragTarget : UIBehaviour
{
    [SerializeField]
    private DraggingAnimator animator;
    [SerializeField]
    private BorderPulseAnimation borderPulseAnimation;

    public DraggingAnimator Animator => animator;
    public BorderPulseAnimation BorderPulseAnimation => borderPulseAnimation;

    private RectTransform rectTransform => transform as RectTransform;

    private float2 lastAnchoredPos = -100000;

    public virtual void UpdateDraggingOffset(float2 rtOffsetApp)
    {
        // Divides the pixel offset by the lossy scale to get local units, then skips changes of
        // 0.2 pixels or less to avoid rewriting the layout for jitter.
        var rtOffset = rtOffsetApp / transform.lossyScale.x;
        if (math.cmax(math.abs(rtOffset - lastAnchoredPos)) > 0.2f / transform.lossyScale.x)
        {
            lastAnchoredPos = rtOffset;
            rectTransform.anchoredPosition = rtOffset;
        }
    }

    public virtual Rect GetWorldRect()
    {
        var rtRect = rectTransform.GetWorldRect();
        // Subtracting the parent's world origin makes the rect relative to the parent, the same
        // space as the offsets it receives.
        rtRect.position -= (transform.parent as RectTransform).GetWorldRect().position;
        return rtRect;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Snaps the animator on enable, as ForceSetDocks does, so the target appears without an
        // animated transition.
        animator.SnapAnimate();
    }
}
