using System;
using Elrelio.Client.Services;
using UnityEngine;

namespace Elrelio.Client.Window.Notifications
{
    /// <summary>
    /// Describes a service that manages system-level desktop notifications.
    /// </summary>
    public interface INotificationManager : IPermissionController
    {
        /// <summary>
        /// A delegate that is called when a user interacts with a desktop notification.
        /// </summary>
        /// <remarks>
        /// The event data delegate is the data forwarded (on notification send), which should be something to identify the notification instance.
        /// </remarks>
        event EventHandler<string> OnNotificationClick;

        /// <summary>
        /// Present a system-level notification toast with the provided title and message.
        /// </summary>
        /// <param name="title">Title (up to 64 chars)</param>
        /// <param name="message">Body text (up to 256 chars)</param>
        /// <param name="data">Data attached to the notification (will be forwarded to the <see cref="INotificationManager.OnNotificationClick"/> delegate if interacted with OS).</param>
        /// <param name="sound">
        /// Sound file to play when the notification is shown.
        /// Pass <see langword="null"/> explicitly to use the OS default.
        /// </param>
        void ShowNotification(string title, string message, string data = null, NotificationSound sound = null);
    }

    /// <summary>
    /// Serializable so Unity can show it in the Inspector. The length limits in the tooltips are
    /// not checked by the struct itself.
    /// </summary>
    [Serializable]
    public struct SystemNotificationData
    {
        [Tooltip("Title (up to 64 chars)")]
        public string Title;
        [Tooltip("Body text (up to 256 chars)")]
        [TextArea(1, 3)]
        public string Message;
        
        [Tooltip("If non-null, a custom sound is played. Otherwise, the default sound is played.")]
        public NotificationSound Sound;
    }
}
