/*
 * Button with three states. Full is clickable. Warning shows a warning icon and dims the graphic
 * by the button's disabled color while staying clickable. Disabled is not interactable. The
 * graphic's color is saved on entering Warning and restored on leaving it, so the dimming never
 * compounds.
 */
using Elrelio.Client.UI.Components.Tooltips;
using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Components;

public class VerticalIconButton : MonoBehaviour
{
    public enum InteractableType
    {
        Full,
        Warning,
        Disabled,
    }

    [SerializeField] private Button button;
    [SerializeField] private GameObject warningIcon;
    [SerializeField] private Tooltip tooltip;

    private Color defaultColor;
    /// <summary>
    /// Starts as Full, the enum's default value.
    /// </summary>
    private InteractableType interactableType;

    public void SetInteractable(InteractableType newType, bool force = false)
    {
        // force reapplies the state even when it is unchanged; OnEnable uses this.
        if (!force && interactableType == newType)
        {
            return;
        }

        button.interactable = newType != InteractableType.Disabled;
        warningIcon.SetActive(newType == InteractableType.Warning);
        // These checks compare against the previous interactableType, so it is updated only at the
        // end. Multiplying white by a disabled color of (0.8,0.8,0.8,0.5) gives (0.8,0.8,0.8,0.5).
        // A forced reapply of Warning skips this branch, so the graphic is not dimmed twice.
        if (newType == InteractableType.Warning && interactableType != InteractableType.Warning)
        {
            defaultColor = button.targetGraphic.color;
            button.targetGraphic.color *= button.colors.disabledColor;
        }
        else if (newType != InteractableType.Warning && interactableType == InteractableType.Warning)
        {
            button.targetGraphic.color = defaultColor;
        }

        interactableType = newType;
    }

    public void SetTooltip(string tooltip)
    {
        this.tooltip.SetText(tooltip);
    }

    private void OnEnable()
    {
        // Reapplies the stored state to the button, icon and colors whenever the object is
        // enabled.
        SetInteractable(interactableType, true);
    }
}
