/*
 * Each frame, early in the execution order, decides whether mouse clicks should pass through the
 * window. Clicks pass through unless color-key alpha mode is on, or the pointer is on screen over
 * something the EventSystem raycasts hit. The window controller is only written when the decision
 * changes.
 */
using Elrelio.Client.Window.AlphaMode;
using UnityEngine;
using UnityEngine.EventSystems;
using Kirurobo;
using System.Collections.Generic;

namespace Elrelio.Client.Window
{
    // Run near the beginning of each frame
    [DefaultExecutionOrder(-10000)]
    public class WindowClickThrough : MonoBehaviour
    {
        // References
        [SerializeField] private UniWindowController uniWindowController;
        [SerializeField] private AlphaModeManager alphaModeManager;

        /// <summary>
        /// Reused and cleared for each raycast so no new list is allocated every frame.
        /// </summary>
        private List<RaycastResult> results = new();

        private void Update()
        {
            Vector2 mousePos = Input.mousePosition;
            bool shouldClickthrough = !alphaModeManager.IsColorKeyMode
                && (
                !new Rect(0, 0, Screen.width, Screen.height).Contains(mousePos)
                || !IsPointOverGameObject(mousePos)
            );
            if (uniWindowController.isClickThrough != shouldClickthrough)
            {
                uniWindowController.isClickThrough = shouldClickthrough;
            }
        }

        private bool IsPointOverGameObject(Vector2 point)
        {
            PointerEventData evData = new(EventSystem.current) { position = point };
            results.Clear();
            EventSystem.current.RaycastAll(evData, results);
            // Any hit from any raycaster counts, whether UI or world object.
            return results.Count > 0;
        }
    }
}
