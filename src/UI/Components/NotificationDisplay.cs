/*
 * Fills one notification row from NotificationData. The time, unread marker, category tag and
 * verification view are refreshed on every Setup. The title and message text are rewritten, and
 * the collapse height recomputed, only when the data object differs from the previous one. The
 * collapsed text shows only the first line of the message, and the expanded text shows all of it.
 * MarkAsRead invokes the callback given to the latest Setup.
 */
using System;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.UI.Utility;
using TMPro;
using UnityEngine;

namespace Elrelio.Client.UI.Components
{
    public class NotificationDisplay : MonoBehaviour
    {
        [field: SerializeField]
        public CollapseElement CollapseElement { get; private set; }

        [SerializeField]
        private RelativeTimeText timeText;
        [SerializeField]
        private NotificationTag notificationTag;
        [SerializeField]
        private TMP_Text titleText;
        [SerializeField]
        private TMP_Text messageText;
        [SerializeField]
        private TMP_Text messageExpandedText;
        [SerializeField]
        private GameObject unreadObject;
        [SerializeField]
        private VerifyNotificationDisplay verifyDisplay;

        public NotificationData NotificationData { get; private set; }

        private Action markAsRead;

        public void Setup(NotificationData data, Action markAsRead)
        {
            // Clear sets NotificationData to null, so the next Setup always counts as changed and
            // rewrites the text.
            var changed = data != NotificationData;
            NotificationData = data;
            this.markAsRead = markAsRead;

            timeText.SetTime(data.CreateDate);
            unreadObject.SetActive(NotificationData.Viewed == false);
            notificationTag.Setup(data);
            verifyDisplay.Setup(data);

            if (changed)
            {
                titleText.text = data.Title;
                // Keeps only the first line, e.g. "Line A\nLine B" becomes "Line A"; a null
                // message sets null text.
                messageText.text = data.Message?.Split('\n')[0];
                messageExpandedText.text = data.Message;
                CollapseElement.RefreshHeight();
            }
        }

        public void Clear()
        {
            NotificationData = null;
            titleText.text = "";
            messageText.text = "";
            messageExpandedText.text = "";
            timeText.Clear();
        }

        public void MarkAsRead()
        {
            // Throws a NullReferenceException if Setup has not supplied a callback.
            markAsRead();
        }
    }
}
