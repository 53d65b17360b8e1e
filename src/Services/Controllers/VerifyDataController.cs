/*
 * Manages verification notifications. It filters the notification list into pending requests plus
 * unviewed responses and expiries, expires overdue requests, alerts the user about new entries,
 * and keeps the window forced open while any entries remain. It also sends answers to requests and
 * new verification requests to the sensor service and reports the outcome with toasts. Interaction
 * options are fetched under backoff. UpdateRequests rebuilds the open list from the notification
 * controller, while Update repeats alerts on a configured period and checks expiry every frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elrelio.Client.Data;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.UI.Components.Toasts;
using Elrelio.Client.Window;
using Elrelio.Client.Config;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Services.Sensor;
using Elrelio.Client.Utility;
using Elrelio.Client.Window.Notifications;
using Humanizer;
using Sentry;
using Sentry.Unity;
using SentrySdk = Sentry.Unity.SentrySdk;
using UnityEngine;
using UnityEngine.Events;

namespace Elrelio.Client.Services.Controllers;

public class VerifyDataController : MonoBehaviour
{
    private static readonly ICustomLogger logger = 
        new PrefixedLogger($"{nameof(VerifyDataController)}");

    [Header("Settings")]
    [Tooltip("Root data controller for all notifications, which is where verification requests are initially received")]
    [SerializeField]
    private NotificationDataController notificationDataController;

    [Tooltip("Backoff settings used when trying to fetch interaction options")]
    [SerializeField]
    private ExponentialBackoff backoff;

    [Tooltip("Called when a new list of interaction options is received from the backend")]
    [SerializeField]
    private UnityEvent<string[]> onInteractionOptionsUpdate;

    [Tooltip("Called when the list of current open verification requests changes")]
    [SerializeField]
    private UnityEvent<IEnumerable<NotificationData>> onOpenRequestsChange;

    [Header("Toasts")]
    [Tooltip("Displayed when the verification request was sent successfully")]
    [SerializeField]
    private ToastData sendVerifyRequestSuccessToast;

    [Tooltip("Displayed when the verification request failed to send")]
    [SerializeField]
    private ToastData sendVerifyRequestFailToast;

    [Tooltip("Displayed when a confirmation response to the verification request was successfully sent")]
    [SerializeField]
    private ToastData verifyRequestSucceedConfirmToast;

    [Tooltip("Displayed when a deny response to the verification request was successfully sent")]
    [SerializeField]
    private ToastData verifyRequestSucceedDenyToast;

    [Tooltip("Displayed when a response to the verification request failed - formatted with the error message")]
    [SerializeField]
    private ToastData verifyRequestFailToast;

    [Header("Alerts")]
    [Tooltip("Played when a new verification request is received")]
    [SerializeField]
    private NotificationSound newVerifyRequestSound;

    [Tooltip("Played when a confirmation response is received")]
    [SerializeField]
    private NotificationSound newVerifyConfirmedSound;

    [Tooltip("Played when a deny response is received")]
    [SerializeField]
    private NotificationSound newVerifyDeniedSound;

    [Tooltip("Played when an expired response is received")]
    [SerializeField]
    private NotificationSound newVerifyExpiredSound;

    private List<NotificationData> openRequests = new();
    /// <summary>
    /// IDs seen at the previous UpdateRequests call. An entry counts as new only when its
    /// NotificationId is absent here, so each entry is announced once when it first appears.
    /// </summary>
    private HashSet<Guid> lastOpenRequests = new();
    /// <summary>
    /// Reused buffer for the entries that are new in the current rebuild.
    /// </summary>
    private List<NotificationData> newOpenRequests = new();
    public string[] InteractionOptions { get; private set; }
    public IReadOnlyList<NotificationData> OpenRequests => openRequests;

    /// <summary>
    /// MinValue makes the periodic alert in Update due immediately.
    /// </summary>
    private double lastAlertTime = double.MinValue;

    public void UpdateRequests()
    {
        // && binds tighter than ||, so this keeps pending requests plus unviewed responses and
        // unviewed expiries. Entries without a valid request id are then dropped, and the rest are
        // sorted oldest first.
        openRequests = notificationDataController.Notifications
            .Where(n => n.NotificationType == NotificationType.VerificationRequest &&
                n.VerifyData?.VerificationStatus == VerificationStatus.Pending ||
                n.NotificationType == NotificationType.VerificationResponse && !n.Viewed ||
                n.NotificationType == NotificationType.VerificationExpired && !n.Viewed)
            .Where(n => ValidateVerificationID(n))
            .OrderBy(n => n.CreateDate)
            .ToList();
        // Expiring before the listeners are invoked keeps overdue requests out of the list they
        // receive.
        ExpireRequests();

        onOpenRequestsChange.Invoke(OpenRequests);

        newOpenRequests.Clear();

        // Compared against the previous set before that set is replaced below.
        foreach (var r in openRequests)
        {
            if (!lastOpenRequests.Contains(r.NotificationId))
            {
                newOpenRequests.Add(r);
            }
        }

        lastOpenRequests.Clear();
        foreach (var r in openRequests)
        {
            lastOpenRequests.Add(r.NotificationId);
        }

        //Alert requests
        AlertRequests(newOpenRequests);

        // The window stays forced while at least one entry is open.
        if (OpenRequests.Count > 0)
        {
            ForcedWindowStateManager.Instance.AddForcingObject(this);
        }
        else
        {
            ForcedWindowStateManager.Instance.RemoveForcingObject(this);
        }
    }

    public void SubmitVerifyResponse(NotificationData data, bool isThisYou)
    {
        StartCoroutine(SubmitVerifyResponseCrt(data, isThisYou));
    }

    private IEnumerator SubmitVerifyResponseCrt(NotificationData data, bool isThisYou)
    {
        // A notification without a request id is logged and nothing is sent.
        if (!ValidateVerificationID(data))
        {
            yield break;
        }

        var verifyID = data.VerifyData.VerificationRequestId;
        VerifyRequestResponse result = null;

        // Up to three attempts are made. A faulted, cancelled or null result counts as a failure,
        // and a one-second wait follows every failure, including the last.
        for (int i = 0; i < 3; ++i)
        {
            var task = SensorServiceProvider.Service.VerifyRequestAsync(new VerifyRequestPayload()
            {
                VerificationRequestId = verifyID,
                IsThisYou = isThisYou
            }, destroyCancellationToken);
            yield return new WaitUntil(() => task.IsCompleted);

            result = task.IsCompletedSuccessfully ? task.Result : null;
            if (result != null)
            {
                break;
            }

            yield return new WaitForSeconds(1);
        }

        if (result == null)
        {
            // Gives the failure path below a message to display when no attempt succeeded.
            result = new VerifyRequestResponse("Internal error");
        }

        //Update
        if (result.VerificationRequestNotification != null)
        {
            // A notification returned by the server replaces the local one, so the status check
            // below reads the server's view.
            data = result.VerificationRequestNotification;
            notificationDataController.UpdateNotification(data);
        }
        if (!result.HasIssue && data.VerifyData.VerificationStatus == VerificationStatus.Pending)
        {
            //If no update came in, automatically update the status ourselves. An answer the server
            //didn't take (every attempt failed, or it reported an issue) leaves the request open.
            data.VerifyData.VerificationStatus =
                isThisYou ? VerificationStatus.Verified : VerificationStatus.Denied;
            data.Viewed = true;
            notificationDataController.MarkNotificationsUpdated();
        }

        if (result.HasIssue)
        {
            logger.LogWarning("SubmitVerify failed");
            // The notification is attached to the Sentry event as extra data, at Error level.
            SentrySdk.CaptureMessage($"SubmitVerify failed with message {result.Message}", s => s.SetExtra("notification", data), SentryLevel.Error);
            verifyRequestFailToast.Display(result.Message);
            yield break;
        }

        if (isThisYou)
        {
            verifyRequestSucceedConfirmToast.Display();
        }
        else
        {
            verifyRequestSucceedDenyToast.Display();
        }
    }

    /// <summary>
    /// Marking the notification viewed takes a response or expiry out of the open list at the next
    /// UpdateRequests.
    /// </summary>
    public void AcknowledgeVerifyNotification(NotificationData data)
    {
        notificationDataController.MarkViewed(data);
        notificationDataController.MarkNotificationsUpdated();
    }

    /// <summary>
    /// Returns immediately. The wrapper's Value stays null while the send runs and becomes true or
    /// false when it ends, so callers must poll it.
    /// </summary>
    public ObjectWrapper<bool?> SubmitRequest(TinyUserConfidence confidence, string interaction, string note)
    {
        var status = new ObjectWrapper<bool?>();

        try 
        {
            // The ids are parsed before the coroutine starts, so a malformed or null id lands in
            // the catch below, and Value is set to false synchronously.
            StartCoroutine(SubmitRequest(new()
            {
                UserConfidenceId = Guid.Parse(confidence.UserConfidenceId),
                VerifierUserId = Guid.Parse(confidence.UserId),
                InteractionType = interaction,
                Note = note,
            }, status));
        }
        catch (Exception e)
        {
            logger.LogError(e);
            sendVerifyRequestFailToast.Display();
            status.Value = false;
        }

        return status;
    }

    private IEnumerator SubmitRequest(SendVerifyRequestPayload payload, ObjectWrapper<bool?> status)
    {
        var task = SensorServiceProvider.Service.SendVerifyRequestAsync(payload, destroyCancellationToken);
        yield return new WaitUntil(() => task.IsCompleted);

        // Success needs both a successfully completed task and a non-null result.
        bool isSuccess = task.IsCompletedSuccessfully && task.Result != null;
        if (isSuccess)
        {
            sendVerifyRequestSuccessToast.Display();
        }
        else
        {
            sendVerifyRequestFailToast.Display();
        }

        status.Value = isSuccess;
    }

    private IEnumerator GetInteractionOptionsCrt()
    {
        backoff.BeginAttempt();

        var task = SensorServiceProvider.Service.GetInteractionOptionsAsync(destroyCancellationToken);
        yield return new WaitUntil(() => task.IsCompleted);

        if (task.IsCompletedSuccessfully)
        {
            InteractionOptions = task.Result;
            try
            {
                // Listener exceptions are logged so they don't stop the coroutine before the
                // backoff attempt is closed.
                onInteractionOptionsUpdate.Invoke(InteractionOptions);
            } 
            catch (Exception e)
            {
                logger.LogException(e);
            }
        }

        // Success is judged by InteractionOptions being non-null, which also holds options from an
        // earlier fetch. So a failed fetch after one success still ends the attempt as a success.
        backoff.EndAttempt(InteractionOptions != null);
    }

    private bool ValidateVerificationID(NotificationData data)
    {
        // A null VerifyData or a missing request id falls back to Guid.Empty, and both are
        // rejected the same way as an explicitly empty id.
        if ((data.VerifyData?.VerificationRequestId ?? Guid.Empty) == Guid.Empty)
        {
            logger.LogWarning($"Received a notification {data.NotificationId} with missing or invalid verification data:\n{data.NotificationDataJson}");
            return false;
        }
        return true;
    }

    private void AlertRequests(IReadOnlyList<NotificationData> newRequests)
    {
        // An empty list does nothing and leaves lastAlertTime unchanged, so the periodic check in
        // Update stays due.
        if (newRequests.Count == 0)
        {
            return;
        }

        // Stamped here so that the repeat in Update counts from the latest alert of any kind.
        lastAlertTime = Time.realtimeSinceStartupAsDouble;

        string title;
        string message = "Check the Pellano Identity Key app for more details.";
        // For example, a single request from a user with a known name gets a title naming that
        // user, while two entries of any type produce "2 Verification Alerts".
        if (newRequests.Count == 1)
        {
            var newRequest = newRequests.First();
            if (newRequest.NotificationType == NotificationType.VerificationRequest)
            {
                var userName = newRequest.VerifyData.RequestedByUser?.FullName;
                if (userName != null)
                {
                    title = $"Urgent Verification Request from {userName}";
                }
                else
                {
                    title = $"Urgent Verification Request";
                }
            }
            else
            {
                title = $"New Verification Alert";
            }
        }
        else
        {
            title = $"{newRequests.Count} Verification Alerts";
        }

        // Sound priority: any request first, then any denial, then any confirmation, and otherwise
        // the expired sound.
        NotificationSound sound = 
            newRequests.Any(n => n.NotificationType == NotificationType.VerificationRequest) ? newVerifyRequestSound :
            newRequests.Any(n => n.VerifyData.VerificationStatus == VerificationStatus.Denied) ? newVerifyDeniedSound :
            newRequests.Any(n => n.VerifyData.VerificationStatus == VerificationStatus.Verified) ? newVerifyConfirmedSound :
            newVerifyExpiredSound;

        SystemNotificationsManager.ShowNotification(title, message, null, sound);
    }

    private void ExpireRequests()
    {
        // Iterates over a copy because matching entries are removed from openRequests inside the
        // loop.
        foreach (var n in openRequests.ToArray())
        {
            if (n.NotificationType == NotificationType.VerificationRequest && 
                n.VerifyData.VerificationStatus != VerificationStatus.Expired &&
                n.VerifyData.VerificationExpiresAt != null)
            {
                // The expiry is compared with UtcNow, so it is read as a UTC time. Requests
                // without an expiry never expire here.
                if (DateTime.UtcNow >= n.VerifyData.VerificationExpiresAt)
                {
                    n.VerifyData.VerificationStatus = VerificationStatus.Expired;
                    n.Viewed = true;
                    notificationDataController.MarkNotificationsUpdated();
                    // When this runs from Update, onOpenRequestsChange only learns of the removal
                    // at the next UpdateRequests, and lastOpenRequests still holds the id.
                    openRequests.Remove(n);

                    //Update UI
                    notificationDataController.UpdateNotification(n.NotificationId, afterSeconds: 2f);
                }
            }
        }
    }

    private void OnEnable()
    {
        // Enabling resets the backoff and forgets earlier entries, so every entry counts as new at
        // the next UpdateRequests, and the window is released until then. Any options already
        // fetched are announced again.
        backoff.Reset();
        openRequests.Clear();
        lastOpenRequests.Clear();
        onOpenRequestsChange.Invoke(OpenRequests);
        ForcedWindowStateManager.Instance.RemoveForcingObject(this);
        onInteractionOptionsUpdate.Invoke(InteractionOptions);
    }

    private void Update()
    {
        if (backoff.ShouldAttempt)
        {
            StartCoroutine(GetInteractionOptionsCrt());
        }

        // For example, with VerifyAlertPeriod 300 and a last alert at 100 s, all open entries are
        // alerted again at 400 s. When nothing is open, the call returns at once.
        if (Time.realtimeSinceStartupAsDouble - lastAlertTime >= RuntimeConfigManager.LoadedConfig.VerifyAlertPeriod)
        {
            AlertRequests(OpenRequests);
        }

        // Checked every frame, so a request expires within a frame of its deadline even without a
        // new UpdateRequests.
        ExpireRequests();
    }
}
