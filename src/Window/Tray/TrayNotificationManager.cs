/*
 * Scene singleton (the last Awake wins Instance) that sends the red-signal notification tagged
 * with the "red-signal" passthrough string and fires onRedNotificationClick when a click returns
 * that string. While enabled it subscribes to the click event of
 * SystemNotificationsManager.Instance, which that class's before-splash Init has already set. It
 * also plays notification clips through its AudioSource for the editor path of
 * MacOSNotificationManager.
 */
using Elrelio.Client.Window.Notifications;
using UnityEngine;
using UnityEngine.Events;

namespace Elrelio.Client.Window.Tray
{
    public class TrayNotificationManager : MonoBehaviour
    {
        public static TrayNotificationManager Instance { get; private set; }

        private const string RedSignalMessage = "red-signal";
        
        [SerializeField] private AudioSource audioSource;
        
        [SerializeField] private SystemNotificationData redNotification;

        [SerializeField] private UnityEvent onRedNotificationClick;

        public AudioSource AudioSource => audioSource;

        public void SendRedSignalNotification()
        {
            SystemNotificationsManager.ShowNotification(redNotification, RedSignalMessage);
        }

        public bool PlayNotificationSound(NotificationSound sound)
        {
            // Returning false tells the caller nothing was played, so the notification keeps its
            // own sound name.
            if (sound == null || sound.Clip == null)
            {
                return false;
            }

            audioSource.PlayOneShot(sound.Clip);

            return true;
        }
        
        void Awake()
        {
            Instance = this;
        }
        
        void OnEnable()
        {
            SystemNotificationsManager.Instance.OnNotificationClick += OnNotificationClick;
        }
        
        void OnDisable()
        {
            SystemNotificationsManager.Instance.OnNotificationClick -= OnNotificationClick;
        }

        private void OnNotificationClick(object sender, string data)
        {
            if (data == RedSignalMessage)
            {
                onRedNotificationClick.Invoke();
            }
        }
    }
}
