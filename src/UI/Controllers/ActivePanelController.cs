/*
 * Decides each frame whether the main panel, the small signal or neither is active, and animates
 * and reports each change. Inputs are a visibility mode saved in PlayerPrefs, the activity state
 * read from signalStateController, explicit show and close calls, and the forced window lock.
 * Update runs activity tracking first, then panel selection, then notifications, so a notification
 * sees the panel chosen in the same frame. After everything has been hidden for notificationDelay
 * seconds, one OS notification is sent per mode change, and none for the mode restored at launch.
 */
using System.Collections;
using Elrelio.Client.Data;
using Elrelio.Client.UI.Animations;
using Elrelio.Client.Window;
using Elrelio.Client.Window.Notifications;
using UnityEngine;
using UnityEngine.Events;

namespace Elrelio.Client.UI.Controllers
{
    /// <summary>
    /// Manages when the main panel and small signal should be displayed, and what notifications are scheduled
    /// </summary>
    public class ActivePanelController : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key whose value is the VisibilityMode cast to int; GetSavedVisibilityMode
        /// treats a missing key as -1.
        /// </summary>
        private const string KeyVisibilityMode = "VisibilityMode"; 
        private const VisibilityMode DefaultVisiblityMode = VisibilityMode.AlwaysShow;

        /// <summary>
        /// None comes first, so it is the enum's default value and what CurrentActivePanel returns
        /// before any panel has been chosen.
        /// </summary>
        public enum ActivePanel
        {
            None,
            Signal,
            Main
        }

        #region Unity References and Settings

        [Header("References")]
        [SerializeField] private SignalVisibilityAnimations smallSignal;
        [SerializeField] private PanelAnimations mainPanel;
        [SerializeField] private Services.Controllers.SignalStateController signalStateController;

        [Header("Events")]
        [SerializeField] private UnityEvent<ActivePanel> onActivePanelChange;
        [SerializeField] private UnityEvent<VisibilityMode> onVisibilityModeChange;
        [SerializeField] private UnityEvent onMainPanelHide;
        [SerializeField] private UnityEvent onMainPanelShow;

        [Header("Notifications")]
        [SerializeField, Tooltip("Number of seconds to wait after a hide begins, before a visibility notification is sent")]
        private float notificationDelay;
        [SerializeField, Tooltip("Data for visibility notifications on Windows, in the always hidden mode")]
        private SystemNotificationData notificationAlwaysHiddenWin;
        [SerializeField, Tooltip("Data for visibility notifications on macOS, in the always hidden mode")]
        private SystemNotificationData notificationAlwaysHiddenMac;
        [SerializeField, Tooltip("Data for visibility notifications on Windows, in the during activity mode")]
        private SystemNotificationData notificationDuringActivityWin;
        [SerializeField, Tooltip("Data for visibility notifications on macOS, in the during activity mode")]
        private SystemNotificationData notificationDuringActivityMac;

        #endregion

        #region Private Variables

        /// <summary>
        /// Until OnEnable applies a mode, the field is null and this returns the enum's default
        /// value.
        /// </summary>
        public VisibilityMode CurrentVisibilityMode => visibilityMode ?? default; 
        public ActivePanel CurrentActivePanel => activePanel ?? default;
        public bool IsSignalShown => signalShown;

        /// <summary>
        /// Nullable so the first SetVisibilityMode call never matches the equality check, and the
        /// first UpdatePanels always counts as a change and runs the animations and events.
        /// </summary>
        private VisibilityMode? visibilityMode;
        private ActivePanel? activePanel;
        private bool signalShown;
        private bool mainPanelShown;
        /// <summary>
        /// OnEnable sets this to true so no notification is sent at launch. A mode change clears
        /// it, and SendNotifications sets it again once the delay has passed.
        /// </summary>
        private bool hasNotifiedForThisMode;
        private ActivityState lastActivityState;
        /// <summary>
        /// Starts at negative infinity, so Time.time - hideTime is infinite and never blocks a
        /// notification before the first hide has been recorded.
        /// </summary>
        private float hideTime = float.NegativeInfinity;

        #endregion

        /// <summary>
        /// Order matters here. Listeners hear the new mode first, then the activity state is
        /// re-applied even though it has not changed, because in DuringActivity mode only
        /// UpdateActivityState sets signalShown. UpdatePanels then applies the AlwaysShow and
        /// AlwaysHide rules, since UpdateActivityState calls it only in DuringActivity mode.
        /// </summary>
        public void SetVisibilityMode(VisibilityMode newMode)
        {
            // Setting the same mode again does nothing: no event, no save and no fresh
            // notification.
            if (visibilityMode == newMode)
            {
                return;
            }

            visibilityMode = newMode;

            // Re-send the notification any time the mode changes
            hasNotifiedForThisMode = false;

            onVisibilityModeChange.Invoke(newMode);

            EnforceActivityState();
            UpdatePanels();
            
            // Save VisibilityMode on change
            PlayerPrefs.SetInt(KeyVisibilityMode, (int)newMode);
            // Writes the preferences to disk now rather than at application quit.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Has no effect in AlwaysShow or AlwaysHide mode, because UpdatePanels would overwrite
        /// signalShown there. The panel change appears on the next UpdatePanels call.
        /// </summary>
        public void HideSmallSignalIfPermitted()
        {
            if (visibilityMode == VisibilityMode.DuringActivity)
            {
                signalShown = false;
            }
        }

        public void EnforceActivityState()
        {
            // Passing true skips the unchanged-state early return in UpdateActivityState.
            UpdateActivityState(true);
        }

        public void ShowMainPanel()
        {
            mainPanelShown = true;
            UpdatePanels();
        }

        public void CloseMainPanel()
        {
            // If the forced window lock is still on, UpdatePanels sets this back to true straight
            // away.
            mainPanelShown = false;
            UpdatePanels();
        }
        
        private void OnEnable()
        {
            // On the first enable, visibilityMode is null, so the saved mode is always applied and
            // persisted. On a later re-enable with the same mode, the call returns early.
            SetVisibilityMode(GetSavedVisibilityMode());
            
            // Do not send the VisibilityNotification at launch
            hasNotifiedForThisMode = true;
        }
        
        void Update()
        {            
            UpdateActivityState();
            UpdatePanels();
            SendNotifications();
        }

        /// <summary>
        /// Priority is Main, then Signal, then None. For example, with mainPanelShown false and
        /// signalShown true the result is Signal, and with both false it is None.
        /// </summary>
        private void UpdatePanels()
        {
            if (visibilityMode == VisibilityMode.AlwaysShow)
            {
                signalShown = true;
            } 
            else if (visibilityMode == VisibilityMode.AlwaysHide)
            {
                signalShown = false;
            }

            // Because of the OR, the lock can only force the main panel on. mainPanelShown stays
            // true after the lock is released, until CloseMainPanel is called.
            mainPanelShown |= ForcedWindowStateManager.Instance.IsLocked;

            ActivePanel newActivePanel = mainPanelShown
                    ? ActivePanel.Main
                    : signalShown
                        ? ActivePanel.Signal
                        : ActivePanel.None;

            // Animations and events run only on a change, so calling this every frame is cheap.
            if (activePanel != newActivePanel)
            {
                var oldActivePanel = activePanel ?? ActivePanel.None;
                activePanel = newActivePanel;

                mainPanel.Animate(newActivePanel == ActivePanel.Main);

                if (newActivePanel == ActivePanel.Signal)
                {
                    // The show is deferred one frame. When the main panel is the one being
                    // replaced, the signal appears without its show animation.
                    StartCoroutine(ShowSmallSignalDefer(oldActivePanel == ActivePanel.Main));
                }
                else
                {
                    // Covers both Main and None, so the signal never stays visible under the main
                    // panel.
                    smallSignal.AnimateHide();
                }

                if (oldActivePanel == ActivePanel.Main)
                {
                    onMainPanelHide.Invoke();
                }

                if (newActivePanel == ActivePanel.Main)
                {
                    onMainPanelShow.Invoke();
                }

                // The generic change event is raised after the specific hide and show events.
                onActivePanelChange.Invoke(newActivePanel);

                if (newActivePanel == ActivePanel.None)
                {
                    // Start of the hidden period that SendNotifications measures notificationDelay
                    // against.
                    hideTime = Time.time;
                }
            }
        }

        /// <summary>
        /// After one frame the coroutine checks the active panel again. If it is no longer Signal,
        /// nothing is shown, so a quick change in between cancels the show.
        /// </summary>
        private IEnumerator ShowSmallSignalDefer(bool showInstantly)
        {
            yield return null;
            if (activePanel == ActivePanel.Signal)
            {
                if (showInstantly)
                {
                    smallSignal.ShowInstantly();
                }
                else
                {
                    smallSignal.AnimateShow();
                }
            }
        }

        private void UpdateActivityState(bool enforce = false)
        {
            var currentState = signalStateController.ActivityState;
            // The controller can also ask for a forced re-evaluation; the |= keeps a true value
            // that was passed in.
            enforce |= signalStateController.UseEnforceActivity();
            if (lastActivityState == currentState && !enforce)
            {
                return;
            }

            // Recorded in every mode, so switching to DuringActivity later relies on
            // EnforceActivityState rather than on a state change.
            lastActivityState = currentState;

            if (visibilityMode == VisibilityMode.DuringActivity)
            {
                // Activity states other than InProgress and None leave signalShown unchanged.
                if (currentState == ActivityState.InProgress)
                {
                    signalShown = true;
                } 
                else if (currentState == ActivityState.None)
                {
                    signalShown = false;
                }

                UpdatePanels();
            }
        }

        /// <summary>
        /// Example: with notificationDelay 3 and a hide at Time.time 10, a call at 12 returns
        /// early, and one at 13 sends, provided the mode has not already notified.
        /// </summary>
        private void SendNotifications()
        {
            // We must wait some time after hiding to send the notification, to avoid a jarring sudden notification, if desired
            if (activePanel != ActivePanel.None ||
                Time.time - hideTime < notificationDelay ||
                hasNotifiedForThisMode)
            {
                return;
            }

            // The flag is set before the mode check, so every mode uses up its single chance,
            // including modes that send nothing.
            hasNotifiedForThisMode = true;

            if (visibilityMode is VisibilityMode.AlwaysHide or VisibilityMode.DuringActivity)
            {
                // Any operating system other than Windows gets the macOS notification data.
                SystemNotificationsManager.ShowNotification(visibilityMode == VisibilityMode.AlwaysHide
                        ? SystemInfo.operatingSystemFamily == OperatingSystemFamily.Windows
                                ? notificationAlwaysHiddenWin
                                : notificationAlwaysHiddenMac
                        : SystemInfo.operatingSystemFamily == OperatingSystemFamily.Windows
                                ? notificationDuringActivityWin
                                : notificationDuringActivityMac);
            }
        }

        private VisibilityMode GetSavedVisibilityMode()
        {
            // Prefer the PlayerPrefs value if it exists.
            int savedVisibilityMode = PlayerPrefs.GetInt(KeyVisibilityMode, -1);
            // -1 is the missing-key default, so any non-negative saved value is cast straight to
            // the enum.
            if (savedVisibilityMode >= 0)
            {
                return (VisibilityMode)savedVisibilityMode;
            }
            
            // Now try the original key used by WindowVisibilityManager
            int savedHidden = PlayerPrefs.GetInt("WindowVisibilityManager.Hidden", -1);
            if (savedHidden > 0)
            {
                return VisibilityMode.AlwaysHide;
            }
            if (savedHidden == 0)
            {
                return VisibilityMode.AlwaysShow;
            }
            
            return VisibilityMode.AlwaysShow;
        }
    }
}
