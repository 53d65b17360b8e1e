using Kirurobo;
using Elrelio.Client.Data;
using Elrelio.Client.Services;
using Elrelio.Client.UI.Utility;
using Elrelio.Client.Window;
using UnityEngine;
using UnityEngine.Rendering;

namespace Elrelio.Client.UI.UpdateRate
{
    public class MainUpdateRateSource : UpdateRateSource
    {
        [SerializeField] private int inactiveUpdateRate = 20;
        [SerializeField] private int inactiveHoverUpdateRate = 90;
        [SerializeField] private int maxDirtyIntervalFrames = 10;
        [SerializeField] private int hiddenRecoveryFrames = 50;

        [SerializeField] private CanvasChangeDetectorRoot changeDetector;
        [SerializeField] private WindowVisibilityManager windowVisibility;
        [SerializeField] private UniWindowController uniWindowController;
        
        private int lastHiddenFrame = -1;
        private int lastDirtyFrame;

        public override int ComputeUpdateRate()
        {
            int updateRate = ComputeUpdateRateInternal();

            if (OnDemandRendering.willCurrentFrameRender)
            {
                // Reset dirty when frame will render, to prevent a frame enable/disable loop.
                // Set the change detector intervals greater than the test interval to prevent double updates in the same frame due to teh window.
                changeDetector.UpdateDetectionInterval = maxDirtyIntervalFrames;
                changeDetector.ConsumeDirty();
                
                return updateRate;
            }
            else
            {
                // On frames that skip rendering, detectors check every frame so a change is caught
                // at once.
                changeDetector.UpdateDetectionInterval = 1;
                
                return updateRate;
            }
        }

        /// <summary>
        /// Order matters: hidden or non-interactive comes first, then rendering for
        /// hiddenRecoveryFrames after reappearing, then for maxDirtyIntervalFrames after the last
        /// change. With defaults, a change seen at frame 1000 keeps rendering through frame 1009.
        /// </summary>
        private int ComputeUpdateRateInternal()
        {
            if (!windowVisibility.IsWindowShown || !MultiUserSentinel.IsRunningInInteractiveSession)
            {
                lastHiddenFrame = Time.frameCount;
                return inactiveUpdateRate;
            }

            // lastHiddenFrame starts at -1, so frames numbered below 49 render even if the window
            // was never hidden.
            if (Time.frameCount - lastHiddenFrame < hiddenRecoveryFrames)
            {
                return -1; // Need to render a few frames to ensure updated
            }
            
            if (changeDetector.Dirty)
            {
                lastDirtyFrame = Time.frameCount;
            }

            if (Time.frameCount - lastDirtyFrame < maxDirtyIntervalFrames)
            {
                return -1; // No update rate override, remain active while dirty
            }

            // So long as we aren't idle, stay rendering
            if (uniWindowController.isClickThrough)
            {
                // Click-through windows take the lower rate, 20 by default, and others take 90.
                return inactiveUpdateRate;
            }
            else
            {
                return inactiveHoverUpdateRate;
            }
        }
    }
}
