using System;
using Elrelio.Client.Data;
using Elrelio.Client.Services;
using Elrelio.Client.Services.Capture;
using Elrelio.Client.Services.Contexts;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.Services.Location;
using Elrelio.Client.Services.Pipes;
using Elrelio.Client.Services.Sensor;
using Elrelio.Client.Services.Sentry;
using Elrelio.Client.UI.Animations;
using Elrelio.Client.UI.Components;
using Elrelio.Client.UI.Components.HideMenu;
using Elrelio.Client.UI.Components.Toasts;
using Elrelio.Client.UI.Components.Tooltips;
using Elrelio.Client.UI.Controllers;
using Elrelio.Client.UI.UpdateRate;
using Elrelio.Client.UI.Utility;
using Elrelio.Client.Utility;
using Elrelio.Client.Window;
using Elrelio.Client.Window.AlphaMode;
using Elrelio.Client.Window.Controllers;
using Elrelio.Client.Window.Dragging;
using Elrelio.Client.Window.Notifications;
using Elrelio.Client.Window.Tray;
using Kirurobo;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Elrelio.Start.SceneTools;

namespace Elrelio.Start
{
    /// <summary>The main objects of the built scene.</summary>
    public sealed class SceneHandles
    {
        public GameObject Root;
        public GameObject Canvas;
        public UniWindowController Window;
        public ActivePanelController ActivePanel;
        public SensorServiceProvider Sensor;
        public NamedPipeService Pipe;
        public MeetingDataController Meetings;
        public EmailDataController Email;
        public FilesDataController Files;
        public NotificationDataController Notifications;
        public VerifyDataController Verify;
        public PermissionsDataController Permissions;
        public SignalStateController SignalState;
        public SignalContextManager Contexts;
        public TrayManager Tray;
    }

    /// <summary>
    /// The scene Unity would load, built in code: the project's components on their objects, their
    /// serialized values and references, the list-row prefabs, and the events wired to their
    /// listeners. Everything is built under an inactive root and activated at the end, so every
    /// field is set before any Awake, as Unity's scene loading does.
    /// </summary>
    public static class Scene
    {
        public static readonly Color ButtonColor = new Color(0.22f, 0.24f, 0.3f);
        private static readonly Color Panel = new Color(0.12f, 0.13f, 0.16f);
        private static readonly Color Green = new Color(0.18f, 0.62f, 0.33f);
        private static readonly Color Amber = new Color(0.96f, 0.65f, 0.14f);
        private static readonly Color Red = new Color(0.85f, 0.2f, 0.2f);
        private static readonly Color Purple = new Color(0.56f, 0.3f, 0.85f);
        private static readonly Color Grey = new Color(0.5f, 0.5f, 0.5f);
        private static readonly Color White = Color.white;

        public static SceneHandles Build(string pipeName)
        {
            var h = new SceneHandles();
            // The root starts inactive. No Awake or OnEnable runs until root.SetActive(true) at
            // the end, so every Set and Wire below lands before a component first runs.
            GameObject root = Go("Scene", null, false);
            h.Root = root;
            Transform services = Go("Services", root.transform).transform;
            // The EventSystem makes the canvas buttons, hovers and input fields receive pointer
            // and keyboard events.
            Add<EventSystem>("EventSystem", services);

            // ---- Window ----
            GameObject window = Go("Window", services);
            // These window components share one GameObject and reference each other through the
            // fields set below.
            var forced = Add<ForcedWindowStateManager>(window);
            h.Window = Add<UniWindowController>(window);
            Set(Add<WindowControllerProvider>(window), "uniWindowController", h.Window);
            var alphaMode = Add<AlphaModeManager>(window);
            Set(Set(Add<WindowClickThrough>(window), "uniWindowController", h.Window), "alphaModeManager", alphaMode);
            var visibility = Add<WindowVisibilityManager>(window);
            var updateRate = Add<UpdateRateController>(window);
            var mainRate = Add<MainUpdateRateSource>(window);
            var trayRate = Add<TrayUpdateRateSource>(window);
            // Both rate sources feed the one UpdateRateController, and both get the canvas change
            // detector once the canvas exists.
            Set(updateRate, "sources", new UpdateRateSource[] { mainRate, trayRate });
            Set(visibility, "updateRateController", updateRate);
            Add<MultiUserSentinel>("MultiUserSentinel", services);

            // ---- Services and data ----
            h.Sensor = Add<SensorServiceProvider>("Sensor", services);
            // With these values the sensor timeout spans six ping intervals.
            Set(h.Sensor, "pingInterval", 5f);
            Set(h.Sensor, "sensorTimeout", 30f);
            h.Pipe = Set(Add<NamedPipeService>("Pipe", services), "pipeName", pipeName);
            Transform data = Go("Data", services).transform;
            var connecting = Add<ConnectingDataController>("Connecting", data);
            var userConfig = Add<UserConfigDataController>("UserConfig", data);
            var fileTypes = Add<SupportedFileTypesDataController>("SupportedFileTypes", data);
            h.Meetings = Add<MeetingDataController>("Meetings", data);
            h.Email = Add<EmailDataController>("Email", data);
            h.Files = Add<FilesDataController>("Files", data);
            h.Notifications = Add<NotificationDataController>("Notifications", data);
            h.Verify = Add<VerifyDataController>("Verify", data);
            h.Permissions = Add<PermissionsDataController>("Permissions", data);
            // The fetching controllers, the meetings refresh, the verify controller and the
            // public-IP lookup all get the same backoff values from Backoff.
            foreach (MonoBehaviour c in new MonoBehaviour[] { userConfig, fileTypes })
            {
                Backoff(Get(c, "fetchBackoff"));
            }
            Backoff(Get(h.Meetings, "meetingsRefreshBackoff"));
            Backoff(Get(h.Verify, "backoff"));
            Set(h.Meetings, "reportFailToast", ToastOf("Could not update the participant's status. Try again."));
            Set(h.Meetings, "manualRefreshFailToast", ToastOf("Could not refresh the meetings. Try again later."));
            Set(h.Email, "namedPipeService", h.Pipe);
            Set(h.Email, "emailFailToast", ToastOf("Could not check the e-mail's sender."));
            Set(h.Email, "emailTimeoutToast", ToastOf("The e-mail's sender check took too long."));
            Set(h.Files, "notConnectedToast", ToastOf("Not connected to the Sensor: files can't be evaluated now."));
            Set(h.Files, "tooManyFilesToast", ToastOf("Too many files at once. Wait for the current ones to finish."));
            Set(h.Files, "invalidFileTypeToast", ToastOf("This type of file can't be evaluated."));
            Set(h.Files, "blobConfigFailedToast", ToastOf("File upload isn't set up. Try again later."));
            Set(h.Files, "uploadFailedToast", ToastOf("The file couldn't be uploaded."));
            Set(h.Files, "analyzeFailedToast", ToastOf("The file couldn't be analyzed."));
            Set(h.Verify, "notificationDataController", h.Notifications);
            Set(h.Verify, "sendVerifyRequestSuccessToast", ToastOf("Verification request sent.", ToastType.Success));
            Set(h.Verify, "sendVerifyRequestFailToast", ToastOf("The verification request couldn't be sent."));
            Set(h.Verify, "verifyRequestSucceedConfirmToast", ToastOf("Thanks: you confirmed it was you.", ToastType.Success));
            Set(h.Verify, "verifyRequestSucceedDenyToast", ToastOf("Thanks: you said it wasn't you. Your administrator has been told.", ToastType.Info));
            // The {0} slot is filled in by the verify controller when it shows this toast.
            Set(h.Verify, "verifyRequestFailToast", ToastOf("Your answer couldn't be sent: {0}"));
            Set(h.Verify, "newVerifyRequestSound", Sound("verify-request"));
            Set(h.Verify, "newVerifyConfirmedSound", Sound("verify-confirmed"));
            Set(h.Verify, "newVerifyDeniedSound", Sound("verify-denied"));
            Set(h.Verify, "newVerifyExpiredSound", Sound("verify-expired"));

            // ---- Signal state: providers in priority order, then the contexts ----
            h.SignalState = Add<SignalStateController>("SignalState", services);
            // The providers are added as children of the SignalState object. The sibling order of
            // these Add calls is the priority order named above, so reordering the lines changes
            // which provider wins.
            Transform signal = h.SignalState.transform;
            var connectingProvider = Set(Add<ConnectingProvider>("ConnectingProvider", signal), "dataController", connecting);
            Add<LoadingModulesProvider>("LoadingModulesProvider", signal);
            Set(Add<VerifyStateProvider>("VerifyStateProvider", signal), "dataController", h.Verify);
            // The contexts hang under their own manager object, after the providers.
            h.Contexts = Add<SignalContextManager>("Contexts", signal);
            var meetingContext = Set(Add<CurrentMeetingContext>("MeetingContext", h.Contexts.transform), "dataController", h.Meetings);
            var emailContext = Add<EmailContext>("EmailContext", h.Contexts.transform);
            var filesContext = Set(Add<FilesContext>("FilesContext", h.Contexts.transform), "dataController", h.Files);
            var noModulesContext = Add<NoModulesContext>("NoModulesContext", h.Contexts.transform);

            // ---- Tray, location, capture, housekeeping ----
            GameObject trayGo = Go("Tray", services);
            h.Tray = Add<TrayManager>(trayGo);
            var trayNotifications = Add<TrayNotificationManager>(trayGo);
            Set(trayNotifications, "audioSource", Add<AudioSource>(trayGo));
            // This is the tray's system notification for a red signal.
            Set(trayNotifications, "redNotification", new SystemNotificationData { Title = "Red signal", Message = "A risk was found. Open NIK for the details." });
            var trayRenderer = Add<TrayIconRenderer>("TrayIcon", trayGo.transform);
            Set(trayRenderer, "trayIconCamera", Add<Camera>("TrayIconCamera", trayRenderer.transform));
            Set(trayRenderer, "trayIconCanvasScaler", Add<CanvasScaler>("TrayIconCanvas", trayRenderer.transform));
            // A 1x1 texture fills the texture fields that have no image asset.
            Set(trayRenderer, "fallbackTrayIcon", Blank());
            Set(h.Tray, "trayIconRenderer", trayRenderer);
            Set(h.Tray, "tooltipSource", h.SignalState);
            Set(h.Tray, "notificationIcon", Blank());
            Set(h.Tray, "visibilityModeLabels", new[] { "Always", "Never", "During activity" });
            Set(mainRate, "windowVisibility", visibility);
            Set(mainRate, "uniWindowController", h.Window);
            Set(trayRate, "trayIconRenderer", trayRenderer);
            var location = Set(Add<LocationServiceManager>("Location", services), "permissionsDataController", h.Permissions);
            Backoff(Get(location, "publicIpEndpointBackoff"));
            var capture = Add<CaptureService>("Capture", services);
            Set(capture, "filesDataController", h.Files);
            Set(capture, "captureFailedToast", ToastOf("The screen capture failed."));
            Set(capture, "captureCanceledToast", ToastOf("The screen capture was canceled.", ToastType.Info));
            Add<TempFileManager>("TempFiles", services);
            Add<GpuSentinel>("GpuSentinel", services);
            Add<SentryBehavior>("Sentry", services);
            Add<ImageCache>("ImageCache", services);

            // ---- The canvas ----
            GameObject canvas = Go("Canvas", root.transform);
            h.Canvas = canvas;
            Add<Canvas>(canvas);
            var changeDetector = Add<CanvasChangeDetectorRoot>(canvas);
            // The main and tray rate sources watch the same detector on the canvas root.
            Set(mainRate, "changeDetector", changeDetector);
            Set(trayRate, "changeDetector", changeDetector);
            // Canvas is 420 by 900, the same size as the window content and the tooltip container.
            Size(canvas.transform, 420, 900);
            // The prefab templates live under their own inactive object. It stays inactive after
            // the root activates, so templates never Awake or draw; only the copies made from them
            // run.
            var prefabs = Go("Prefabs", root.transform, false).transform;

            // Added before the toasts and tooltips, so those later canvas children draw over the
            // whole window.
            var dragManager = Add<WindowDragManager>("Window", canvas.transform);
            // The window's content hangs from its top-right corner, the drag targets' pivot corner.
            RectTransform windowRect = Size(dragManager, 420, 900);
            // Anchors and pivot all at (1,1).
            windowRect.anchorMin = windowRect.anchorMax = windowRect.pivot = Vector2.one;
            Set(dragManager, "root", RT(canvas));
            var sizing = Add<WindowSizingManager>(dragManager.gameObject);
            Set(sizing, "canvasContainerRoot", RT(dragManager.gameObject));
            Set(sizing, "dragManager", dragManager);
            // The sizing manager is given 0.9 of the work area height.
            Set(sizing, "workAreaHeightAmount", 0.9f);
            GameObject target = Go("Panels", dragManager.transform);
            // The drag target fills the window, moved by its dragging offset; its pivot follows the docks.
            RT(target).anchorMin = Vector2.zero;
            RT(target).anchorMax = Vector2.one;
            Size(target.transform, 0, 0);
            var dragTarget = Add<WindowDragTarget>(target);
            var draggingAnimator = Set(Add<DraggingAnimator>(target), "pivotTransform", RT(target));
            Set(draggingAnimator, "freeModifier", Add<FreeModifier>(target));
            Set(dragTarget, "animator", draggingAnimator);
            var border = Add<UnityEngine.UI.ProceduralImage.ProceduralImage>("Border", target.transform);
            // The border is fully transparent until the pulse animation drives it. It is not a
            // raycast target, so it never takes clicks meant for the panels beneath.
            border.color = new Color(1, 1, 1, 0);
            border.raycastTarget = false;
            Set(dragTarget, "borderPulseAnimation", Set(Add<BorderPulseAnimation>(border.gameObject), "proceduralImage", border));
            // The only drag target; the drag manager moves this object, and every panel below is
            // its child.
            Set(dragManager, "dragTargets", new[] { dragTarget });

            // Both are built before the main panel because the popups and buttons built later
            // reference toasts and tooltips through the managers made here.
            BuildToasts(canvas.transform, prefabs);
            BuildTooltips(canvas.transform, prefabs);

            // ---- Main panel (hidden until opened) ----
            GameObject mainGo = Go("MainPanel", target.transform);
            // The main panel is 400 by 860, inside the 420 by 900 window. Every popup uses the
            // same size.
            Size(mainGo.transform, 400, 860);
            var mainPanel = Add<PanelAnimations>(mainGo);
            Set(mainPanel, "targetGroup", Add<CanvasGroup>(mainGo));
            Set(mainPanel, "targetTransform", RT(mainGo));
            // The dragManager is the pivot source used when the panel has no other.
            Set(mainPanel, "pivotSourceFallback", dragManager);
            Set(mainPanel, "duration", 0.25f);
            Set(mainPanel, "startScale", 0.8f);
            Img(mainGo.transform, "Background", Panel);
            var popups = Add<PopupPanelsController>(mainGo);
            Set(popups, "windowVisibilityManager", visibility);
            Set(popups, "backgroundBlockPrefab", BackgroundBlockPrefab(prefabs));
            // The Content popup is built without animations or background, because the main
            // panel's own PanelAnimations and background already cover it.
            var content = Popup(mainGo.transform, "Content", false);
            // The drop handler sits on the drag target, which fills the window, so a file dropped
            // anywhere on the window reaches it.
            var dragAndDrop = Add<DragAndDropUIController>(target);
            Set(dragAndDrop, "uniWindowController", h.Window);
            Set(dragAndDrop, "dataController", h.Files);
            Set(dragAndDrop, "onlyOneFileToast", ToastOf("Drop one file at a time."));

            // ---- Small signal badge ----
            GameObject smallGo = Go("SmallSignal", target.transform);
            var smallSignal = Add<SignalVisibilityAnimations>(smallGo);
            Set(smallSignal, "signalTransform", RT(smallGo));
            Set(smallSignal, "opacityGroup", Add<CanvasGroup>(smallGo));
            Set(smallSignal, "animationDuration", 0.4f);
            GameObject signalButtonGo = Go("Signal", smallGo.transform);
            var signalBackground = Add<Image>(signalButtonGo);
            signalBackground.color = Grey;
            var signalButton = Add<Button>(signalButtonGo);
            signalButton.targetGraphic = signalBackground;
            // The drag handle on the signal button lets the small badge move the window.
            Add<WindowDragHandle>(signalButtonGo);
            var circle = Img(signalButtonGo.transform, "Circle", Grey);
            // Shake, jump and the logo each get their own transform, so the shake and jump offsets
            // stack without overwriting each other.
            var logoShake = Go("LogoShake", signalButtonGo.transform);
            var logoJump = Go("LogoJump", logoShake.transform);
            var logo = Img(logoJump.transform, "Logo", White);
            var circleWipe = Add<CircleWipeAnimation>(signalButtonGo);
            Set(circleWipe, "backgroundImage", signalBackground);
            Set(circleWipe, "circleTransform", RT(circle.gameObject));
            Set(circleWipe, "circleImage", circle);
            Set(circleWipe, "logoImage", logo);
            Set(circleWipe, "defaultColor", Grey);
            Set(circleWipe, "greenColor", Green);
            Set(circleWipe, "amberColor", Amber);
            Set(circleWipe, "redColor", Red);
            Set(circleWipe, "purpleColor", Purple);
            var logoAnimation = Add<LogoAnimation>(signalButtonGo);
            Set(logoAnimation, "shakeTransform", RT(logoShake));
            Set(logoAnimation, "jumpTransform", RT(logoJump));
            Set(logoAnimation, "introTransform", RT(logo.gameObject));
            // The shimmer image starts inactive; the small signal animations turn it on.
            var shimmer = Add<ShimmerAnimation>(Img(signalButtonGo.transform, "Shimmer", new Color(1, 1, 1, 0.3f), false).gameObject);
            Set(shimmer, "curve", Linear());
            var smallAnimations = Add<SmallSignalAnimations>(signalButtonGo);
            Set(smallAnimations, "circleAnimation", circleWipe);
            Set(smallAnimations, "logoAnimation", logoAnimation);
            Set(smallAnimations, "shimmerAnimation", shimmer);
            // The notification stripes are children of the signal button and are built from the
            // Stripe prefab.
            var stripes = Add<NotificationSignalAnimations>("Stripes", signalButtonGo.transform);
            Set(stripes, "dataController", h.Notifications);
            Set(stripes, "stripePrefab", StripePrefab(prefabs));

            // ---- Active panel controller ----
            h.ActivePanel = Add<ActivePanelController>("ActivePanel", canvas.transform);
            Set(h.ActivePanel, "smallSignal", smallSignal);
            Set(h.ActivePanel, "mainPanel", mainPanel);
            Set(h.ActivePanel, "signalStateController", h.SignalState);
            // Delay before the visibility-mode notifications are shown.
            Set(h.ActivePanel, "notificationDelay", 2f);
            var hiddenMac = new SystemNotificationData { Title = "NIK is hidden", Message = "NIK keeps running in the menu bar. Click its icon to show it again." };
            var activityMac = new SystemNotificationData { Title = "NIK shows during activity", Message = "NIK appears when a meeting, e-mail or file needs your attention." };
            // Mac and Windows get the same notification objects.
            Set(h.ActivePanel, "notificationAlwaysHiddenMac", hiddenMac);
            Set(h.ActivePanel, "notificationAlwaysHiddenWin", hiddenMac);
            Set(h.ActivePanel, "notificationDuringActivityMac", activityMac);
            Set(h.ActivePanel, "notificationDuringActivityWin", activityMac);
            // The click to open the main panel goes through EnhancedClickHandler, not through the
            // Button's onClick.
            Wire(Add<EnhancedClickHandler>(signalButtonGo), "onClick", h.ActivePanel, nameof(ActivePanelController.ShowMainPanel));

            // The hide menu is built after ActivePanel exists because it stores that controller
            // and the drag manager.
            var hideMenu = BuildHideMenu(smallGo.transform, signalButtonGo, h.ActivePanel, dragManager, smallSignal);

            // ---- Main panel content ----
            Transform header = Go("Header", content.transform).transform;
            // Tabs are built before the popups, so they come first among the main panel's
            // children.
            var tabs = BuildTabs(header, meetingContext, emailContext, filesContext);
            var notificationsPopup = Popup(mainGo.transform, "NotificationsPanel");
            var permissionsPopup = Popup(mainGo.transform, "PermissionsPanel");
            var requestPopup = Popup(mainGo.transform, "VerifyRequestPanel");
            var respondPopup = Popup(mainGo.transform, "VerifyRespondPanel");
            var confirmedPopup = Popup(mainGo.transform, "VerifyConfirmedPanel");
            var deniedPopup = Popup(mainGo.transform, "VerifyDeniedPanel");
            var expiredPopup = Popup(mainGo.transform, "VerifyExpiredPanel");
            // The Content popup comes first in childPanels, then each popup in the order it was
            // created above.
            Set(popups, "childPanels", new[] { content, notificationsPopup, permissionsPopup, requestPopup, respondPopup, confirmedPopup, deniedPopup, expiredPopup });

            // The notifications bell is created here. It must exist before BuildNotifications,
            // which finds it by searching the main panel's children.
            BuildHeaderButtons(header, h, notificationsPopup);
            var versionInfo = BuildVersionInfo(content.transform);
            GameObject connectingOverlay = BuildConnecting(content.transform, connecting);
            // The link ties the connecting overlay to the connecting provider through the root
            // SignalStateController.
            var link = Add<ActiveSignalStateProviderLink>("ConnectingLink", content.transform);
            Set(link, "rootController", h.SignalState);
            Set(link, "linkedProvider", connectingProvider);
            Set(link, "linkedObject", connectingOverlay);

            Transform sections = Go("Sections", content.transform).transform;
            var meetingSection = Section(sections, "MeetingSection", meetingContext);
            var meetings = BuildMeetings(meetingSection.transform, prefabs, h.Meetings, meetingContext);
            var emailSection = Section(sections, "EmailSection", emailContext);
            var email = BuildEmail(emailSection.transform, prefabs, h.Email);
            var filesSection = Section(sections, "FilesSection", filesContext);
            var filesUi = BuildFiles(filesSection.transform, prefabs, h, filesContext, capture);
            var noModulesSection = Section(sections, "NoModulesSection", noModulesContext);
            Txt(noModulesSection.transform, "Message", "No modules are enabled for your account. Contact your administrator.");
            var sectionsGroup = Add<ContextGroup>(sections.gameObject);
            // With a minimum of 1, the sections show as soon as one context is accessible. The
            // tabs need 2 (see BuildTabs), so a single module shows its section with no tab bar.
            Set(sectionsGroup, "minimumAccessibleForActivation", 1);

            var notificationsList = BuildNotifications(notificationsPopup, prefabs, h.Notifications);
            var (permissionsPanel, permissionsLaunch, missingAlerts) = BuildPermissions(permissionsPopup, content.transform, h.Permissions);
            // The verification UI is attached to the request, respond and result popups created
            // above.
            var verify = BuildVerify(mainGo.transform, h.Verify, requestPopup, respondPopup, confirmedPopup, deniedPopup, expiredPopup);

            // ---- Window visibility, tray actions ----
            Set(visibility, "activeObjects", new[] { smallGo, mainGo });
            Wire(visibility, "onSoftLaunch", h.ActivePanel, nameof(ActivePanelController.ShowMainPanel));
            Wire(visibility, "onSoftQuit", h.ActivePanel, nameof(ActivePanelController.CloseMainPanel));
            // A forced window-state lock brings the window into focus.
            Wire(forced, "lockWindowState", visibility, nameof(WindowVisibilityManager.FocusWindow));
            Set(h.Tray, "activePanelController", h.ActivePanel);
            // Get returns the tray's existing showSignal and hideSignal actions. Their names and
            // events are filled in place rather than replaced.
            Set(Get(h.Tray, "showSignal"), "Name", "Show NIK");
            Wire((UnityEngine.Events.UnityEventBase)Get(Get(h.Tray, "showSignal"), "Action"), h.ActivePanel, nameof(ActivePanelController.ShowMainPanel));
            Set(Get(h.Tray, "hideSignal"), "Name", "Hide NIK");
            Wire((UnityEngine.Events.UnityEventBase)Get(Get(h.Tray, "hideSignal"), "Action"), h.ActivePanel, nameof(ActivePanelController.CloseMainPanel));
            // New builds TrayManager's nested TrayAction type by name. DevOnly marks this entry as
            // a developer action.
            object resetPosition = New(typeof(TrayManager), "TrayAction", ("Name", "Reset Window Position"), ("DevOnly", true));
            Wire((UnityEngine.Events.UnityEventBase)Get(resetPosition, "Action"), dragManager, nameof(WindowDragManager.ResetToDefaults));
            object quit = New(typeof(TrayManager), "TrayAction", ("Name", "Quit"));
            ((UnityEngine.Events.UnityEvent)Get(quit, "Action")).AddListener(WindowVisibilityManager.Quit);
            // The context menu lists the separator first, then reset position, then quit.
            Set(h.Tray, "contextMenu", new[] { New(typeof(TrayManager), "TrayAction", ("Name", "Separator")), resetPosition, quit });
            Wire(trayNotifications, "onRedNotificationClick", h.ActivePanel, nameof(ActivePanelController.ShowMainPanel));

            // ---- Events to listeners (analysis/ui.md §2.1, services.md §1) ----
            Wire(h.Sensor, "onConnect", h.Contexts, nameof(SignalContextManager.RefreshWithCurrentConfig));
            Wire(h.Sensor, "onConnect", connecting, nameof(ConnectingDataController.ResetFailureReason));
            Wire(h.Sensor, "onDisconnect", h.Contexts, nameof(SignalContextManager.RefreshWithCurrentConfig));
            Wire(h.Sensor, "onDisconnect", versionInfo, nameof(VersionInfoController.ClearVersionInfo));
            Wire(h.Sensor, "onVersionInfo", versionInfo, nameof(VersionInfoController.UpdateVersionInfo));
            Wire(h.Sensor, "onEnvironmentChange", versionInfo, nameof(VersionInfoController.UpdateEnvironment));
            // The pipe's OnMessage goes to all four data controllers. Each one gets every message.
            Wire(h.Pipe.OnMessage, h.Email, nameof(EmailDataController.OnMessage));
            Wire(h.Pipe.OnMessage, connecting, nameof(ConnectingDataController.OnMessage));
            Wire(h.Pipe.OnMessage, h.Notifications, nameof(NotificationDataController.OnMessage));
            Wire(h.Pipe.OnMessage, h.Files, nameof(FilesDataController.OnPipeMessage));
            Wire(userConfig, "onResourceUpdate", h.Contexts, nameof(SignalContextManager.OnNewUserConfig));
            Wire(fileTypes, "onResourceUpdate", filesUi.MainScreen, nameof(FileMainScreen.OnSupportedFileTypesUpdate));
            Wire(h.Meetings, "onMeetingsChange", meetings.List, nameof(MeetingListController.OnMeetingDataChange));
            Wire(h.Meetings, "onMeetingsChange", meetings.Participants, nameof(MeetingParticipantsController.OnMeetingDataChange));
            Wire(h.Email, "onConfidencesUpdated", email, nameof(EmailUIController.OnConfidencesUpdated));
            Wire(h.Email, "onConfidencesUpdated", emailContext, nameof(EmailContext.OnConfidencesUpdated));
            Wire(h.Email, "onOutlookStatus", email, nameof(EmailUIController.OnOutlookStatus));
            Wire(h.Files, "onSingleFileUpdate", filesUi.List, nameof(FilesListController.UpdateSingleFile));
            Wire(h.Files, "onBulkFileUpdate", filesUi.List, nameof(FilesListController.UpdateFiles));
            // A capture state change updates both the files screen and the capture button.
            Wire(capture.OnStateChange, filesUi.Controller, nameof(FilesUIController.UpdateActiveScreen));
            Wire(capture.OnStateChange, filesUi.CaptureButton, nameof(CaptureButton.UpdateButtonState));
            Wire(h.Notifications, "onNotificationsUpdate", notificationsList.List, nameof(NotificationsListController.UpdateNotifications));
            Wire(h.Notifications, "onNotificationsUpdate", notificationsList.Bell, nameof(NotificationsIcon.UpdateState));
            Wire(h.Notifications, "onNotificationsUpdate", stripes, nameof(NotificationSignalAnimations.OnNotifications));
            Wire(h.Notifications, "onNotificationsUpdate", h.Verify, nameof(VerifyDataController.UpdateRequests));
            Wire(h.Notifications, "onNewUnreadNotifications", stripes, nameof(NotificationSignalAnimations.AnimateStripe));
            Wire(h.Notifications, "onSystemNotificationClick", h.ActivePanel, nameof(ActivePanelController.ShowMainPanel));
            // The trailing true is passed to Animate. It opens the notifications popup after
            // ShowMainPanel brings up the panel.
            Wire(h.Notifications, "onSystemNotificationClick", notificationsPopup, nameof(PopupPanel.Animate), true);
            Wire(h.Permissions, "onPermissionsChange", permissionsPanel, nameof(PermissionsPanelController.OnPermissionsChange));
            Wire(h.Permissions, "onPermissionsChange", missingAlerts, nameof(MissingPermissionAlerts.UpdateState));
            Wire(h.Permissions, "onPermissionsChange", notificationsList.Bell, nameof(NotificationsIcon.UpdateState));
            Wire(permissionsLaunch, "forceShowPermissions", h.ActivePanel, nameof(ActivePanelController.ShowMainPanel));
            Wire(permissionsLaunch, "forceShowPermissions", permissionsPopup, nameof(PopupPanel.Animate), true);
            Wire(h.Verify, "onInteractionOptionsUpdate", verify.Request, nameof(VerifyRequestUIController.UpdateInteractionOptions));
            Wire(h.Verify, "onOpenRequestsChange", verify.Root, nameof(VerifyUIController.OnOpenRequestsChange));
            // Participants and the e-mail sender raise the same verify request. Each one fills the
            // request UI and then opens its popup.
            foreach (MonoBehaviour source in new MonoBehaviour[] { meetings.Participants, email })
            {
                Wire(source, "onRequestVerify", verify.Request, nameof(VerifyRequestUIController.Setup));
                Wire(source, "onRequestVerify", requestPopup, nameof(PopupPanel.Animate), true);
            }
            Wire(h.SignalState, "onNewState", smallAnimations, nameof(SmallSignalAnimations.AnimateToState));
            // An urgent state switches the contexts to the red context.
            Wire(h.SignalState, "onUrgentState", h.Contexts, nameof(SignalContextManager.ActivateRedContext));
            Wire(h.Contexts, "onContextsChange", tabs, nameof(ContextGroup.RefreshChildObjects));
            Wire(h.Contexts, "onContextsChange", sectionsGroup, nameof(ContextGroup.RefreshChildObjects));
            Wire(meetingContext, "onChangeActiveMeeting", meetings.AutoSelect, nameof(CurrentMeetingAutoSelect.OnChangeMeeting));
            // The tray menu is rebuilt on a panel change and on a visibility-mode change, so its
            // entries follow the current state.
            Wire(h.ActivePanel, "onActivePanelChange", h.Tray, nameof(TrayManager.RebuildContextMenu));
            Wire(h.ActivePanel, "onVisibilityModeChange", hideMenu, nameof(HideMenuController.HighlightMode));
            Wire(h.ActivePanel, "onVisibilityModeChange", h.Tray, nameof(TrayManager.RebuildContextMenu));
            // Hiding the main panel closes every popup, so none is still open when the panel is
            // next shown.
            Wire(h.ActivePanel, "onMainPanelHide", popups, nameof(PopupPanelsController.HideAllPopups));
            Wire(hideMenu, "onModeSelected", h.ActivePanel, nameof(ActivePanelController.SetVisibilityMode));

            // This single activation runs Awake and OnEnable for every active object in the scene,
            // with all fields already set. Objects built inactive stay inactive.
            root.SetActive(true);
            return h;
        }

        /// <summary>The project's Sentry options asset, as the Sentry settings would name it.</summary>
        public static SentryConfig SentrySettings()
        {
            // Built in memory rather than loaded as an asset.
            var config = ScriptableObject.CreateInstance<SentryConfig>();
            FillSerialized(config);
            // The rate-limit options object is read from the config and its values are set in
            // place.
            object limits = Get(config, "rateLimitOptions");
            // Limiting begins only once an event has been seen three times.
            Set(limits, "MinimumOccurrencesForLimiting", 3);
            Set(limits, "StartPeriod", 10f);
            // If each period is PeriodFactor times the last one, starting at StartPeriod and
            // capped at MaxPeriod, the periods run 10, 20, 40, ... 2560, then stay at 3600.
            Set(limits, "MaxPeriod", 3600f);
            Set(limits, "PeriodFactor", 2f);
            return config;
        }

        // ---- Pieces ----

        private static void Backoff(object backoff)
        {
            // If each period is Factor times the last one, capped at MaxPeriod, the periods run 5,
            // 10, 20, 40, 80, 160, then stay at 300.
            Set(backoff, "MinPeriod", 5f);
            Set(backoff, "Factor", 2f);
            Set(backoff, "MaxPeriod", 300f);
        }

        private static NotificationSound Sound(string fileName)
        {
            // Only FileName is set; the sound is picked out by that name.
            var sound = ScriptableObject.CreateInstance<NotificationSound>();
            sound.FileName = fileName;
            return sound;
        }

        private static Texture2D Blank()
        {
            // A single-pixel texture standing in for an icon that has no image of its own.
            return new Texture2D(1, 1);
        }

        /// <summary>A popup of the main panel: closed until its Animate(true).</summary>
        private static PopupPanel Popup(Transform parent, string name, bool animated = true)
        {
            GameObject go = Go(name, parent);
            // Every popup is the same 400 by 860 as the main panel.
            Size(go.transform, 400, 860);
            var popup = Add<PopupPanel>(go);
            // The FreeModifier here is the popup's backgroundBlockSource.
            Set(popup, "backgroundBlockSource", Add<FreeModifier>(go));
            // Only animated popups get a background and PanelAnimations. A popup built with
            // animated false has no panelAnimations, so reading that field from it gets nothing.
            if (animated)
            {
                Img(go.transform, "Background", Panel);
                var animations = Add<PanelAnimations>(go);
                Set(animations, "targetGroup", Add<CanvasGroup>(go));
                Set(animations, "targetTransform", RT(go));
                // Popups open faster and from a larger start scale than the main panel, which uses
                // 0.25 and 0.8.
                Set(animations, "duration", 0.2f);
                Set(animations, "startScale", 0.9f);
                Set(popup, "panelAnimations", animations);
            }
            return popup;
        }

        private static GameObject Section(Transform parent, string name, SignalContext context)
        {
            // Sections start inactive; the ContextObject turns each one on when its context is
            // active.
            GameObject go = Go(name, parent, false);
            Set(Add<ContextObject>(go), "context", context);
            return go;
        }

        private static RectTransform ListRect(Transform parent, string name, MonoBehaviour list)
        {
            GameObject go = Go(name, parent);
            // One 380 by 10000 rect serves as the list's scroll rect, viewport and scroll content
            // together.
            var rect = Size(go.transform, 380, 10000);
            Set(list, "scrollRect", rect);
            Set(list, "viewport", rect);
            Set(list, "scrollContent", rect);
            Set(list, "listLayoutElement", Add<LayoutElement>(go));
            Set(list, "spacing", 4f);
            return rect;
        }

        private static ToastManager BuildToasts(Transform canvas, Transform prefabs)
        {
            var manager = Add<ToastManager>("Toasts", canvas);
            var toastPrefabs = new System.Collections.Generic.List<Toast>();
            // One prefab is made for each ToastType value, named after the value. A new enum value
            // gets its own prefab automatically.
            foreach (ToastType type in Enum.GetValues(typeof(ToastType)))
            {
                GameObject go = Go(type + "Toast", prefabs);
                // Error toasts are red, Success toasts green, and every other type uses the button
                // colour.
                Add<Image>(go).color = type == ToastType.Error ? Red : type == ToastType.Success ? Green : ButtonColor;
                var toast = Add<Toast>(go);
                toast.Type = type;
                Set(toast, "descriptionText", Txt(go.transform, "Description", ""));
                var fill = Img(go.transform, "Timer", new Color(1, 1, 1, 0.4f));
                // The timer is a Filled image, so its fill amount can show the time left on the
                // toast.
                fill.type = UnityEngine.UI.Image.Type.Filled;
                Set(toast, "timerFill", fill);
                toastPrefabs.Add(toast);
            }
            Set(manager, "toastContainer", RT(manager.gameObject));
            Set(manager, "toastPrefabs", toastPrefabs.ToArray());
            return manager;
        }

        private static TooltipManager BuildTooltips(Transform canvas, Transform prefabs)
        {
            var manager = Add<TooltipManager>("Tooltips", canvas);
            GameObject go = Go("Tooltip", prefabs);
            Img(go.transform, "Background", ButtonColor);
            var tooltip = Add<TooltipObject>(go);
            Set(tooltip, "rootTransform", RT(go));
            Set(tooltip, "tooltipText", Txt(go.transform, "Text", ""));
            // Tooltips are placed in a 420 by 900 container, the size of the canvas.
            Set(manager, "tooltipContainer", Size(manager, 420, 900));
            Set(manager, "tooltipPrefab", tooltip);
            return manager;
        }

        private static BackgroundBlock BackgroundBlockPrefab(Transform prefabs)
        {
            GameObject go = Go("BackgroundBlock", prefabs);
            // The block is half-transparent black and dims what lies behind an open popup.
            Add<Image>(go).color = new Color(0, 0, 0, 0.5f);
            Add<FreeModifier>(go);
            var block = Add<BackgroundBlock>(go);
            Set(block, "freeModifierClone", Add<FreeModifierClone>(go));
            // The drag handle lets the window be moved by dragging the dimmed background.
            Set(block, "windowDragHandle", Add<WindowDragHandle>(go));
            return block;
        }

        private static NotificationStripeAnimation StripePrefab(Transform prefabs)
        {
            GameObject go = Go("Stripe", prefabs);
            Add<Image>(go).color = Purple;
            var stripe = Add<NotificationStripeAnimation>(go);
            Set(stripe, "rectTransform", RT(go));
            Set(stripe, "canvasGroup", Add<CanvasGroup>(go));
            return stripe;
        }

        private static HideMenuController BuildHideMenu(Transform parent, GameObject signalButton, ActivePanelController activePanel, WindowDragManager dragManager, SignalVisibilityAnimations signalAnimations)
        {
            GameObject go = Go("HideMenu", parent);
            var controller = Add<HideMenuController>(go);
            var layout = Add<HideMenuLayout>(go);
            Set(layout, "signalButton", RT(signalButton));

            // The hover relay on the signal button reports whether the pointer is over it.
            var hover = Add<HoverRelay>(signalButton);
            Wire(hover.OnHover, controller, nameof(HideMenuController.SetSignalHover));

            // Reveal and Tint give each entry of the menu the same show and hover parts. Tint
            // swaps the graphic from the button colour to red when highlighted.
            HideMenuReveal Reveal(GameObject g)
            {
                var reveal = Add<HideMenuReveal>(g);
                Set(reveal, "target", RT(g));
                Set(reveal, "group", Add<CanvasGroup>(g));
                return reveal;
            }
            HideMenuTint Tint(GameObject g, Graphic graphic)
            {
                var tint = Add<HideMenuTint>(g);
                Set(tint, "entries", new[] { new HideMenuTint.Entry { graphic = graphic, normal = ButtonColor, highlighted = Red } });
                return tint;
            }

            GameObject x = Go("Hide", go.transform);
            var xImage = Add<Image>(x);
            xImage.color = ButtonColor;
            Txt(x.transform, "Label", "X");
            Set(controller, "xReveal", Reveal(x));
            Set(controller, "xTint", Tint(x, xImage));
            Wire(Add<HoverRelay>(x).OnHover, controller, nameof(HideMenuController.SetHideHover));

            var modes = new System.Collections.Generic.List<HideMenuModeButton>();
            (VisibilityMode, string)[] labels = { (VisibilityMode.AlwaysShow, "Always show"), (VisibilityMode.DuringActivity, "Show during activity"), (VisibilityMode.AlwaysHide, "Always hide") };
            foreach (var (mode, label) in labels)
            {
                // Every mode button calls the same SelectHighlightedMode. The HideMenuModeButton
                // tells the controller which mode is under the pointer.
                Button b = Btn(go.transform, mode.ToString(), label, controller, nameof(HideMenuController.SelectHighlightedMode));
                var modeButton = Add<HideMenuModeButton>(b.gameObject);
                Set(modeButton, "visibilityMode", mode);
                Set(modeButton, "controller", controller);
                Set(modeButton, "reveal", Reveal(b.gameObject));
                Set(modeButton, "tint", Tint(b.gameObject, b.targetGraphic));
                Set(modeButton, "visual", RT(b.gameObject));
                // Takes the first child that Btn created on the button; GetChild(0) throws if Btn
                // added no child.
                Set(modeButton, "toFlip", new[] { RT(b.transform.GetChild(0).gameObject) });
                modes.Add(modeButton);
            }
            Set(controller, "modes", modes.ToArray());
            Set(layout, "modes", modes.ToArray());
            Set(controller, "dragManager", dragManager);
            Set(controller, "signalAnimations", signalAnimations);
            Set(controller, "activePanelController", activePanel);
            // The first entry, AlwaysShow, is the default highlight.
            Set(controller, "defaultHighlight", modes[0]);
            return controller;
        }

        private static ContextGroup BuildTabs(Transform header, CurrentMeetingContext meeting, EmailContext email, FilesContext files)
        {
            GameObject go = Go("Tabs", header);
            var group = Add<ContextGroup>(go);
            Set(group, "deactivateObject", go);
            // The tab bar needs at least two accessible contexts. With fewer it deactivates itself
            // through deactivateObject.
            Set(group, "minimumAccessibleForActivation", 2);
            foreach (var (context, label) in new (SignalContext, string)[] { (meeting, "Meetings"), (email, "E-mail"), (files, "Files") })
            {
                // The label is null here because the tab's Label text is added separately just
                // below.
                Button b = Btn(go.transform, label + "Tab", null);
                var tab = Add<TabObject>(b.gameObject);
                Wire(b.onClick, tab, nameof(TabObject.ActivateThisTab));
                var text = Txt(b.transform, "Label", label);
                Set(tab, "context", context);
                Set(tab, "button", b);
                Set(tab, "modifier", Add<OnlyOneEdgeModifier>(b.gameObject));
                Set(tab, "label", text);
                // The button's target graphic is cast to Image, so the cast throws if Btn gives a
                // graphic of another kind.
                Set(tab, "icon", (Image)b.targetGraphic);
                // Status icons are listed as green, amber, red, then loading, and all four start
                // hidden.
                Set(tab, "statusIcons", new[]
                {
                    Img(b.transform, "Green", Green, false).gameObject,
                    Img(b.transform, "Amber", Amber, false).gameObject,
                    Img(b.transform, "Red", Red, false).gameObject,
                    Txt(b.transform, "Loading", "...").gameObject,
                });
                Set(tab, "colorChangeElements", new Graphic[] { b.targetGraphic, text });
                Set(tab, "activeColor", new Color(0.6f, 0.8f, 1f));
                Set(tab, "labelActiveColor", White);
            }
            return group;
        }

        private static void BuildHeaderButtons(Transform header, SceneHandles h, PopupPanel notificationsPopup)
        {
            Btn(header, "Close", "Close", h.ActivePanel, nameof(ActivePanelController.CloseMainPanel));

            Button bell = Btn(header, "Notifications", null, notificationsPopup, nameof(PopupPanel.Animate), true);
            var bellIcon = Img(bell.transform, "Bell", White);
            var icon = Add<NotificationsIcon>(bell.gameObject);
            Set(icon, "dataController", h.Notifications);
            Set(icon, "permissionsDataController", h.Permissions);
            // The animations are read from the notifications popup. This works because the popup
            // was built animated.
            Set(icon, "notificationPanelAnimations", Get(notificationsPopup, "panelAnimations"));
            Set(icon, "newNotificationsMarker", Img(bell.transform, "NewMarker", Red, false).gameObject);
            Set(icon, "missingPermissionsMarker", Img(bell.transform, "MissingPermissionMarker", Amber, false).gameObject);
            Set(icon, "bellIcon", RT(bellIcon.gameObject));
            Set(icon, "tooltip", Add<Tooltip>(bell.gameObject));
            // Shake tuning values for the bell, used only by NotificationsIcon.
            Set(icon, "shakePeriod", 5f);
            Set(icon, "shakeImpulse", 300f);
            Set(icon, "shakeDamping", 4f);
            Set(icon, "shakeGravity", 2000f);
            Set(icon, "shakeLerp", 20f);

            Button logs = Btn(header, "SendLogs", "Send logs");
            var logsHandler = Add<LogsButtonHandler>(logs.gameObject);
            Set(logsHandler, "button", logs);
            Set(logsHandler, "successToast", ToastOf("Logs sent. Thank you.", ToastType.Success));
            Set(logsHandler, "failToast", ToastOf("The logs couldn't be sent."));

            Button admin = Btn(header, "AdminPanel", null);
            var launcher = Add<AdminPanelLauncher>(admin.gameObject);
            // The text objects are passed as the settings and loading icons, and the launcher
            // switches between them.
            Set(launcher, "settingsIconImage", Txt(admin.transform, "Label", "Admin page").gameObject);
            Set(launcher, "loadingIconImage", Txt(admin.transform, "Loading", "Opening...").gameObject);
            Set(launcher, "unreachableToast", ToastOf("The admin page can't be reached right now."));
        }

        private static VersionInfoController BuildVersionInfo(Transform parent)
        {
            GameObject go = Go("Version", parent);
            var version = Add<VersionInfoController>(go);
            Set(version, "primaryProduct", "Sensor");
            // "*" is the one entry in the tooltip's product list.
            Set(version, "tooltipIncludedProducts", new[] { "*" });
            Set(version, "overrideCompanionProduct", "Elrelio Client");
            // The format has two slots, {0} and {1}.
            Set(version, "versionFormatString", "{0}: {1}");
            Set(version, "versionText", Txt(go.transform, "Text", ""));
            Set(version, "tooltip", Add<Tooltip>(go));
            return version;
        }

        private static GameObject BuildConnecting(Transform parent, ConnectingDataController connecting)
        {
            // The overlay and both panels start inactive. The ConnectingUIController picks the
            // panel and the provider link shows the overlay.
            GameObject overlay = Go("Connecting", parent, false);
            Img(overlay.transform, "Background", Panel);
            var ui = Add<ConnectingUIController>(overlay);
            GameObject generic = Go("ConnectingPanel", overlay.transform, false);
            Txt(generic.transform, "Title", "Connecting to the Sensor...");
            GameObject spinner = Go("Spinner", generic.transform);
            Size(Add<RawImage>(spinner), 48, 48);
            var lottie = Add<LottieImage>(spinner);
            // Read from the executable's directory while the scene is built. A missing file throws
            // before the root is activated.
            Set(lottie, "defaultLottieAsset", new TextAsset(System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "connecting.lottie.json"))));
            lottie.PlayOnAwake = true;
            lottie.Loop = true;
            var slow = Add<SensorLoadingText>(generic);
            // Help text for a sensor that is slow to answer, shown by SensorLoadingText after 60
            // seconds.
            Set(slow, "timeoutSeconds", 60f);
            Set(slow, "text", Txt(generic.transform, "Help", "The Sensor isn't answering. Check that it is installed and running."));
            GameObject unregistered = Go("UnregisteredDevicePanel", overlay.transform, false);
            Txt(unregistered.transform, "Title", "This device isn't registered");
            var register = Txt(unregistered.transform, "Help", "Ask your administrator to register this device, then try again. <link=\"open\">How to register a device</link>");
            // The text has to receive pointer events so the link inside it can be clicked.
            register.raycastTarget = true;
            Set(Add<TextOpenLink>(register.gameObject), "url", "https://help.elrelio.local/register-device");
            Set(ui, "dataController", connecting);
            Set(ui, "connectingPanel", generic);
            Set(ui, "unverifiedDevicePanel", unregistered);
            return overlay;
        }

        // ---- Meetings ----

        private sealed class MeetingsParts
        {
            public MeetingListController List;
            public MeetingParticipantsController Participants;
            public CurrentMeetingAutoSelect AutoSelect;
        }

        private static MeetingButtonObject MeetingRow(Transform parent, string name, bool active = true)
        {
            // The same row builder makes the list prefab and the selected-meeting row.
            GameObject go = Go(name, parent, active);
            Add<Image>(go).color = ButtonColor;
            var button = Add<Button>(go);
            var row = Add<MeetingButtonObject>(go);
            Wire(button.onClick, row, nameof(MeetingButtonObject.OnClick));
            Set(row, "meetingNameText", Txt(go.transform, "Title", ""));
            Set(row, "meetingEmailText", Txt(go.transform, "ViewingAs", ""));
            Set(row, "meetingTimeText", Txt(go.transform, "Time", ""));
            // Offsets used when the title and e-mail lines move between states.
            Set(row, "meetingNameOffsetTransition", new Vector2(0, 8));
            Set(row, "meetingEmailOffsetTransition", new Vector2(-8, 0));
            Button join = Btn(go.transform, "Join", null, row, nameof(MeetingButtonObject.OnJoinButton));
            Set(row, "joinButton", join);
            Set(row, "joinButtonText", Txt(join.transform, "Label", ""));
            Set(row, "joinButtonLoading", Txt(join.transform, "Loading", "...").gameObject);
            Set(row, "tagPast", Txt(go.transform, "Past", "Ended").gameObject);
            Set(row, "tagPresent", Txt(go.transform, "Present", "Now").gameObject);
            Set(row, "tagFuture", Txt(go.transform, "Future", "Upcoming").gameObject);
            return row;
        }

        private static MeetingsParts BuildMeetings(Transform section, Transform prefabs, MeetingDataController data, CurrentMeetingContext context)
        {
            var parts = new MeetingsParts();
            var ui = Add<MeetingUIController>("Meetings", section);

            // The list of today's meetings.
            GameObject listView = Go("MeetingList", ui.transform);
            var dateText = Txt(listView.transform, "Date", "");
            var date = Add<DateDisplay>(dateText.gameObject);
            Set(date, "dateText", dateText);
            Set(date, "dataController", data);
            Button refresh = Btn(listView.transform, "Refresh", null, data, nameof(MeetingDataController.StartManualRefresh));
            var refreshButton = Add<RefreshButton>(refresh.gameObject);
            Set(refreshButton, "refreshStateSource", data);
            Set(refreshButton, "rootContainer", refresh.gameObject);
            Set(refreshButton, "button", refresh);
            Set(refreshButton, "tooltip", Add<Tooltip>(refresh.gameObject));
            Set(refreshButton, "refreshIcon", Txt(refresh.transform, "Label", "Refresh").gameObject);
            Set(refreshButton, "loadingIcon", Txt(refresh.transform, "Loading", "Refreshing...").gameObject);
            Set(refreshButton, "activeTooltip", "Refresh the meetings");
            Set(refreshButton, "refreshingTooltip", "Refreshing...");
            Set(refreshButton, "cooldownSuccessTooltip", "Meetings are up to date");
            Set(refreshButton, "cooldownFailTooltip", "The refresh failed. Try again in a moment.");

            parts.List = Add<MeetingListController>(listView);
            GameObject rows = Go("Rows", listView.transform);
            Set(parts.List, "dataController", data);
            Set(parts.List, "uiController", ui);
            Set(parts.List, "meetingButtonPrefab", MeetingRow(prefabs, "Meeting"));
            Set(parts.List, "contentContainer", rows.transform);
            // Both dividers start hidden.
            Set(parts.List, "dividers", new[] { Img(rows.transform, "Divider1", Grey, false).gameObject, Img(rows.transform, "Divider2", Grey, false).gameObject });
            Set(parts.List, "loadingObject", Txt(listView.transform, "Loading", "Loading meetings...").gameObject);
            Set(parts.List, "noMeetingsObject", Txt(listView.transform, "NoMeetings", "No meetings today.", false).gameObject);
            Wire(parts.List, "onTransitionToNoMeetings", ui, nameof(MeetingUIController.BackToList));

            // The selected meeting and its participants (inactive until a meeting is selected).
            GameObject view = Go("Participants", ui.transform, false);
            parts.Participants = Add<MeetingParticipantsController>(view);
            Btn(view.transform, "Back", "Back", ui, nameof(MeetingUIController.BackToList));
            var p = parts.Participants;
            Set(p, "dataController", data);
            Set(p, "uiController", ui);
            Set(p, "selectedMeetingObject", MeetingRow(view.transform, "SelectedMeeting"));
            Set(p, "noMeetingObject", Txt(view.transform, "NoMeetingLink", "This meeting has no online meeting link.", false).gameObject);
            GameObject locationGo = Go("Location", view.transform, false);
            Set(p, "locationContainer", locationGo);
            Set(p, "locationText", Txt(locationGo.transform, "Text", ""));
            Set(p, "loadingObject", Txt(view.transform, "Loading", "Evaluating participants...", false).gameObject);
            Set(p, "noParticipantsObject", Txt(view.transform, "NoParticipants", "No participants have joined yet.", false).gameObject);
            // The search bar is shown only when there are at least two participants.
            Set(p, "minParticipantsForSearchBar", 2);
            GameObject searchContainer = Go("Search", view.transform, false);
            Set(p, "searchBarContainer", searchContainer);
            Set(p, "searchBar", BuildSearchBar(searchContainer.transform));
            // The {0} slot is filled with the search text.
            var noResults = Txt(view.transform, "NoSearchResults", "No participants match \"{0}\".", false);
            Set(p, "noSearchResultsObject", noResults.gameObject);
            Set(p, "noSearchResultsText", noResults);
            Set(p, "interactionType", "Video call");

            // One participant prefab is shared by the evaluated and not-evaluated lists.
            ParticipantObjectHandler participantPrefab = ParticipantPrefab(prefabs);
            var main = Add<CollapsibleParticipantsList>("Evaluated", view.transform);
            Set(main, "participantsController", p);
            Set(main, "participantPrefab", participantPrefab);
            Set(main, "contentContainer", ListRect(main.transform, "List", main));
            Set(p, "mainParticipants", main);

            var notEvaluated = Add<ParticipantsNotEvaluatedList>("NotEvaluated", view.transform);
            Button toggle = Btn(notEvaluated.transform, "NotEvaluatedHeader", null, notEvaluated, nameof(ParticipantsNotEvaluatedList.AnimateToggle));
            Set(notEvaluated, "notEvaluatedDivider", RT(toggle.gameObject));
            Set(notEvaluated, "notEvaluatedText", Txt(toggle.transform, "Label", "Not evaluated ({0})"));
            Set(notEvaluated, "chevron", RT(Txt(toggle.transform, "Chevron", ">").gameObject));
            Set(notEvaluated, "participantsController", p);
            Set(notEvaluated, "participantPrefab", participantPrefab);
            RectTransform notEvaluatedList = ListRect(notEvaluated.transform, "List", notEvaluated);
            Set(notEvaluated, "contentContainer", notEvaluatedList);
            var scroll = Add<SmoothScrollRect>(view);
            // The scroll rect's content and viewport are the same not-evaluated list rect.
            scroll.content = notEvaluatedList;
            scroll.viewport = notEvaluatedList;
            Set(notEvaluated, "smoothScrollRect", scroll);
            Set(notEvaluated, "scrollTo", RT(toggle.gameObject));
            Set(notEvaluated, "animationCurve", Linear());
            Set(notEvaluated, "animationDuration", 0.2f);
            Set(p, "notEvaluatedParticipants", notEvaluated);

            Set(ui, "activeWhenNoMeeting", listView);
            Set(ui, "activeInMeeting", view);
            Wire(ui, "onSelectMeeting", context, nameof(CurrentMeetingContext.SelectMeeting));
            Wire(ui, "onMeetingUpdate", p, nameof(MeetingParticipantsController.SelectMeeting));

            parts.AutoSelect = Add<CurrentMeetingAutoSelect>(ui.gameObject);
            Set(parts.AutoSelect, "currentMeetingTracker", context);
            Set(parts.AutoSelect, "meetingUIController", ui);
            return parts;
        }

        private static SearchBar BuildSearchBar(Transform parent)
        {
            GameObject go = Go("SearchBar", parent);
            var bar = Add<SearchBar>(go);
            Add<Image>(go).color = ButtonColor;
            var input = Add<TMP_InputField>(go);
            // The {0} slot in the placeholder is filled with a participant count.
            var placeholder = Txt(go.transform, "Placeholder", "Search {0} participants");
            input.textComponent = Txt(go.transform, "Text", "");
            Wire(input.onValueChanged, bar, nameof(Elrelio.Client.UI.Components.SearchBar.OnTextChanged));
            Button clear = Btn(go.transform, "Clear", "Clear", bar, nameof(Elrelio.Client.UI.Components.SearchBar.Clear));
            Set(bar, "inputField", input);
            Set(bar, "clearButton", clear.gameObject);
            Set(bar, "placeholderText", placeholder);
            return bar;
        }

        /// <summary>The row of a participant or an e-mail sender, with its expandable details.</summary>
        private static ParticipantObjectHandler ParticipantPrefab(Transform prefabs)
        {
            GameObject go = Go("Participant", prefabs);
            var (confidence, collapsed, expanded) = ConfidenceRow(go);
            var row = Add<ParticipantObjectHandler>(go);
            // The row keeps its ConfidenceObjectHandler in a field so it can drive the shared
            // confidence display.
            Set(row, "ConfidenceObjectHandler", confidence);
            GameObject locationGo = Go("Location", collapsed, false);
            Set(row, "locationObject", locationGo);
            Set(row, "locationText", Txt(locationGo.transform, "Text", ""));

            GameObject report = Go("Report", expanded);
            Set(row, "reportContainer", report);
            // Each report button remembers the signal state it reports, its label, and the text it
            // shows once the report is done.
            ReportButton Report(string name, SignalState state, string text, string done)
            {
                Button b = Btn(report.transform, name, null);
                var rb = Add<ReportButton>(b.gameObject);
                Wire(b.onClick, rb, nameof(ReportButton.OnClick));
                Set(rb, "button", b);
                Set(rb, "text", Txt(b.transform, "Label", text));
                Set(rb, "reportText", text);
                Set(rb, "reportedText", done);
                Set(rb, "affectedSignalState", state);
                return rb;
            }
            Set(row, "greenButton", Report("Confirm", SignalState.Green, "Mark as trusted", "Marked as trusted"));
            Set(row, "redButton", Report("ReportRisk", SignalState.Red, "Report as suspicious", "Reported as suspicious"));
            Set(row, "viewConnectionsButton", Btn(expanded, "ViewConnections", "View connections"));
            Set(row, "verifyObject", Btn(expanded, "RequestVerification", "Request verification", row, nameof(ParticipantObjectHandler.OpenRequestVerify)).gameObject);
            return row;
        }

        /// <summary>A ConfidenceObjectHandler row: name, e-mail, status, findings, avatar, safety icon.</summary>
        private static (ConfidenceObjectHandler, Transform, Transform) ConfidenceRow(GameObject go)
        {
            var panel = Add<Image>(go);
            var confidence = Add<ConfidenceObjectHandler>(go);
            var collapse = Add<CollapseElement>(go);
            Transform collapsed = Go("Summary", go.transform).transform;
            // Details start inactive, so a row first shows only its summary until expanded.
            Transform expanded = Go("Details", go.transform, false).transform;
            // The casts need Go to make objects with a RectTransform; with a plain Transform they
            // throw.
            Set(collapse, "collapsedContent", (RectTransform)collapsed);
            Set(collapse, "expandedContent", (RectTransform)expanded);
            Set(confidence, "CollapseElement", collapse);
            Set(confidence, "panelImage", panel);
            Set(confidence, "borderImage", Img(go.transform, "Border", Grey));
            Set(confidence, "separationBarImage", Img(collapsed, "Bar", Grey));
            Set(confidence, "AvatarImage", NewUriImage(collapsed, "Avatar"));
            Set(confidence, "primaryText", Txt(collapsed, "Name", ""));
            Set(confidence, "secondaryText", Txt(collapsed, "Detail", ""));
            Set(confidence, "signalStatusText", Txt(collapsed, "Status", ""));
            Set(confidence, "SafetyIcon", NewUriImage(collapsed, "SafetyIcon"));
            Set(confidence, "findingsText", Txt(expanded, "Findings", ""));
            return (confidence, collapsed, expanded);
        }

        private static UriImage NewUriImage(Transform parent, string name)
        {
            GameObject go = Go(name, parent);
            Add<Image>(go);
            var image = Add<UriImage>(go);
            // The UriImage's options are read and changed in place to limit concurrent requests.
            Set(Get(image, "options"), "LimitMaxConcurrentRequests", true);
            return image;
        }

        // ---- E-mail ----

        private static EmailUIController BuildEmail(Transform section, Transform prefabs, EmailDataController data)
        {
            var email = Add<EmailUIController>("Email", section);
            Txt(email.transform, "Title", "Sender of the selected e-mail");
            Set(email, "dataController", data);
            // Each call builds its own prefab object. The e-mail list and the meeting lists do not
            // share one.
            Set(email, "participantPrefab", ParticipantPrefab(prefabs));
            Set(email, "participantsContainer", ListRect(email.transform, "List", email));
            Set(email, "noEmailObject", Txt(email.transform, "NoEmail", "Select an e-mail in Outlook to check its sender.", false).gameObject);
            Set(email, "noPipeObject", Txt(email.transform, "NoConnection", "Can't reach Outlook right now.", false).gameObject);
            Set(email, "loadingObject", Txt(email.transform, "Loading", "Checking the sender...", false).gameObject);
            GameObject error = Go("OutlookError", email.transform, false);
            Txt(error.transform, "Message", "The Outlook add-in reported a problem. Restart Outlook if checks stop.");
            Btn(error.transform, "Dismiss", "Dismiss", email, nameof(EmailUIController.DismissOutlookError));
            Set(email, "outlookErrorObject", error);
            Set(email, "interactionType", "E-mail");
            return email;
        }

        // ---- Files ----

        private sealed class FilesParts
        {
            public FilesUIController Controller;
            public FileMainScreen MainScreen;
            public FilesListController List;
            public CaptureButton CaptureButton;
        }

        private static FilesParts BuildFiles(Transform section, Transform prefabs, SceneHandles h, FilesContext context, CaptureService capture)
        {
            var parts = new FilesParts();
            GameObject go = Go("Files", section);
            parts.Controller = Add<FilesUIController>(go);
            Set(parts.Controller, "DataController", h.Files);
            Set(parts.Controller, "FilesContext", context);
            var open = Set(Add<FileOpenController>(go), "dataController", h.Files);

            // Screens, the main one last (it always accepts).
            GameObject notice = Go("CaptureNoticeScreen", go.transform, false);
            // All four screens start inactive; FilesUIController picks which one to show.
            var noticeScreen = Add<FileNoticeScreen>(notice);
            Txt(notice.transform, "Message", "Select a window or an area of the screen to capture. The capture is uploaded for evaluation.");
            Btn(notice.transform, "Continue", "Continue", noticeScreen, nameof(FileNoticeScreen.OnAcceptNotice));
            Btn(notice.transform, "Cancel", "Cancel", parts.Controller, nameof(FilesUIController.BackToMainScreen));

            GameObject capturing = Go("CaptureScreen", go.transform, false);
            var captureScreen = Add<FileCaptureScreen>(capturing);
            Txt(capturing.transform, "Message", "Capturing the screen...");
            Btn(capturing.transform, "Cancel", "Cancel", parts.Controller, nameof(FilesUIController.BackToMainScreen));

            GameObject permission = Go("CapturePermissionScreen", go.transform, false);
            var permissionScreen = Add<FilePermissionsScreen>(permission);
            Txt(permission.transform, "Message", "NIK needs the Screen Recording permission. Allow it in System Settings, then retry.");
            Btn(permission.transform, "Retry", "Retry", permissionScreen, nameof(FilePermissionsScreen.OnRetryButton));
            Btn(permission.transform, "Back", "Back", parts.Controller, nameof(FilesUIController.BackToMainScreen));

            GameObject mainGo = Go("FilesMainScreen", go.transform, false);
            parts.MainScreen = Add<FileMainScreen>(mainGo);
            Txt(mainGo.transform, "Title", "Evaluate a file: drop it here, open it, paste it or capture the screen.");
            Button openButton = Btn(mainGo.transform, "OpenFile", "Open file", open, nameof(FileOpenController.OpenFileDialog));
            // CaptureButton's button field expects the VerticalIconButton that IconButton put on
            // the same object.
            parts.CaptureButton = Set(Add<CaptureButton>(IconButton(mainGo.transform, "CaptureScreen", "Capture screen", out Button captureButton).gameObject), "button", captureButton.GetComponent<VerticalIconButton>());
            // Clicking capture forces the capture screen active.
            Wire(captureButton.onClick, captureScreen, nameof(FileScreenController.ForceActivate));
            Set(parts.CaptureButton, "evaluatingText", "Checking whether screen capture works here...");
            Set(parts.CaptureButton, "incompatibleOSText", "Screen capture needs a newer macOS.");
            Set(parts.CaptureButton, "incompatibleAppText", "Screen capture doesn't work with the default screenshot app.");
            Set(parts.CaptureButton, "incompatibleAppVersionText", "Update the screenshot app to use screen capture.");
            Set(parts.CaptureButton, "defaultAppUnspecifiedText", "No default screenshot app is set.");
            Set(parts.CaptureButton, "appNotInstalledText", "The screenshot app isn't installed.");
            Set(parts.CaptureButton, "compatibilityErrorText", "Screen capture isn't available.");
            Set(parts.CaptureButton, "clickForDetailsText", "Click for details.");
            var clipboard = Add<ClipboardButton>(IconButton(mainGo.transform, "Paste", "Paste", out Button pasteButton).gameObject);
            Wire(pasteButton.onClick, clipboard, nameof(ClipboardButton.PasteClipboard));
            Set(clipboard, "dataController", h.Files);
            Set(clipboard, "iconButton", clipboard.GetComponent<VerticalIconButton>());
            Set(clipboard, "emptyClipboardTooltip", "Copy a file or an image to paste it here.");
            Set(clipboard, "fileClipboardTooltip", "Paste {0}");
            Set(clipboard, "singleFileTooltip", "Paste the copied file");
            Set(clipboard, "multipleFilesTooltip", "Paste the copied files");
            Set(clipboard, "imageClipboardTooltip", "Paste the copied image");
            Set(clipboard, "clipboardFailedToast", ToastOf("Couldn't read the clipboard."));
            Set(clipboard, "clipboardFailedFromPermissionsToast", ToastOf("NIK isn't allowed to read the clipboard."));
            Set(parts.MainScreen, "fileButton", openButton.gameObject);
            Set(parts.MainScreen, "captureButton", parts.CaptureButton);
            Set(parts.MainScreen, "clipboardButton", clipboard.gameObject);
            Set(parts.MainScreen, "loadingObject", Txt(mainGo.transform, "Loading", "Loading the supported file types...", false).gameObject);
            Set(parts.MainScreen, "failTypesObject", Txt(mainGo.transform, "FailTypes", "Couldn't load the supported file types.", false).gameObject);
            Set(parts.MainScreen, "noTypesObject", Txt(mainGo.transform, "NoTypes", "No file types can be evaluated.", false).gameObject);
            // The same four screens as above, in the same order.
            Set(parts.Controller, "screens", new FileScreenController[] { noticeScreen, captureScreen, permissionScreen, parts.MainScreen });

            parts.List = Add<FilesListController>("FileList", go.transform);
            Set(parts.List, "uiController", parts.Controller);
            RectTransform list = ListRect(parts.List.transform, "List", parts.List);
            Set(parts.List, "filesContainer", list);
            Set(parts.List, "fileConfidencePrefab", FilePrefab(prefabs));
            // The "Earlier" divider starts hidden inside the file list.
            Set(parts.List, "contentDivider", RT(Txt(list, "Earlier", "Earlier", false).gameObject));
            return parts;
        }

        private static VerticalIconButton IconButton(Transform parent, string name, string label, out Button button)
        {
            button = Btn(parent, name, label);
            var icon = Add<VerticalIconButton>(button.gameObject);
            Set(icon, "button", button);
            Set(icon, "warningIcon", Txt(button.transform, "Warning", "!", false).gameObject);
            Set(icon, "tooltip", Add<Tooltip>(button.gameObject));
            return icon;
        }

        private static FileConfidenceObjectHandler FilePrefab(Transform prefabs)
        {
            GameObject go = Go("File", prefabs);
            var (confidence, collapsed, expanded) = ConfidenceRow(go);
            var row = Add<FileConfidenceObjectHandler>(go);
            Set(row, "ConfidenceObjectHandler", confidence);
            Set(row, "fileIconImage", Img(collapsed, "FileIcon", White));
            // The progress bar starts hidden.
            GameObject progressGo = Go("Progress", collapsed, false);
            var progress = Add<SmoothProgressBar>(progressGo);
            var fill = Img(progressGo.transform, "Fill", Amber);
            // A Filled image, so the progress value can set how much of it is filled.
            fill.type = UnityEngine.UI.Image.Type.Filled;
            Set(progress, "fillImage", fill);
            Set(progress, "shimmer", RT(Img(progressGo.transform, "Shimmer", White, false).gameObject));
            Set(row, "progressBar", progress);
            Set(row, "detailsPreview", NewUriImage(expanded, "Preview"));
            Set(row, "audioObject", Txt(expanded, "Audio", "Audio file", false).gameObject);
            Set(row, "noPreviewObject", Txt(expanded, "NoPreview", "No preview", false).gameObject);
            Set(row, "playableMediaIcons", new[] { Txt(expanded, "Play", "Play", false).gameObject });
            Button openGo = Btn(expanded, "OpenFile", "Open file");
            Set(row, "openFileButton", Add<OpenUrlButton>(openGo.gameObject));
            Set(row, "uploadingStatus", "Uploading");
            Set(row, "uploadingFindings", "The file is being uploaded.");
            Set(row, "analyzingStatus", "Analyzing");
            Set(row, "analyzingFindings", "The file is being analyzed. This can take a minute.");
            Set(row, "errorSecondary", "Not evaluated");
            Set(row, "errorStatus", "Error");
            Set(row, "loadingColor", Grey);
            Set(row, "errorColor", Red);
            return row;
        }

        // ---- Notifications ----

        private sealed class NotificationParts
        {
            public NotificationsListController List;
            public NotificationsIcon Bell;
        }

        private static NotificationParts BuildNotifications(PopupPanel popup, Transform prefabs, NotificationDataController data)
        {
            var parts = new NotificationParts();
            Transform t = popup.transform;
            parts.List = Add<NotificationsListController>("Notifications", t);
            var list = parts.List;
            // The false passed to Animate closes the notifications popup.
            Btn(list.transform, "CloseNotifications", "Close", popup, nameof(PopupPanel.Animate), false);
            Set(list, "unreadText", Txt(list.transform, "Unread", "{0} unread"));
            Button dismiss = Btn(list.transform, "MarkAllRead", "Mark all as read", list, nameof(NotificationsListController.MarkAllViewed));
            Set(list, "dismissButton", dismiss);
            Set(list, "dismissImage", (Image)dismiss.targetGraphic);
            Set(list, "dataController", data);
            RectTransform container = ListRect(list.transform, "List", list);
            Set(list, "notificationContainer", container);
            Set(list, "contentDivider", RT(Txt(container, "Read", "Read", false).gameObject));
            Set(list, "notificationsLoadingObject", Txt(list.transform, "Loading", "Loading notifications...", false).gameObject);
            Set(list, "noNotificationsObject", Txt(list.transform, "NoNotifications", "No notifications.", false).gameObject);
            // Each notification row is given a height of 60.
            Set(list, "notificationHeight", 60f);
            Set(list, "notificationPrefab", NotificationPrefab(prefabs));
            // Finds the bell built by BuildHeaderButtons under the main panel, including inactive
            // objects. Indexing [0] throws if the header buttons have not been built yet.
            parts.Bell = popup.transform.parent.GetComponentsInChildren<NotificationsIcon>(true)[0];
            return parts;
        }

        private static NotificationDisplay NotificationPrefab(Transform prefabs)
        {
            GameObject go = Go("Notification", prefabs);
            Add<Image>(go).color = ButtonColor;
            var display = Add<NotificationDisplay>(go);
            var collapse = Add<CollapseElement>(go);
            Transform collapsed = Go("Summary", go.transform).transform;
            Transform expanded = Go("Details", go.transform, false).transform;
            Set(collapse, "collapsedContent", (RectTransform)collapsed);
            Set(collapse, "expandedContent", (RectTransform)expanded);
            // Expanding a notification marks it as read.
            Wire(collapse, "onExpand", display, nameof(NotificationDisplay.MarkAsRead));
            Set(display, "CollapseElement", collapse);
            Set(display, "unreadObject", Img(collapsed, "Unread", Red).gameObject);
            Set(display, "titleText", Txt(collapsed, "Title", ""));
            Set(display, "messageText", Txt(collapsed, "Message", ""));
            Set(display, "messageExpandedText", Txt(expanded, "FullMessage", ""));
            var time = Txt(collapsed, "Time", "");
            Add<Tooltip>(time.gameObject);
            Set(display, "timeText", Add<RelativeTimeText>(time.gameObject));
            GameObject tagGo = Go("Tag", collapsed);
            var tag = Add<NotificationTag>(tagGo);
            Set(tag, "backgroundGraphic", Add<Image>(tagGo));
            Set(tag, "tagIcon", Img(tagGo.transform, "Icon", White));
            Set(tag, "tagLabel", Txt(tagGo.transform, "Label", ""));
            // Each coloured category gets its own background colour and white text.
            void Category(string field, Color background)
            {
                Set(Get(tag, field), "Background", background);
                Set(Get(tag, field), "Foreground", White);
            }
            Category("red", Red);
            Category("amber", Amber);
            Category("success", Green);
            Category("info", ButtonColor);
            // Each kind gets a label shown on the tag.
            foreach (var (field, label) in new[] { ("meeting", "Meeting"), ("email", "E-mail"), ("device", "Device"), ("account", "Account"), ("verification", "Verification"), ("system", "System") })
            {
                Set(Get(tag, field), "Label", label);
            }
            Set(display, "notificationTag", tag);
            var verify = Add<VerifyNotificationDisplay>(Txt(collapsed, "VerificationStatus", "").gameObject);
            // The status text is the TMP_Text that Txt created on this same object.
            Set(verify, "statusText", verify.GetComponent<TMP_Text>());
            Set(verify, "verifiedColor", Green);
            Set(verify, "deniedColor", Red);
            Set(verify, "expiredColor", Grey);
            Set(display, "verifyDisplay", verify);
            return display;
        }

        // ---- Permissions ----

        private static (PermissionsPanelController, PermissionsPanelLaunch, MissingPermissionAlerts) BuildPermissions(PopupPanel popup, Transform content, PermissionsDataController data)
        {
            var panel = Add<PermissionsPanelController>("Permissions", popup.transform);
            Txt(panel.transform, "Title", "Permissions");
            Txt(panel.transform, "Message", "NIK needs these permissions to alert you and to check where you sign in from.");
            PermissionHandler Handler(string name, string label, string request)
            {
                GameObject go = Go(name, panel.transform);
                Txt(go.transform, "Label", label);
                var handler = Add<PermissionHandler>(go);
                // The Enable button calls the named request method on the data controller.
                Button enable = Btn(go.transform, "Enable", "Enable", data, request);
                Set(handler, "enableButton", Add<LoadingButton>(enable.gameObject));
                Set(handler, "enabledButton", Txt(go.transform, "Enabled", "Enabled", false).gameObject);
                Set(handler, "deniedButton", Txt(go.transform, "Denied", "Denied", false).gameObject);
                Set(handler, "errorButton", Txt(go.transform, "Error", "Unavailable", false).gameObject);
                Set(handler, "requestHelp", Txt(go.transform, "RequestHelp", "Answer the system's prompt.", false).gameObject);
                Set(handler, "deniedHelp", Txt(go.transform, "DeniedHelp", "Allow NIK in System Settings > Privacy & Security.", false).gameObject);
                Set(handler, "deniedGloballyHelp", Txt(go.transform, "DeniedGloballyHelp", "Turn this service on in System Settings > Privacy & Security.", false).gameObject);
                return handler;
            }
            Set(panel, "dataController", data);
            Set(panel, "notificationHandler", Handler("NotificationsPermission", "Notifications", nameof(PermissionsDataController.RequestNotificationPermission)));
            Set(panel, "locationHandler", Handler("LocationPermission", "Location", nameof(PermissionsDataController.RequestLocationPermission)));

            // The launch component hangs under the permissions data controller's object, not under
            // the popup.
            var launch = Add<PermissionsPanelLaunch>("PermissionsLaunch", data.transform);
            Set(launch, "playerPrefsKey", "PermissionsViewed");
            Set(launch, "version", "1");
            Set(launch, "permissionsDataController", data);
            // Done marks the permissions as viewed and then closes the popup.
            Button done = Btn(panel.transform, "Done", "Done", launch, nameof(PermissionsPanelLaunch.MarkPermissionsViewed));
            Wire(done.onClick, popup, nameof(PopupPanel.Animate), false);

            // The alerts container starts inactive, and so does the alert itself;
            // MissingPermissionAlerts turns them on.
            GameObject alerts = Go("PermissionAlerts", content, false);
            var missing = Add<MissingPermissionAlerts>("PermissionAlertsController", content);
            Set(missing, "permissionsDataController", data);
            Set(missing, "alertsContainer", alerts);
            Button alert = Btn(alerts.transform, "NotificationsOff", "Notifications are off: you may miss alerts. Fix it", popup, nameof(PopupPanel.Animate), true);
            alert.gameObject.SetActive(false);
            Set(missing, "notificationAlert", alert.gameObject);
            return (panel, launch, missing);
        }

        // ---- Verification ----

        private sealed class VerifyParts
        {
            public VerifyUIController Root;
            public VerifyRequestUIController Request;
        }

        private static VerifyParts BuildVerify(Transform main, VerifyDataController data, PopupPanel request, PopupPanel respond, PopupPanel confirmed, PopupPanel denied, PopupPanel expired)
        {
            var parts = new VerifyParts();
            parts.Root = Add<VerifyUIController>("Verification", main);
            Set(parts.Root, "dataController", data);
            // A one-second delay before a verify panel opens.
            Set(parts.Root, "panelActivationDelay", 1f);
            Set(parts.Root, "currentRequestExpireToast", ToastOf("The verification request expired.", ToastType.Info));

            // Someone asks the user "is this you?".
            var respondUi = Add<VerifyRespondUIController>(respond.gameObject);
            Txt(respond.transform, "Title", "Is this you?");
            Set(respondUi, "rootController", parts.Root);
            Set(respondUi, "popupPanel", respond);
            Set(respondUi, "messageText", Txt(respond.transform, "Message", ""));
            GameObject buttons = Go("Buttons", respond.transform);
            Set(respondUi, "buttonGroup", Add<CanvasGroup>(buttons));
            // Both buttons call SetChoice: yes passes true and no passes false.
            Button yes = Btn(buttons.transform, "YesItsMe", "Yes, it's me", respondUi, nameof(VerifyRespondUIController.SetChoice), true);
            Button no = Btn(buttons.transform, "NoItsNotMe", "No, it's not me", respondUi, nameof(VerifyRespondUIController.SetChoice), false);
            Set(respondUi, "confirmButton", Add<LoadingButton>(yes.gameObject));
            Set(respondUi, "denyButton", Add<LoadingButton>(no.gameObject));
            var timer = Img(respond.transform, "Timer", Purple);
            timer.type = UnityEngine.UI.Image.Type.Filled;
            Set(respondUi, "timerFillImage", timer);
            Set(respondUi, "timerText", Txt(respond.transform, "TimerText", ""));
            Set(respondUi, "timerIcon", Txt(respond.transform, "TimerIcon", "(clock)").gameObject);
            // The response timer runs for up to 300 seconds.
            Set(respondUi, "maxTimerSeconds", 300f);
            Set(parts.Root, "respondPanel", respondUi);

            // Confirmed, denied and expired share this layout. Okay acknowledges the result and
            // then closes its popup.
            VerifyResultUIController Result(PopupPanel popup, string title)
            {
                var result = Add<VerifyResultUIController>(popup.gameObject);
                Txt(popup.transform, "Title", title);
                Set(result, "rootController", parts.Root);
                Set(result, "popupPanel", popup);
                var time = Txt(popup.transform, "Time", "");
                Add<Tooltip>(time.gameObject);
                Set(result, "timeText", Add<RelativeTimeText>(time.gameObject));
                Set(result, "messageText", Txt(popup.transform, "Message", ""));
                Button ok = Btn(popup.transform, "Okay", "Okay", result, nameof(VerifyResultUIController.Acknowledge));
                Wire(ok.onClick, popup, nameof(PopupPanel.Animate), false);
                Set(result, "okayButton", Add<LoadingButton>(ok.gameObject));
                return result;
            }
            Set(parts.Root, "confirmedPanel", Result(confirmed, "Verified"));
            Set(parts.Root, "deniedPanel", Result(denied, "Denied"));
            Set(parts.Root, "expiredPanel", Result(expired, "Expired"));

            // The user asks a participant to verify.
            parts.Request = Add<VerifyRequestUIController>(request.gameObject);
            var r = parts.Request;
            Set(r, "dataController", data);
            Set(r, "rootPanel", request);
            // The heading uses the {NAME} token, not a {0} slot.
            Set(r, "headingUser", Txt(request.transform, "Heading", "Ask {NAME} to verify"));
            GameObject dropdownGo = Go("Interaction", request.transform);
            Add<Image>(dropdownGo).color = ButtonColor;
            var dropdown = Add<TMP_Dropdown>(dropdownGo);
            dropdown.captionText = Txt(dropdownGo.transform, "Label", "");
            Set(r, "interactionDropdown", dropdown);
            GameObject noteGo = Go("Note", request.transform);
            Add<Image>(noteGo).color = ButtonColor;
            var note = Add<TMP_InputField>(noteGo);
            note.textComponent = Txt(noteGo.transform, "Text", "");
            Txt(noteGo.transform, "Placeholder", "Add a note (optional)");
            Set(r, "messageInput", note);
            Button send = Btn(request.transform, "Send", "Send request", r, nameof(VerifyRequestUIController.SubmitRequest));
            Set(r, "submitButton", Add<LoadingButton>(send.gameObject));
            Btn(request.transform, "Cancel", "Cancel", request, nameof(PopupPanel.Animate), false);
            return parts;
        }
    }
}
