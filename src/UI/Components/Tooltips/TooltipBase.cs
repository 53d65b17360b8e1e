/*
 * Pointer enter only sets a hovering flag. Update then creates a tooltip through TooltipManager
 * while hovering, a manager exists, shouldDisplay holds and the text is non-empty, and it replaces
 * the text only when it changed. If any condition fails, the tooltip is destroyed. Pointer exit
 * and disabling clear hovering and destroy the tooltip at once.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Elrelio.Client.UI.Components.Tooltips;

[RequireComponent(typeof(RectTransform))]
public abstract class TooltipBase : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private TooltipObject tooltip;
    private string lastText;
    private bool hovering;

    protected abstract string text { get; }
    protected abstract bool ideallyAbove { get; }
    protected virtual bool shouldDisplay => true;
    protected virtual float additionalPadding => 0;

    public void OnPointerEnter(PointerEventData eventData)
    {
        hovering = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Deactivate();
    }

    protected virtual void OnDisable()
    {
        Deactivate();
    }

    protected virtual void Update()
    {
        // Read once per frame, since subclasses may compute the text on each access.
        string text = this.text;
        if (hovering
            && TooltipManager.Instance != null
            && shouldDisplay
            && !string.IsNullOrEmpty(text))
        {
            if (tooltip == null)
            {
                // Creation is retried each frame, so a tooltip appears once a manager exists, even
                // if hover began before then.
                tooltip = TooltipManager.Instance.CreateTooltip(text, transform as RectTransform, ideallyAbove, additionalPadding);
            }
            else if (lastText != text)
            {
                tooltip.UpdateText(text);
            }

            lastText = text;
        }
        else
        {
            DestroyTooltip();
            // Reset so text is compared fresh after the tooltip is rebuilt.
            lastText = null;
        }
    }

    private void Deactivate()
    {
        hovering = false;
        DestroyTooltip();
    }

    private void DestroyTooltip()
    {
        if (tooltip != null)
        {
            tooltip.Destroy();
            tooltip = null;
        }
    }
}
