/*
 * Asks for tray icon renders only when the canvas has changed. Outside an interactive session it
 * asks for 0 without consuming the dirty flag.
 */
using Elrelio.Client.Data;
using Elrelio.Client.Services;
using Elrelio.Client.UI.Utility;
using Elrelio.Client.Window.Tray;
using UnityEngine;

namespace Elrelio.Client.UI.UpdateRate
{
    public class TrayUpdateRateSource : UpdateRateSource
    {
        [SerializeField] private TrayIconRenderer trayIconRenderer;
        [SerializeField] private CanvasChangeDetectorRoot changeDetector;

        public override int ComputeUpdateRate()
        {
            if (!MultiUserSentinel.IsRunningInInteractiveSession)
            {
                return 0;
            }

            // Consuming the flag means each change triggers one render request.
            bool isDirty = changeDetector.ConsumeDirty();

            if (isDirty)
            {
                trayIconRenderer.MarkNeedsRender();
            }

            if (!isDirty)
            {
                return 0;
            }
            
            // For a dirty canvas, the source asks for the tray renderer's maximum frame rate.
            return trayIconRenderer.MaxFrameRate;
        }
    }
}
