/*
 * Owns the status-bar (tray) icon, which is shared through the static CurrentAppIcon. Awake
 * creates it, and Update copies the tooltip from the SignalStateProvider whenever it changes.
 * LateUpdate health-checks the icon every trayIconCheckPeriod seconds and, after three failed
 * checks in a row, rebuilds it with a growing retry interval. The context menu is a snapshot of
 * current state (show/hide item, visibility-mode submenu, configured actions) built at init or on
 * RebuildContextMenu, and its clicks run two frames later through a coroutine. Disabling disposes
 * the icon and leaves a NoSystemAppIcon placeholder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elrelio.Client.Config;
using Elrelio.Client.Data;
using Elrelio.Client.Services.Contexts;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.UI.Controllers;
using UnityEngine;
using UnityEngine.Events;
using Elrelio.Client.Window.Tray.Utils;
using Time = UnityEngine.Time;

namespace Elrelio.Client.Window.Tray
{
    [DefaultExecutionOrder(-100)]
    public class TrayManager : MonoBehaviour
    {
        [Serializable]
        class TrayAction
        {
            [Tooltip("Display name of the item in the context menu")]
            public string Name;
            [Tooltip("Optional action to perform when clicking the item")]
            public UnityEvent Action;
            [Tooltip("Whether this action is only included in dev environment")]
            public bool DevOnly;
        }
        
        /// <summary>
        /// Starts as a placeholder so other code can call it before the real icon exists.
        /// </summary>
        public static ISystemAppIcon CurrentAppIcon { get; private set; } = new NoSystemAppIcon();
        
        [SerializeField] private TrayIconRenderer trayIconRenderer;
        [SerializeField] private SignalStateProvider tooltipSource;
        
        [SerializeField] private Texture2D notificationIcon;
        [SerializeField] private int notificationIconVersion;
        
        [SerializeField] private ActivePanelController activePanelController;

        /// <summary>
        /// Entry i labels (VisibilityMode)i, and the array length decides how many modes are
        /// offered.
        /// </summary>
        [Tooltip("Display name of each visibility mode, in the same order as the VisibilityMode enum")]
        [SerializeField] private string[] visibilityModeLabels;

        [Tooltip("Label of the submenu that lets the user pick a visibility mode")]
        [SerializeField] private string visibilitySubmenuName = "Show NIK Icon";

        [SerializeField] private float trayIconCheckPeriod = 2f;
        [SerializeField] private float trayIconStartRetryPeriod = 2f;
        [SerializeField] private float trayIconRetryFactor = 1.2f;
        [SerializeField] private float trayIconRetryMaxPeriod = 600f;
        
        [SerializeField] private TrayAction showSignal;
        [SerializeField] private TrayAction hideSignal;
        [SerializeField] private TrayAction[] contextMenu;
        
        private static ICustomLogger logger = new PrefixedLogger(nameof(TrayManager));
        
        private string lastTooltip;

        /// <summary>
        /// Starts far in the past so the first LateUpdate runs a check at once; lastRetryTime does
        /// the same for the first retry.
        /// </summary>
        private double lastCheckTime = -10000f;

        private int consecutiveFailures = 0;
        private double lastRetryTime = -10000f;
        private float retryPeriod = 0;

        void InitTrayIcon()
        {
            // The previous icon, placeholder included, is disposed before a new one replaces it.
            if (CurrentAppIcon != null)
            {
                CurrentAppIcon.Dispose();
            }

            CurrentAppIcon = new MacOSStatusItem();
            CurrentAppIcon.SetTooltip(tooltipSource.GetTrayIconTooltip());
            CurrentAppIcon.SetTexture(notificationIcon);
            CurrentAppIcon.SetContextMenu(ConstructContextMenu());

            // Built from company, product, install directory and notificationIconVersion, so
            // changing the version or moving the app yields a different identifier.
            var identifier = $"{Application.companyName}-{Application.productName}-{AppContext.BaseDirectory}-{notificationIconVersion}";
            CurrentAppIcon.Init(identifier);
            
            // On success the tooltip is re-read, the texture switches from notificationIcon to the
            // rendered tray texture, and the backoff resets to its starting period.
            if (CurrentAppIcon.Initialized)
            {
                logger.Log("Successfully initialized tray icon");
                
                lastTooltip = tooltipSource.GetTrayIconTooltip();
                CurrentAppIcon.SetTooltip(lastTooltip);
                CurrentAppIcon.SetTexture(trayIconRenderer.TrayIconTexture);

                retryPeriod = trayIconStartRetryPeriod;
                lastRetryTime = Time.realtimeSinceStartupAsDouble;
            }
        }
        void Awake()
        {
            // The backoff starts from its starting period even when this first init fails.
            retryPeriod = trayIconStartRetryPeriod;
            InitTrayIcon();
        }
        void Update()
        {
            var tooltip = tooltipSource.GetTrayIconTooltip();
            if (tooltip != lastTooltip)
            {
                lastTooltip = tooltip;
                CurrentAppIcon.SetTooltip(tooltip);
            }
        }
        void LateUpdate()
        {
            if (Time.realtimeSinceStartupAsDouble - lastCheckTime < trayIconCheckPeriod)
            {
                return;
            }
            lastCheckTime = Time.realtimeSinceStartupAsDouble;
            
            // One healthy check clears the failure streak.
            if (CurrentAppIcon.DoHealthCheck())
            {
                consecutiveFailures = 0;
                return;
            }
            
            consecutiveFailures++;
            // The first two failures are tolerated; the error is logged once, on the third
            // failure, and retries start from then.
            if (consecutiveFailures < 3)
            {
                return;
            }

            if (consecutiveFailures == 3)
            {
                logger.LogError("Failure in tray icon was detected. Retrying initialization...");
            }

            // Retries are spaced by retryPeriod, which grows by trayIconRetryFactor each attempt
            // up to trayIconRetryMaxPeriod. With the defaults that is 2, 2.4, 2.88 s and so on up
            // to 600 s. Because this code only runs on check ticks, the real spacing rounds up to
            // those ticks.
            if (Time.realtimeSinceStartupAsDouble - lastRetryTime < retryPeriod)
            {
                return;
            }
            
            lastRetryTime = Time.realtimeSinceStartupAsDouble;
            retryPeriod = Mathf.Min(retryPeriod * trayIconRetryFactor, trayIconRetryMaxPeriod);
            InitTrayIcon();
        }

        /// <summary>
        /// Call this after the active panel or visibility mode changes, since the menu's labels and
        /// checkmarks are fixed when the menu is built.
        /// </summary>
        public void RebuildContextMenu()
        {
            CurrentAppIcon.SetContextMenu(ConstructContextMenu());
        }

        private List<TrayMenuItem> ConstructContextMenu()
        {
            var menu = new List<TrayMenuItem>();

            menu.Add(BuildMenuItem(activePanelController.CurrentActivePanel == ActivePanelController.ActivePanel.Main ? hideSignal : showSignal));

            menu.Add(BuildVisibilitySubmenu());

            var activeMenu = (IEnumerable<TrayAction>)contextMenu;
            // Dev-only actions appear only when a runtime config is loaded and enables UseDevTray.
            if (RuntimeConfigManager.LoadedConfig == null || !RuntimeConfigManager.LoadedConfig.UseDevTray)
            {
                activeMenu = activeMenu.Where(a => !a.DevOnly);
            }

            menu.AddRange(activeMenu.Select(BuildMenuItem));
            
            return menu;
        }

        private TrayMenuItem BuildVisibilitySubmenu()
        {
            var currentMode = activePanelController.CurrentVisibilityMode;
            var modeItems = new List<TrayMenuItem>();

            for (var modeIndex = 0; modeIndex < visibilityModeLabels.Length; modeIndex++)
            {
                // mode is declared inside the loop so each click lambda captures its own value;
                // the item is checked when it matches the mode at build time.
                var mode = (VisibilityMode)modeIndex;
                modeItems.Add(TrayMenuItem.Item(visibilityModeLabels[modeIndex], () => StartCoroutine(
                    DeferContextMenuClickCrt(() => activePanelController.SetVisibilityMode(mode))
                ), mode == currentMode));
            }

            return TrayMenuItem.Submenu(visibilitySubmenuName, modeItems);
        }

        private TrayMenuItem BuildMenuItem(TrayAction action)
        {
            // An action named exactly "Separator" becomes a separator whatever its Action.
            if (action.Name == "Separator")
            {
                return TrayMenuItem.Separator();
            }

            // With no UnityEvent, the item is shown but disabled.
            if (action.Action == null)
            {
                return TrayMenuItem.Disabled(action.Name);
            }

            var clickedAction = action.Action;
            return TrayMenuItem.Item(action.Name, () => StartCoroutine(DeferContextMenuClickCrt(() => clickedAction.Invoke())), false);
        }

        // Wait two frames before executing the action.
        // Clicking elements in the tray icon context menu causes an assertion to fail if we
        // open another modal in the same frame, so we wait one frame for the next menu to close
        // and another frame before activating the actual action that the user selected
        private System.Collections.IEnumerator DeferContextMenuClickCrt(Action action)
        {
            yield return null;
            yield return null;
            
            action.Invoke();
        }

        private void OnDisable()
        {
            if (CurrentAppIcon != null)
            {
                CurrentAppIcon.Dispose();
                CurrentAppIcon = new NoSystemAppIcon();
            }
        }
    }
}
