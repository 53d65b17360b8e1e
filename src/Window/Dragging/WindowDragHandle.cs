/*
 * Forwards pointer drag events from a UI element to the nearest parent WindowDragManager and tells
 * it which WindowDragTarget to move. Begin and move steps are dropped while a Selectable on the
 * same object is not interactable. The end step skips that check, so a drag that started before
 * the element became non-interactable still finishes.
 */
using Elrelio.Client.Services.Logging;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Elrelio.Client.Window.Dragging
{
    public class WindowDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private static ICustomLogger logger = new PrefixedLogger(nameof(WindowDragHandle));
        
        [SerializeField] private WindowDragTarget dragTarget;
        
        private WindowDragManager dragManager;
        
        private Selectable selectable;

        /// <summary>
        /// With no Selectable on the object, the handle counts as interactable.
        /// </summary>
        private bool interactable => selectable == null || selectable.IsInteractable();
        
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (dragManager != null && interactable)
            {
                dragManager.BeginDrag(eventData.position, dragTarget);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (dragManager != null && interactable)
            {
                dragManager.Drag(eventData.position);
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (dragManager != null)
            {
                dragManager.EndDrag();
            }
        }
        
        void Awake()
        {
            selectable = GetComponent<Selectable>();
            dragManager = GetComponentInParent<WindowDragManager>();
            
            // A target assigned in the Inspector wins; otherwise the nearest parent target is
            // used.
            if (dragTarget == null)
            {
                dragTarget = GetComponentInParent<WindowDragTarget>();
            }
            
            // This only logs a warning: drags are still forwarded, with a null target.
            if (dragTarget == null)
            {
                logger.LogWarning("Could not find a valid drag target", this);
            }
        }
        
        void OnDisable()
        {
            // Ends the drag only when the manager reports this handle's target as its current
            // target, so disabling an unrelated handle leaves other drags alone.
            if (dragManager != null && dragManager.DraggingTarget == dragTarget)
            {
                dragManager.EndDrag();
            }
        }
    }
}
