/*
 * Floating tooltip that repositions itself every LateUpdate. Horizontally it centers on the
 * anchor, shifted to stay inside the container. Vertically it sits above or below the anchor with
 * padding, switching sides only when the preferred side does not fit and the other does. Positions
 * are worked out in world space, then converted to an anchored position by subtracting the
 * container's origin and dividing by its scale.
 */
using Elrelio.Client.UI.Utility;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Components.Tooltips;

public class TooltipObject : MonoBehaviour
{
    [SerializeField] private RectTransform rootTransform;
    [SerializeField] private TMP_Text tooltipText;

    private RectTransform anchorTransform;
    private bool ideallyAbove;
    private RectTransform containingTransform;
    private float additionalPadding;

    public void Initialize(string text, RectTransform anchorTransform, bool ideallyAbove, RectTransform containingTransform, float additionalPadding)
    {
        UpdateText(text);
        this.anchorTransform = anchorTransform;
        this.ideallyAbove = ideallyAbove;
        this.containingTransform = containingTransform;
        this.additionalPadding = additionalPadding;
        // Forces layout now so the root's world size already reflects the new text when the first
        // LateUpdate positions it.
        LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
    }

    public void UpdateText(string text)
    {
        tooltipText.text = text;
    }

    public void Destroy()
    {
        Destroy(gameObject);
    }

    private void LateUpdate()
    {
        PositionTooltip();
    }

    private void PositionTooltip()
    {
        // Scale added padding to any ancestor scale changes
        float scale = containingTransform.lossyScale.x;

        // Get the rect of this object, assume pivot is at the horizontal center
        Vector2 tooltipSize = rootTransform.GetWorldRect().size;
        // Recomputed every frame, so the tooltip follows an anchor that moves or resizes.
        Rect anchorRect = anchorTransform.GetWorldRect();
        Rect containingRect = containingTransform.GetWorldRect();

        float worldAdditionalPadding = additionalPadding * scale;

        // If there isn't enough space, invert
        bool isAbove = ideallyAbove;
        // If neither side fits, the preferred side is kept.
        if (!DoesPositionFit(tooltipSize, anchorRect, containingRect, worldAdditionalPadding, isAbove)
            && DoesPositionFit(tooltipSize, anchorRect, containingRect, worldAdditionalPadding, !isAbove))
        {
            isAbove = !isAbove;
        }

        float horizontalPosition = FindHorizontalOffset(tooltipSize, anchorRect, containingRect);

        Vector2 newPosition = new Vector2(
            horizontalPosition,
            isAbove
                ? anchorRect.yMax + worldAdditionalPadding
                : anchorRect.yMin - worldAdditionalPadding);

        // World to container units: container minimum at world x 100, scale 2 and world x 300 give
        // anchored x 100.
        newPosition = (newPosition - containingRect.position) / scale;

        // The pivot's y is 0 above and 1 below, so the tooltip grows away from the anchor from the
        // computed edge point.
        Vector2 newPivot = new Vector2(0.5f, isAbove ? 0 : 1);

        // Assigns only on change, so an unchanged position does not dirty the transform every
        // frame.
        if (rootTransform.anchoredPosition != newPosition)
        {
            rootTransform.anchoredPosition = newPosition;
        }

        if (rootTransform.pivot != newPivot)
        {
            rootTransform.pivot = newPivot;
        }
    }

    private bool DoesPositionFit(Vector2 tooltipSize,
        Rect anchorRect,
        Rect containingRect,
        float worldAdditionalPadding,
        bool isAbove)
    {
        float bottom, top;
        if (isAbove)
        {
            bottom = anchorRect.yMax + worldAdditionalPadding;
            top = bottom + tooltipSize.y;
        }
        else
        {
            top = anchorRect.yMin - worldAdditionalPadding;
            bottom = top - tooltipSize.y;
        }

        // Only the vertical extent is checked, and both edges must lie inside the container.
        return bottom >= containingRect.yMin && top <= containingRect.yMax;
    }

    private float FindHorizontalOffset(Vector2 tooltipSize,
        Rect anchorRect,
        Rect containingRect)
    {
        float centerX = anchorRect.center.x;
        float overflowLeft = Mathf.Max(
            0,
            containingRect.xMin - centerX + (tooltipSize.x * 0.5f));
        float overflowRight = Mathf.Max(
            0,
            centerX + (tooltipSize.x * 0.5f)
                - containingRect.xMax);

        // Example: container x from 0 to 100, width 40, anchor center 10. overflowLeft = 0 - 10 +
        // 20 = 10 and overflowRight = 0, so the result is 20. If the tooltip is wider than the
        // container, both sides overflow and it stays centered on the anchor.
        if (overflowRight != 0 && overflowLeft != 0)
        {
            return centerX;
        }
        else if (overflowLeft != 0)
        {
            return centerX + overflowLeft;
        }
        else
        {
            return centerX - overflowRight;
        }
    }
}
