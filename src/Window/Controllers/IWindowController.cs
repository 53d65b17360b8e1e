using System.Collections.Generic;
using UnityEngine;

namespace Elrelio.Client.Window.Controllers {
    public interface IWindowController {
        /// <summary>
        /// Enforces a Flag on the Window to make it/change it to a Tool Window
        /// </summary>
        /// <remarks>
        /// Needless to say, only call this once.
        /// </remarks>
        void InitializeWindow();
        void Update();
        void ShowWindow();
        void HideWindow();
        /// <summary>
        /// Focuses the window.
        /// </summary>
        void FocusWindow();
        Rect WindowRect { get; }
        /// <summary>
        /// Position and size are set separately; WindowRect reflects both.
        /// </summary>
        void SetWindowPosition( Vector2 position );
        void SetWindowSize( Vector2 size );
        
        /// <summary>
        /// Call before reading Monitors whenever the display setup may have changed.
        /// </summary>
        void RefreshMonitors();
        IEnumerable<MonitorInfo> Monitors { get; }
    }
}
