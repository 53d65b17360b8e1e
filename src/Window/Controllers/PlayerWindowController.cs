using System.Collections.Generic;
using System.Linq;
using Kirurobo;
using UnityEngine;

namespace Elrelio.Client.Window.Controllers
{
    /// <summary>
    /// The player's window, moved, sized and focused through the window plug-in. The window is
    /// transparent, so hiding it means showing no panel; click-through is left to
    /// WindowClickThrough.
    /// </summary>
    public class PlayerWindowController : IWindowController
    {
        private readonly UniWindowController window;
        private MonitorInfo[] monitors = new MonitorInfo[0];

        public PlayerWindowController(UniWindowController window)
        {
            this.window = window;
        }

        public void InitializeWindow()
        {
            window.isTopmost = true;
        }

        public void Update()
        {
        }

        public void ShowWindow()
        {
            window.Focus();
        }

        public void HideWindow()
        {
        }

        public void FocusWindow()
        {
            window.Focus();
        }

        public Rect WindowRect => new Rect(window.windowPosition, window.windowSize);

        public void SetWindowPosition(Vector2 position)
        {
            window.windowPosition = position;
        }

        public void SetWindowSize(Vector2 size)
        {
            window.windowSize = size;
        }

        /// <summary>
        /// The first monitor is the primary one. The plug-in gives no work area, so it is the
        /// whole monitor.
        /// </summary>
        public void RefreshMonitors()
        {
            monitors = Enumerable.Range(0, UniWindowController.GetMonitorCount())
                .Select(i => new MonitorInfo
                {
                    MonitorArea = UniWindowController.GetMonitorRect(i),
                    WorkArea = UniWindowController.GetMonitorRect(i),
                    Name = $"Monitor {i}",
                    IsPrimary = i == 0
                })
                .ToArray();
        }

        public IEnumerable<MonitorInfo> Monitors => monitors.ToArray();
    }
}
