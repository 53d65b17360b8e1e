/*
 * Asset describing one notification sound. Clip is what Unity plays through
 * TrayNotificationManager in the editor, and FileName is the name handed to the native macOS sound
 * and notification calls. PlaySeparately asks for the sound to be played natively before the
 * notification is sent. The source and notes fields hold free-text metadata.
 */
using Elrelio.Client.Services.Logging;
using UnityEngine;

namespace Elrelio.Client.Window.Notifications
{
    [CreateAssetMenu(menuName = "Config/NotificationSound", fileName = "NotificationSound")]
    public class NotificationSound : ScriptableObject
    {
        private static ICustomLogger logger = new PrefixedLogger(nameof(NotificationSound));

        private static readonly string[] SoundExtensions = new[] { ".wav", ".aiff" };
    
        [Header("Properties")]
        [Tooltip("Raw clip that the notification will play")]
        public AudioClip Clip;
        
        [Tooltip("Name to reference this sound by in native code, set automatically")]
        public string FileName;

        [Tooltip("If true, this sound is played regardless of whether the notification is delivered")]
        public bool PlaySeparately;
        
        [Header("Metadata")]
        [SerializeField] private string source;
        [SerializeField] private string notes;
    }
}
