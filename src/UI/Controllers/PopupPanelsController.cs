/*
 * Creates and removes the tinting blocks that sit behind popups. childPanels gives the stacking
 * order: when a panel opens, every panel listed before it gets its own BackgroundBlock, so earlier
 * panels are dimmed while the opened one and later ones are not. The blocks are stored per opened
 * panel in a dictionary until that panel closes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Elrelio.Client.Services.Contexts;
using Elrelio.Client.UI.Components;
using Elrelio.Client.UI.Utility;
using Elrelio.Client.Window;

namespace Elrelio.Client.UI.Controllers
{
/// <summary>
/// Controller that handles logic for panels that pop up with background blocking active
/// </summary>
public class PopupPanelsController : MonoBehaviour
{
    [Tooltip("All child panels, in display order")]
    [SerializeField]
    private PopupPanel[] childPanels;

    [SerializeField]
    private BackgroundBlock backgroundBlockPrefab;
    
    [SerializeField]
    private WindowVisibilityManager windowVisibilityManager;

    private Dictionary<PopupPanel, List<BackgroundBlock>> backgroundBlocks = new();

    public void HideAllPopups()
    {
        foreach (var panel in childPanels)
        {
            panel.Animate(false);
        }
    }
    
    public void ShowBackgroundBlocks(PopupPanel panel, Action onClick)
    {
        // A second show for a panel that already has blocks does nothing, so repeated opens don't
        // stack blocks and the first onClick stays wired.
        if (!backgroundBlocks.ContainsKey(panel))
        {
            var newBlocks = new List<BackgroundBlock>();
            
            // Example: with childPanels A, B, C and B opening, only A gets a block; if the panel
            // is not in the array at all, every listed panel gets one.
            foreach (var childPanel in childPanels)
            {
                if (childPanel == panel)
                {
                    // Only issue background blocks for panels before the target panel
                    break;
                }

                var block = Instantiate(backgroundBlockPrefab, childPanel.BackgroundBlockParent);
                // The pointer data is discarded; every block of this set calls the same onClick.
                block.OnClick.AddListener(_ => onClick());
                // Dragging through the block is turned on only when clicking it won't close the
                // opening panel.
                block.Initialize(childPanel, !panel.HideOnBackgroundBlockClick);
                // Last sibling so the block draws above that panel's other content under the same
                // parent.
                block.transform.SetAsLastSibling();
                
                block.Animate(true);
                    
                newBlocks.Add(block);
            }
            
            backgroundBlocks.Add(panel, newBlocks);
        }
    }

    public void HideBackgroundBlocks(PopupPanel panel)
    {
        if (backgroundBlocks.TryGetValue(panel, out var blocks))
        {
            foreach (var block in blocks)
            {
                block.Animate(false);
            }

            // Removing the entry lets the next show for this panel build fresh blocks.
            backgroundBlocks.Remove(panel);
        }
    }
}
}
