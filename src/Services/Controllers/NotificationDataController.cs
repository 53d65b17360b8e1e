using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;

using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Services.Pipes;
using Elrelio.Client.Services.Sensor;
using Elrelio.Client.Window.Notifications;

namespace Elrelio.Client.Services.Controllers
{
    /// <summary>
    /// Polls notifications, merges them by NotificationId with updates pushed through the named
    /// pipe, and raises UI hooks and system pop-ups from LateUpdate.
    /// </summary>
    public class NotificationDataController : MonoBehaviour
    {
        /// <summary>
        /// The same string is both the pop-up payload and the filter in OnSystemNotificationClick.
        /// </summary>
        private const string NotificationMessage = "notifications";

        [Tooltip("Number of seconds between polls to get a new list of notifications")]
        [SerializeField] private float pollNotificationsSeconds = 5f * 60f;
        [Tooltip("Max attempts to mark a notification as viewed before giving up")]
        [SerializeField] private int markViewedAttempts = 3;
        [Tooltip("Soft limit on the number of notifications that can be retrieved by polling the backend")]
        [SerializeField] private int maxNotifications = 25;

        [Tooltip("Called when a notification changes or a new list of notifications is received")]
        [SerializeField] private UnityEvent<IEnumerable<NotificationData>> onNotificationsUpdate;
        [Tooltip("Called when the list of unread notifications changes in any way")]
        [SerializeField] private UnityEvent<IEnumerable<NotificationData>> onNewUnreadNotifications;
        [Tooltip("Called when the user clicks a system notification sent from this data controller")]
        [SerializeField] private UnityEvent onSystemNotificationClick;

        private static readonly ICustomLogger logger = new PrefixedLogger($"{nameof(NotificationDataController)}");

        private List<NotificationData> notifications = new();
        /// <summary>
        /// Notifications first added since the last LateUpdate; they are drained there.
        /// </summary>
        private List<NotificationData> newNotifications = new();

        private double lastPollTime = double.MinValue;
        private bool notificationsUpdated = false;

        // 0 = no notifications shown, 1 = total notification count sent, 2 = individual notifications sent
        private int notifyState = 0;

        public IReadOnlyList<NotificationData> Notifications => notifications;
        public IEnumerable<NotificationData> GenericNotifications => Notifications.Where(ShouldNotificationBeTracked);
        public int NotificationsTotalCount { get; private set; }
        public int MaxNotifications => maxNotifications;
        public bool HasLoadedNotifications { get; private set; }

        /// <summary>
        /// Marks all notifications as viewed and issues API calls to report this.
        /// </summary>
        public void MarkAllViewed()
        {
            foreach (NotificationData notification in notifications)
            {
                MarkViewed(notification);
            }
        }

        /// <summary>
        /// Marks a notification as viewed and issues an API call to report this.
        /// </summary>
        public void MarkViewed(NotificationData notification)
        {
            // Already-viewed notifications send no request, so calling MarkAllViewed repeatedly is
            // cheap.
            if (notification.Viewed)
            {
                return;
            }
            notification.Viewed = true;
            MarkNotificationsUpdated();

            StartCoroutine(MarkViewedCrt(notification.NotificationId));
        }

        /// <summary>
        /// Updates a notification with new data, or adds it to the list (most notifications).
        /// Can be used in cases where there are multiple steps to a notification. See <seealso cref="NotificationData.Merge(NotificationData, NotificationData)"/>
        /// </summary>
        public void UpdateNotification(NotificationData notification)
        {
            // Only IDs not yet in the list go into newNotifications, so items that come back on a
            // later poll never pop up again.
            int idx = notifications.FindIndex(n => n.NotificationId == notification.NotificationId);
            if (idx == -1) // New notification
            {
                idx = notifications.Count;
                notifications.Add(notification);
                newNotifications.Add(notification);
                MarkNotificationsUpdated();
            }
            else // Existing notification
            {
                try
                {
                    notifications[idx] = NotificationData.Merge(notifications[idx], notification);
                    MarkNotificationsUpdated();
                }
                catch (Exception e)
                {
                    // If a merge fails, the existing entry is kept unchanged.
                    logger.LogException(e);
                }
            }
        }

        /// <summary>
        /// Updates a notification based on its ID. Uses an API call to fetch the notification from the backend.
        /// <br/>
        /// This can be useful in cases when an external source has informed you a notification has changed, and you do not have access to its data.
        /// This avoids needing to fetch all notifications again, and shouldn't cause any notification spam, because duplicates are either
        /// merged (if you subscribe to the named pipe listener, where this is self-implemented), or filtered/suppressed due to IDs.
        /// </summary>
        public void UpdateNotification(Guid notificationId, float afterSeconds = 0)
        {
            StartCoroutine(FetchNotificationCrt(notificationId, afterSeconds));
        }

        /// <summary>
        /// Forces the notifications list to update, flagging OnNotifcationUpdate to be invoked.
        /// </summary>
        public void MarkNotificationsUpdated()
        {
            notificationsUpdated = true;
        }

        public void OnMessage(PipeMessage msg)
        {
            // Skipped while disabled, because OnDisable cleared the list and it will be rebuilt by
            // polling.
            if (!isActiveAndEnabled) return;

            if (msg.TryRead(PipeMessageTypes.Notification, out NotificationData newData))
            {
                logger.Log($"Received notification {newData.NotificationId} through named pipe (type {newData.NotificationType})");
                newData.ShiftTimes(DateTime.UtcNow);
                UpdateNotification(newData);
            }
        }

        private bool ShouldNotificationBeTracked(NotificationData data)
        {
            // Get notifications that appear alongside meeting cards (in the Notification Strip)
            return data.NotificationType == NotificationType.Generic ||
                (data.NotificationType == NotificationType.VerificationRequest && data.VerifyData?.VerificationStatus == VerificationStatus.Expired);
        }

        private void OnEnable()
        {
            SystemNotificationsManager.Instance.OnNotificationClick += OnSystemNotificationClick;
        }

        private void OnDisable()
        {
            SystemNotificationsManager.Instance.OnNotificationClick -= OnSystemNotificationClick;
            // Disabling the component alone doesn't stop its coroutines; stopped here, no poll or
            // fetch refills the cleared list. Enabling again polls at once (see below).
            StopAllCoroutines();
            HasLoadedNotifications = false;
            notifications.Clear();
            newNotifications.Clear();
            // MinValue and state 0 make re-enabling poll at once and summarise its first batch as
            // a count again.
            lastPollTime = double.MinValue;
            notifyState = 0;
            onNotificationsUpdate.Invoke(Notifications);
        }
        private void Update()
        {
            if (Time.realtimeSinceStartupAsDouble - lastPollTime >= pollNotificationsSeconds)
            {
                // Set before the request, so a slow or failed poll is not retried until the full
                // interval has passed.
                lastPollTime = Time.realtimeSinceStartupAsDouble;
                StartCoroutine(PollNotificationsCrt());
            }
        }

        private void LateUpdate()
        {
            if (notificationsUpdated)
            {
                notificationsUpdated = false;
                onNotificationsUpdate.Invoke(Notifications);
            }

            if (newNotifications.Count > 0)
            {
                // Lazy over newNotifications, so it must be consumed before the Clear below.
                IEnumerable<NotificationData> validNewNotifications = newNotifications.Where(n => !n.Viewed && ShouldNotificationBeTracked(n));
                if (validNewNotifications.Any())
                {
                    onNewUnreadNotifications.Invoke(validNewNotifications);
                }

                SendSystemNotification(validNewNotifications);
                newNotifications.Clear();
            }

            // Finished sending total count of notifications
            if (notifyState == 1)
            {
                notifyState = 2;
            }
        }

        private void OnSystemNotificationClick(object sender, string data)
        {
            if (data == NotificationMessage)
            {
                onSystemNotificationClick.Invoke();
            }
        }

        private IEnumerator PollNotificationsCrt()
        {
            Task<NotificationsGetMineResponse> task = SensorServiceProvider.Service.GetNotificationsAsync(new NotificationsGetMinePayload
            {
                PageSize = maxNotifications
            }, destroyCancellationToken);
            yield return new WaitUntil(() => task.IsCompleted);
            NotificationsGetMineResponse response = task.IsCompletedSuccessfully ? task.Result : null;

            if (response == null || response.Items == null)
            {
                yield break;
            }

            HasLoadedNotifications = true;
            NotificationsTotalCount = response.TotalCount;

            foreach(NotificationData notification in response.Items)
            {
                UpdateNotification(notification);
            }

            if (notifyState == 0)
            {
                notifyState = 1;
            }
        }

        private IEnumerator MarkViewedCrt(Guid id)
        {
            bool success = false;
            // Attempts run back to back with no delay; with zero attempts, failure is reported.
            // The local Viewed flag stays true either way.
            for (int i = 0; i < markViewedAttempts; i++)
            {
                Task<bool> task = SensorServiceProvider.Service.MarkNotificationAsViewedAsync(id, destroyCancellationToken);
                yield return new WaitUntil(() => task.IsCompleted);
                success = task.IsCompletedSuccessfully ? task.Result : false;
                if (success) break;
            }

            if (!success)
            {
                logger.LogWarning($"Failed {markViewedAttempts} times to mark notification {id} as viewed");
                global::Sentry.Unity.SentrySdk.CaptureMessage($"Failed {markViewedAttempts} times to mark notification as viewed",
                    scope => scope.SetExtra("notification_id", id),
                    global::Sentry.SentryLevel.Error);
            }
        }

        private IEnumerator FetchNotificationCrt(Guid id, float afterSeconds)
        {
            yield return new WaitForSeconds(afterSeconds);

            Task<NotificationData> task = SensorServiceProvider.Service.GetNotificationByIdAsync(id, destroyCancellationToken);
            yield return new WaitUntil(() => task.IsCompleted);
            NotificationData notification = task.IsCompletedSuccessfully ? task.Result : null;

            if (notification != null)
            {
                UpdateNotification(notification);
            }
        }

        private void SendSystemNotification(IEnumerable<NotificationData> newNotifs)
        {
            int count = newNotifs.Count();

            if (count == 0) return;

            // With the default of 25, a batch of 25 or more reads as "25+".
            string countMsg = count >= MaxNotifications ? $"{count}+" : count.ToString();
            string header = notifyState == 1 ?
                $"You have {countMsg} new notification{(count == 1 ? "" : "s")}." :
                count == 1 ? 
                    $"New Notification: {newNotifs.First().Title}" : 
                    $"{countMsg} New Notifications";
            // A body is only used for a single notification outside the initial count summary; a
            // blank body becomes "Click here to view.".
            string msg = notifyState != 1 && count == 1 ? newNotifs.First().Message : null;

            SystemNotificationsManager.ShowNotification(
                header,
                string.IsNullOrWhiteSpace(msg) ? "Click here to view." : msg,
                NotificationMessage);
        }
    }
}
