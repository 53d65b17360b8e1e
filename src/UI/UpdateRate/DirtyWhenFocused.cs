/*
 * Keeps the canvas marked dirty on every frame while this object is the EventSystem's selected
 * object.
 */
using Elrelio.Client.UI.Utility;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Elrelio.Client.UI.UpdateRate
{
    public class DirtyWhenFocused : MonoBehaviour
    {
        private CanvasChangeDetector changeDetector;

        void Start()
        {
            // Looked up once. With no detector on this object at Start, the component does
            // nothing.
            changeDetector = GetComponent<CanvasChangeDetector>();
        }

        void Update()
        {
            if (changeDetector != null && EventSystem.current.currentSelectedGameObject == gameObject)
            {
                changeDetector.MarkDirty();
            }
        }
    }
}
