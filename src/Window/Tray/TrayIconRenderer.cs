using System;
using System.Linq;
using Elrelio.Client.Services.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using UI = UnityEngine.UI;

namespace Elrelio.Client.Window.Tray
{
    public class TrayIconRenderer : MonoBehaviour
    {
        private static ICustomLogger logger = new PrefixedLogger(nameof(TrayIconRenderer));

        public int MaxFrameRate => maxFrameRate;

        public void MarkNeedsRender()
        {
            needsRender = true;
        }

        // Config
        [SerializeField, Tooltip("Camera used to render the tray icon")]
        private Camera trayIconCamera;
        [SerializeField, Tooltip("Default icon if the render texture cannot be created")]
        private Texture2D fallbackTrayIcon;
        [SerializeField, Tooltip("Canvas scaler used to set the units per pixel of the canvas")]
        private UnityEngine.UI.CanvasScaler trayIconCanvasScaler;
        [SerializeField, Tooltip("Canvas scale given per rendered pixel")]
        private float trayIconCanvasScalePerPixel = 0.02f;
        [SerializeField, Tooltip("Max FPS of the tray icon update/render loop")]
        private int maxFrameRate = 30;
        [SerializeField, Tooltip("Max pending readbacks from the tray icon texture")]
        private int maxConcurrentReadbacks = 5;

        // State
        RenderTexture trayIconRenderTexture;
        Texture2D dynamicTex;
        int readbackCount;
        /// <summary>
        /// True at start so the icon is rendered once after enabling.
        /// </summary>
        bool needsRender = true;
        bool needsApply;
        /// <summary>
        /// MinValue so the first render and apply are never throttled.
        /// </summary>
        double lastRender = double.MinValue;
        double lastApply = double.MinValue;
        int asyncIndex;
        /// <summary>
        /// -1 so the first readback, index 0, is accepted.
        /// </summary>
        int lastAppliedIndex = -1;


        // Exposed
        public Texture2D TrayIconTexture => dynamicTex != null ? dynamicTex : fallbackTrayIcon;

        // Lifecycle
        private void OnEnable()
        {
            // Global callback; filtered to the tray icon camera in OnRenderCamera.
            Camera.onPostRender += OnRenderCamera;

            // A zero or negative resolution skips the dynamic render path entirely.
            Vector2Int renderResolution = TrayManager.CurrentAppIcon.DynamicIconRenderResolution;
            if (renderResolution.x > 0 && renderResolution.y > 0)
            {
                try
                {
                    trayIconRenderTexture = new RenderTexture(new RenderTextureDescriptor(
                        renderResolution.x,
                        renderResolution.y,
                        // Rendering in 32-bit so we get proper alpha contribution
                        UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm,
                        UnityEngine.Experimental.Rendering.GraphicsFormat.S8_UInt,
                        -1
                    ));
                }
                catch (Exception e)
                {
                    // On failure the camera target is set to null below and the fallback icon is
                    // used.
                    logger.LogException(e);
                    Destroy(trayIconRenderTexture);
                    trayIconRenderTexture = null;
                    // Uses fallback texture
                }
                trayIconCamera.targetTexture = trayIconRenderTexture;
                // Canvas scale follows the icon height, e.g. 40 pixels times 0.02 gives 0.8.
                trayIconCanvasScaler.scaleFactor = renderResolution.y * trayIconCanvasScalePerPixel;
            }

            // Dedicated texture released on disable
            if (trayIconRenderTexture != null)
            {
                // 8-bit RGBA to match the render texture
                dynamicTex = new Texture2D(trayIconRenderTexture.width, trayIconRenderTexture.height, TextureFormat.RGBA32, false);

                // Fill with nearly-transparent black so it refreshes once real data arrives
                dynamicTex.SetPixels32(Enumerable.Repeat(
                    new Color32(0, 0, 0, 1), dynamicTex.width * dynamicTex.height
                    ).ToArray());
            }
            else
            {
                // Fallback to a static texture
                TrayManager.CurrentAppIcon.SetTexture(fallbackTrayIcon);
            }
        }

        private void LateUpdate()
        {
            if (dynamicTex == null)
                return;

            double now = Time.realtimeSinceStartupAsDouble;

            // Render only when content changed, at most at MaxFrameRate unless the app already runs at or below it.
            bool renderedNow = false;
            // With MaxFrameRate 30, renders are at least 1/30 s apart; if targetFrameRate is set
            // to 30 or lower, every requested frame renders.
            if (needsRender && (now - lastRender > 1f / MaxFrameRate
                || (Application.targetFrameRate != -1 && Application.targetFrameRate <= MaxFrameRate)))
            {
                lastRender = now;
                needsRender = false;
                // If the frame loop renders this frame, let the enabled camera render with it;
                // otherwise render the camera manually.
                if (OnDemandRendering.willCurrentFrameRender)
                    renderedNow = true;
                else
                    trayIconCamera.Render();
            }
            // The camera stays enabled only on frames the loop renders anyway, so it does not
            // render on frames with no request.
            trayIconCamera.enabled = renderedNow;

            // Apply the (arbitrarily latest) readback to the shared texture at a fixed cadence.
            if (needsApply && now - lastApply >= (0.75f / MaxFrameRate))
            {
                // The cadence is 0.75/MaxFrameRate, about 25 ms at 30 FPS, a little shorter than
                // the render interval.
                lastApply = now;
                needsApply = false;
                TrayManager.CurrentAppIcon.SetTexture(dynamicTex);
            }
        }

        private void OnRenderCamera(Camera cam)
        {
            // onPostRender fires for every camera.
            if (cam != trayIconCamera || dynamicTex == null)
                return;
            // While too many readbacks are pending, this render is not read back, and needsRender
            // is already cleared.
            if (readbackCount >= maxConcurrentReadbacks)
                return;

            // Numbered in request order so a late completion can be told apart from a newer one.
            int index = asyncIndex++;
            readbackCount++;
            AsyncGPUReadback.Request(trayIconRenderTexture, 0, dynamicTex.format, (req) =>
            {
                // The pending count is released even when the request failed.
                readbackCount--;
                // Only apply the newest data: completions may arrive out of order.
                if (!req.hasError && dynamicTex != null && index > lastAppliedIndex)
                {
                    needsApply = true;
                    lastAppliedIndex = index;
                    // Only dynamicTex is updated here; the native icon receives it in the
                    // LateUpdate apply step.
                    dynamicTex.LoadRawTextureData(req.GetData<Color32>());
                }
            });
            // Assure readback is started this frame
            GL.Flush();
        }

        private void OnDisable()
        {
            Camera.onPostRender -= OnRenderCamera;
            if (dynamicTex != null)
            {
                Destroy(dynamicTex);
                dynamicTex = null;
                // Once the dynamic texture is gone, the static icon is shown again.
                TrayManager.CurrentAppIcon.SetTexture(fallbackTrayIcon);
            }
            if (trayIconRenderTexture != null)
            {
                Destroy(trayIconRenderTexture);
                trayIconRenderTexture = null;
            }
        }
    }
}
