/*
 * Drives a hover menu: resting on the Signal button peeks in the X hide button, resting on the X
 * reveals the mode buttons, and leaving both collapses it after collapseDelay. Outside code
 * reports hover through SetSignalHover and SetHideHover. Each frame, Update timestamps those
 * flags, advances a HoverMode state machine and pushes the result to the reveal and tint
 * components through UpdateButtons. While the X is hovered, the highlighted mode follows the
 * active panel's current visibility mode, and SelectHighlightedMode raises onModeSelected with it.
 * A window drag or a running signal animation forces the menu closed.
 */
using System.Linq;
using Elrelio.Client.Data;
using Elrelio.Client.UI.Animations;
using Elrelio.Client.UI.Controllers;
using Elrelio.Client.Window.Dragging;
using UnityEngine;
using UnityEngine.Events;

namespace Elrelio.Client.UI.Components.HideMenu;

[DisallowMultipleComponent]
public class HideMenuController : MonoBehaviour
{
    /// <summary>
    /// States advance in order None, HideButton, HideButtonHovered, ModeButtons. Because Update's
    /// branches form one else-if chain, at most one transition happens per frame.
    /// </summary>
    private enum HoverMode
    {
        None,
        HideButton,
        HideButtonHovered,
        ModeButtons,
    }

    [Header("References")]
    [SerializeField] private HideMenuReveal xReveal;
    [SerializeField] private HideMenuTint xTint;
    [SerializeField] private HideMenuModeButton[] modes;
    [SerializeField] private WindowDragManager dragManager;
    [SerializeField] private SignalVisibilityAnimations signalAnimations;
    [SerializeField] private ActivePanelController activePanelController;

    [Header("Timing")]
    [Tooltip("Seconds the pointer must rest on the Signal button before the X peeks in.")]
    [SerializeField] private float peekDelay = 0.33f;
    [Tooltip("Seconds the menu stays expanded after the pointer leaves the X / mode buttons.")]
    [SerializeField] private float collapseDelay = 0.7f;
    [Tooltip("Seconds the pointer must rest on the X hide button before the mode buttons animate in.")]
    [SerializeField] private float modesDelay = 0.1f;

    [Header("Selection")]
    [Tooltip("Mode index highlighted the first time the menu is expanded.")]
    [SerializeField] private HideMenuModeButton defaultHighlight;

    [Header("Events")]
    [Tooltip("Raised when a mode button is clicked")]
    [SerializeField] private UnityEvent<VisibilityMode> onModeSelected;

    public VisibilityMode HighlightedMode => highlightedMode;

    private VisibilityMode highlightedMode;

    /// <summary>
    /// Time.time stamps: the *Since fields mark when the current hover began and drive the peek and
    /// modes delays. The last* fields mark the latest frame with hover and drive the collapse
    /// delay.
    /// </summary>
    private HoverMode hoverMode = HoverMode.None;
    private float signalHoveredSince;
    private float hideHoveredSince;
    private float lastHideHover;
    private float lastSignalHover;
    private bool isSignalHovered;
    private bool isHideHovered;
    private bool lastForceHide;

    /// <summary>
    /// The start time is stamped only on a false-to-true change, so repeated true calls keep the
    /// original start and the peek delay is not restarted.
    /// </summary>
    public void SetSignalHover(bool hovering)
    {
        if (hovering && !isSignalHovered)
        {
            signalHoveredSince = Time.time;
        }
        isSignalHovered = hovering;
    }

    public void SetHideHover(bool hovering)
    {
        if (hovering && !isHideHovered)
        {
            hideHoveredSince = Time.time;
        }

        isHideHovered = hovering;
    }

    /// <summary>
    /// A mode with no matching button falls back to defaultHighlight's mode, which therefore must
    /// be assigned whenever an unmatched mode can arrive.
    /// </summary>
    public void HighlightMode(VisibilityMode mode)
    {
        if (!modes.Any(b => b.VisibilityMode == mode))
        {
            mode = defaultHighlight.VisibilityMode;
        }
        highlightedMode = mode;
    }

    public void SelectHighlightedMode()
    {
        onModeSelected.Invoke(highlightedMode);
    }

    /// <summary>
    /// instant forces a visual refresh even though hoverMode may already be None. The -Infinity
    /// stamps make both delays count as long elapsed.
    /// </summary>
    private void OnEnable()
    {
        SetHoverMode(HoverMode.None, instant: true);
        SetSignalHover(false);
        SetHideHover(false);
        lastHideHover = float.NegativeInfinity;
        signalHoveredSince = float.NegativeInfinity;
    }

    private void Update()
    {
        if (isSignalHovered)
        {
            lastSignalHover = Time.time;
        }

        if (isHideHovered)
        {
            lastHideHover = Time.time;
        }

        // Snap the menu closed while the window is being dragged.
        bool forceHide = dragManager.DraggingTarget != null || signalAnimations.IsAnimating;
        // The change is tracked because force-hide also covers signalAnimations.IsAnimating, not
        // only dragging.
        if (lastForceHide != forceHide)
        {
            lastForceHide = forceHide;
            if (!forceHide && isSignalHovered)
            {
                // Restarts the peek delay when force-hide ends over the Signal button, so the X
                // waits peekDelay again instead of popping in the moment the drag or animation
                // stops.
                signalHoveredSince = Time.time;
            }
        }

        if (forceHide)
        {
            SetHoverMode(HoverMode.None);
        }
        else if (hoverMode != HoverMode.None && Time.time - lastSignalHover >= collapseDelay && Time.time - lastHideHover >= collapseDelay)
        {
            // Collapses only when both hovers are older than collapseDelay. With 0.7: leaving the
            // X at t=3.0 and the Signal at t=2.5 collapses at t=3.7.
            SetHoverMode(HoverMode.None);
        }
        else if (hoverMode == HoverMode.None && isSignalHovered && Time.time - signalHoveredSince >= peekDelay)
        {
            SetHoverMode(HoverMode.HideButton);
        }
        else if (hoverMode == HoverMode.HideButton && isHideHovered)
        {
            SetHoverMode(HoverMode.HideButtonHovered);
        }
        else if (hoverMode == HoverMode.HideButtonHovered && !isHideHovered)
        {
            SetHoverMode(HoverMode.HideButton);
        }
        else if (hoverMode == HoverMode.HideButtonHovered && isHideHovered && Time.time - hideHoveredSince >= modesDelay)
        {
            // hideHoveredSince is stamped when the X hover starts, so the mode buttons appear once
            // modesDelay has passed since then, one frame after HideButtonHovered at the earliest.
            SetHoverMode(HoverMode.ModeButtons);
        }
        else if ((hoverMode == HoverMode.ModeButtons || hoverMode == HoverMode.HideButtonHovered) && isSignalHovered)
        {
            // Returning to the Signal button drops the mode buttons but keeps the X shown. For
            // HideButtonHovered this branch is reached only while the X is still hovered.
            SetHoverMode(HoverMode.HideButton);
        }

        if (hoverMode == HoverMode.HideButtonHovered)
        {
            HighlightMode(activePanelController.CurrentVisibilityMode);
        }

        UpdateButtons();
    }

    /// <summary>
    /// Skips unchanged modes unless instant is set, so the reveal animations are not restarted
    /// every frame.
    /// </summary>
    private void SetHoverMode(HoverMode mode, bool instant = false)
    {
        if (hoverMode == mode && !instant)
        {
            return;
        }

        hoverMode = mode;
        UpdateButtons(instant);
    }

    /// <summary>
    /// This also runs every frame from Update, non-instantly, so tint changes from hover flags
    /// apply even when hoverMode is unchanged.
    /// </summary>
    private void UpdateButtons(bool instant = false)
    {
        xReveal.SetShown(hoverMode != HoverMode.None, instant);
        xTint.SetHighlighted(isHideHovered, instant);

        foreach (var reveal in modes)
        {
            reveal.Reveal.SetShown(hoverMode == HoverMode.ModeButtons, instant);
        }

        foreach (var button in modes)
        {
            if (button == null || button.Tint == null)
            {
                continue;
            }

            // A mode button is lit only when it is the highlighted mode, the X is hovered and the
            // mode buttons are shown.
            button.Tint.SetHighlighted(
                button.VisibilityMode == highlightedMode
                    && isHideHovered
                    && hoverMode == HoverMode.ModeButtons);
        }
    }
}
