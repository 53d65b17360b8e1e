/*
 * A popup panel that records whether it is open, plays its optional open/close animation and asks
 * the nearest PopupPanelsController above it to place tinting blocks behind it. Opening passes a
 * callback so that a press on any of those blocks closes this panel when
 * hideOnBackgroundBlockClick is set; closing removes the blocks. The block parent and shape source
 * properties are read when blocks are built for the panels listed before this one.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Elrelio.Client.Services.Contexts;
using Elrelio.Client.UI.Animations;
using Elrelio.Client.UI.Components;

namespace Elrelio.Client.UI.Controllers
{
public class PopupPanel : MonoBehaviour
{
    [Tooltip("Panel animation settings for opening/closing this panel")]
    [SerializeField]
    private PanelAnimations panelAnimations;
    
    [Tooltip("Parent transform for any background blocks aiming to tint this panel")]
    [SerializeField]
    private Transform backgroundBlockParent;

    [Tooltip("ProceduralImage modifier that any background blocks aiming to tint this panel will clone")]
    [SerializeField]
    private FreeModifier backgroundBlockSource;
    
    [Tooltip("If true, when a user clicks on any child background blocks, this panel will close")]
    [SerializeField]
    private bool hideOnBackgroundBlockClick = true;

    private PopupPanelsController backgroundBlocksController;

    /// <summary>
    /// Falls back to the panel's own transform when no parent is assigned.
    /// </summary>
    public Transform BackgroundBlockParent => backgroundBlockParent != null ? backgroundBlockParent : transform;
    public FreeModifier BackgroundBlockSource => backgroundBlockSource;
    public bool HideOnBackgroundBlockClick => hideOnBackgroundBlockClick;
    
    /// <summary>
    /// Whether this panel is currently active
    /// </summary>
    public bool Active { get; private set; }
    
    /// <summary>
    /// Either animate it to become active, or animate it to become inactive
    /// </summary>
    public void Animate(bool active)
    {
        Active = active;
            
        if (panelAnimations != null)
        {
            panelAnimations.Animate(active);
        }

        if (backgroundBlocksController == null)
        {
            // The lookup also finds a controller on inactive parents; it is cached once found and
            // retried on later calls while none is found.
            backgroundBlocksController = GetComponentInParent<PopupPanelsController>(true);
        }
        if (backgroundBlocksController != null)
        {
            if (active)
            {
                backgroundBlocksController.ShowBackgroundBlocks(this, () =>
                {
                    if (hideOnBackgroundBlockClick)
                    {
                        // Re-enters Animate with false, which also hides this panel's blocks
                        // through the controller.
                        Animate(false);
                    }
                });
            }
            else
            {
                backgroundBlocksController.HideBackgroundBlocks(this);
            }
        }
    }
}
}
