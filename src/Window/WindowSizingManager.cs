/*
 * Each LateUpdate, sizes the app window so its width follows the canvas container and its height
 * is a fixed fraction of the current monitor's work area. Nothing happens without a current
 * monitor or outside an interactive session.
 */
using Elrelio.Client.Services.Logging;
using Elrelio.Client.UI.Utility;
using Elrelio.Client.Window.Controllers;
using Elrelio.Client.Window.Dragging;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Elrelio.Client.Window
{
    public class WindowSizingManager : UIBehaviour
    {
        // Config
        [SerializeField, Range(0, 1), Tooltip("Amount (0-1) of the vertical work area space to use for the app window")] private float workAreaHeightAmount;

        // References
        [SerializeField, Header("References")] private RectTransform canvasContainerRoot;
        [SerializeField] private WindowDragManager dragManager;

        private void LateUpdate()
        {
            UpdateWindowSize();
        }

        private void UpdateWindowSize()
        {
            if (dragManager.CurrentMonitor == null)
                return;
            
            if (!Services.MultiUserSentinel.IsRunningInInteractiveSession)
                return;

            // The world-rect width is divided by the backing scale, so a container 800 wide at
            // scale 2.0 asks for a width of 400.
            float width = canvasContainerRoot.GetWorldRect().width / (float)BackingScaleTracker.BackingScaleFactor;
            float height = dragManager.CurrentMonitor.WorkArea.height * workAreaHeightAmount;

            Vector2 newSize = new(width, height);
            // Without a controller yet there is no window to resize.
            Vector2 currentSize = WindowControllerProvider.Controller?.WindowRect.size ?? newSize;
            // A resize is sent only if either dimension differs by more than 1, so 400.5 against
            // 400 causes no call.
            if (Unity.Mathematics.math.any(Unity.Mathematics.math.abs(currentSize - newSize) > 1))
                WindowControllerProvider.Controller?.SetWindowSize(newSize);
        }
    }
}
