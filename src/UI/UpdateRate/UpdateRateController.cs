/*
 * Combines the rates asked for by all sources each LateUpdate and turns the result into Unity's
 * target frame rate, vsync and on-demand render interval. A result of -1 means full rendering; any
 * other value throttles rendering to about fixedRenderRate frames per second. Order 100 makes this
 * run after default-order scripts within each event function.
 */
using Elrelio.Client.Services;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.UI.Utility;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Mathematics;
using UnityEngine.Video;

namespace Elrelio.Client.UI.UpdateRate
{
    [DefaultExecutionOrder(100)]
    public class UpdateRateController : MonoBehaviour
    {
        private static ICustomLogger logger = new PrefixedLogger("UpdateRateController");
        
        [Tooltip("Fallback target frame rate if Unity can't find the current monitor's refresh rate")]
        [SerializeField] private int fallbackFrameRate = 60;
        [Tooltip("Frame (render) rate used when there are no UI changes")]
        [SerializeField, Min(0.001f)] private float fixedRenderRate = 0.5f;
        [Tooltip("All sources that can contribute to the app's update/render rates")]
        [SerializeField] private UpdateRateSource[] sources;

        /// <summary>
        /// Stores the max recommended update rate from this frame.
        /// </summary>
        public int DerivedUpdateRate { get; private set; } = int.MinValue;

        private int lastScreenRefreshRate = -1;
        private int lastUpdateRate = -1;
        private bool lastEnableRendering = true;
        private bool deferNextRateChange;
        private bool forceReapplyUpdateRates;
        
        /// <summary>
        /// True when the last applied rate was -1, meaning full rendering.
        /// </summary>
        public bool GraphicsEnabled { get { return DerivedUpdateRate == -1; } }

        public void ForceRenderNextFrame()
        {
            SetTargetFrameRate(-1);
            // The flag makes the next SetTargetFrameRate call return early, so LateUpdate cannot
            // replace the -1 in the same frame.
            deferNextRateChange = true; // Allow more than one frame to enable this.
        }
        
        void LateUpdate()
        {
            ApplyUpdateRate();
        }

        public void ApplyUpdateRate()
        {
            // With no sources, -1 remains and rendering stays fully on.
            var maxUpdateRate = -1;
            var canRenderInstead = false;
            foreach (var source in sources)
            {
                var updateRate = source.ComputeUpdateRate();
                if (updateRate == -1)
                {
                    // A single source asking for -1 wins over every other value. For example,
                    // sources returning 20 and 90 give 90, while 20 and -1 give -1.
                    canRenderInstead = true;
                }
                maxUpdateRate = Mathf.Max(maxUpdateRate, updateRate);
            }
            SetTargetFrameRate(canRenderInstead ? -1 : maxUpdateRate);
        }

        public void ReapplyUpdateRates()
        {
            forceReapplyUpdateRates = true;
        }
        
        private void SetTargetFrameRate(int newTargetFrameRate)
        {
            if (deferNextRateChange)
            {
                deferNextRateChange = false;
                return;
            }
            
            DerivedUpdateRate = newTargetFrameRate;
  
            // Rounded to whole hertz, so 59.94 becomes 60.
            int screenRefreshRate = (int)math.round(Screen.currentResolution.refreshRateRatio.value);

            if (screenRefreshRate != lastScreenRefreshRate)
            {
                lastScreenRefreshRate = screenRefreshRate;
                logger.Log($"Screen's refresh rate changed to {screenRefreshRate}");
            }

            // Need to implement the render throttler ourselves if
            // Unity has to pick a display frequency to vsync with.
            int targetFrameRate;
            bool enableRendering;
            if (DerivedUpdateRate == -1)
            {
                // Unity desktop player is slow applying
                // device framerate, sleep the render thread
                // for most of the time we're not rendering.
                if (Application.platform == RuntimePlatform.OSXPlayer)
                {
                    targetFrameRate = -1;
                }
                else
                {
                    // Off macOS, the frame rate is set to the display rate, or to
                    // fallbackFrameRate when Unity reports none.
                    targetFrameRate = screenRefreshRate > 0 ? screenRefreshRate : fallbackFrameRate;
                }
                enableRendering = true;
            }
            else
            {
                enableRendering = false;
                targetFrameRate = DerivedUpdateRate;
                if (screenRefreshRate > 0)
                {
                    // The throttled rate is capped at the display rate when one is known.
                    targetFrameRate = math.min(targetFrameRate, screenRefreshRate);
                }
            }

            // Unity settings are written only when something changed or a reapply was requested.
            if (targetFrameRate != lastUpdateRate ||
                enableRendering != lastEnableRendering ||
                forceReapplyUpdateRates)
            {
                // When throttled, the interval is the rate divided by fixedRenderRate. For
                // example, 20 / 0.5 gives a render every 40th frame, about 0.5 renders per second.
                // Max(1, …) keeps the interval valid for low rates.
                OnDemandRendering.renderFrameInterval = enableRendering ? 1 : Mathf.Max(1, Mathf.FloorToInt(targetFrameRate / fixedRenderRate));
                Application.targetFrameRate = targetFrameRate;
                if (forceReapplyUpdateRates)
                {
                    QualitySettings.vSyncCount = 0;
                }
                // Vsync is on only for the -1 frame rate used on macOS, and off for every explicit
                // rate.
                QualitySettings.vSyncCount = targetFrameRate == -1 ? 1 : 0;

                lastUpdateRate = targetFrameRate;
                lastEnableRendering = enableRendering;
                forceReapplyUpdateRates = false;
            }
        }
    }
}
