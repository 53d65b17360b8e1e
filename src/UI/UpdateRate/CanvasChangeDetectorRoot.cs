/*
 * Holds the one dirty flag shared by every CanvasChangeDetector under this object. It starts
 * dirty, and ConsumeDirty returns the flag and clears it.
 */
using UnityEngine;

namespace Elrelio.Client.UI.UpdateRate
{
    public class CanvasChangeDetectorRoot : MonoBehaviour
    {
        public int UpdateDetectionInterval { get; set; } = 1;
        public bool Dirty { get; private set; } = true;

        public void MarkDirty()
        {
            Dirty = true;
        }

        public bool ConsumeDirty()
        {
            bool wasDirty = Dirty;
            Dirty = false;
            return wasDirty;
        }
        
        void Awake()
        {
            // The detector added here spreads detectors to all descendant RectTransforms and
            // points them at this root.
            gameObject.AddComponent<CanvasChangeDetector>().SetRoot(this);
        }
    }
}
