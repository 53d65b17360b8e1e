using System;
using System.Collections.Generic;
using UnityEngine;

namespace Elrelio.Client.Window.Tray
{
    /// <summary>
    /// The owner must call Dispose when the icon is no longer needed.
    /// </summary>
    public interface ISystemAppIcon : IDisposable
    {
        void SetTexture(Texture2D tex);
        void SetTooltip(string tooltip);
        void SetContextMenu(IReadOnlyList<Utils.TrayMenuItem> items);
        void Init(string saveId);
        bool Initialized { get; }

        /// <summary>
        /// Returns a plain flag; callers decide how to react when it is false.
        /// </summary>
        bool DoHealthCheck();

        /// <summary>
        /// Synced the icon renderer camera resolution to match the system tray icon
        /// </summary>
        Vector2Int DynamicIconRenderResolution { get; }
    }
}
