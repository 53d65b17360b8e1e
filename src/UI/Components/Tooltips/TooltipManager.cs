/*
 * Singleton factory for tooltips. It instantiates the prefab under a shared container and passes
 * that container on as the bounds used for positioning. The caller owns the returned object and
 * removes it through its Destroy method.
 */
using UnityEngine;

namespace Elrelio.Client.UI.Components.Tooltips;

public class TooltipManager : MonoBehaviour
{
    [SerializeField] private RectTransform tooltipContainer;
    [SerializeField] private TooltipObject tooltipPrefab;

    public static TooltipManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    public TooltipObject CreateTooltip(string text, RectTransform anchorTransform, bool ideallyAbove, float additionalPadding)
    {
        TooltipObject tooltip = Instantiate(tooltipPrefab, tooltipContainer, false);
        tooltip.Initialize(text, anchorTransform, ideallyAbove, tooltipContainer, additionalPadding);
        return tooltip;
    }
}
