/*
 * Implements the app icon interface with members that do nothing. It reports itself initialized
 * and healthy. Its zero render resolution makes TrayIconRenderer skip its render texture and use
 * the fallback texture.
 */
using System.Collections.Generic;
using Elrelio.Client.Window.Tray.Utils;
using UnityEngine;

namespace Elrelio.Client.Window.Tray
{
    /// <summary>
    /// No-op icon. Used as a fallback if none is specified.
    /// </summary>
    public class NoSystemAppIcon : ISystemAppIcon
    {
        public bool Initialized => true;
        public void Dispose() { }
        public bool DoHealthCheck() { return true; }
        public void Init(string saveId) { }
        public void SetContextMenu(IReadOnlyList<TrayMenuItem> items) { }
        public void SetTexture(Texture2D tex) { }
        public void SetTooltip(string tooltip) { }

        public Vector2Int DynamicIconRenderResolution => Vector2Int.zero;
    }
}
