/*
 * Static access point for the platform notification manager. Init runs before the splash screen
 * and always installs MacOSNotificationManager, so Instance is set before any scene object's Awake
 * or OnEnable; both ShowNotification overloads just forward to it.
 */
using UnityEngine;

namespace Elrelio.Client.Window.Notifications
{
    public static class SystemNotificationsManager
    {
        public static INotificationManager Instance { get; private set; }

        public static void ShowNotification(SystemNotificationData notifData, string passthroughData = null)
        {
            // The passthrough data is what click handlers receive back when the user clicks the
            // notification.
            Instance.ShowNotification(notifData.Title, notifData.Message, passthroughData, notifData.Sound);
        }
        
        public static void ShowNotification(string title, string message, string passthroughData = null, NotificationSound sound = null)
        {
            Instance.ShowNotification(title, message, passthroughData, sound);
        }
        
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void Init()
        {
            Instance = new MacOSNotificationManager();
        }
    }
}
