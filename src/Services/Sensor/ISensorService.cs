using Elrelio.Client.Data.Shared;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Elrelio.Client.Utility;
using Sentry;

namespace Elrelio.Client.Services.Sensor
{
    /// <summary>
    /// Describes a service that provides methods to communicate with a Elrelio
    /// Sensor over the network.
    /// </summary>
    public interface ISensorService
    {
        /// <summary>
        /// Check the connection status of the Elrelio Sensor.
        /// </summary>
        /// <returns>True if is it connected, false otherwise.</returns>
        Task<bool> PingAsync();

        /// <summary>
        /// Fetch all current meetings for a list of users from the Elrelio Sensor.
        /// </summary>
        /// <param name="email">
        /// The email... of the users to filter by (CSV). Use this exact address for the user.
        /// </param>
        /// <returns>An array of all scheduled/live streams for a user.</returns>
        Task<List<EventData>> GetMeetingsAsync(string email);

        /// <summary>
        /// Same email argument as GetMeetingsAsync, but the list comes wrapped in a FetchResult
        /// instead of bare.
        /// </summary>
        Task<FetchResult<List<EventData>>> GetMeetingsWithDetailsAsync(string email);

        /// <summary>
        /// Fetch a detailed/scored list of participants in the URI's meeting.
        /// </summary>
        /// <param name="data">Data to evaluate.</param>
        /// <param name="viewOnly">
        /// Only view past information in the Database, do not run network checks. 
        /// Hint: use this for making previews in the UI.
        /// </param>
        /// <returns>An array of Elrelio participants with their confidence levels.</returns>
        Task<List<TinyUserConfidence>> EvaluateDataAsync(EventData data, bool viewOnly);

        /// <summary>
        /// Add the file to the local state for the client to track and returns its associated blob name
        /// </summary>
        /// <param name="url">The file to attempt to evaluate.</param>
        Task<FileEvaluation> StartEvaluateFileAsync(string blobName, string url, FileEvaluationType type, ISpan parentSpan, CancellationToken cancellationToken);

        /// <summary>
        /// Batch form: several evaluation IDs go in one call. parentSpan lets it nest under the
        /// caller's Sentry trace.
        /// </summary>
        Task<FileEvaluationResult[]> GetFileEvaluationResultsAsync(string[] fileEvalIds, ISpan parentSpan, CancellationToken cancellationToken);

        /// <summary>
        /// Takes no IDs and only a cancellation token.
        /// </summary>
        Task<FileEvaluationResult[]> GetFileResultsForUserAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Unlike PingAsync and GetMeetingsAsync, these calls accept a CancellationToken.
        /// </summary>
        Task<UserConfig> GetUserConfigAsync(CancellationToken cancellationToken);

        Task<string[]> GetSupportedFileTypesAsync(CancellationToken cancellationToken);

        // Notifications
        Task<NotificationsGetMineResponse> GetNotificationsAsync(NotificationsGetMinePayload payload = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Notifications are keyed by Guid, while user confidence updates use string IDs.
        /// </summary>
        Task<NotificationData> GetNotificationByIdAsync(Guid notificationId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns only a success flag; no updated notification comes back.
        /// </summary>
        Task<bool> MarkNotificationAsViewedAsync(Guid notificationId, CancellationToken cancellationToken = default);

        // Verification
        Task<string[]> GetInteractionOptionsAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Request and response use dedicated payload types rather than loose arguments.
        /// </summary>
        Task<SendVerifyRequestResponse> SendVerifyRequestAsync(SendVerifyRequestPayload payload, CancellationToken cancellationToken = default);
        Task<VerifyRequestResponse> VerifyRequestAsync(VerifyRequestPayload payload, CancellationToken cancellationToken = default);

        /// <summary>
        /// Update the status of a userConfidenceId.
        /// </summary>
        /// <param name="userConfidenceId">The user confidence ID to update.</param>
        /// <param name="flag">
        /// Integer flag denoting the new request status
        /// 0 = Not a Jalmelin (thumbs down).
        /// 1 = Is known Jalmelin (thumbs up).
        /// 2 = Notify admin (will show up as red).
        /// 3 = STRONG condemnation (fraud).
        /// </param>
        /// <returns>An updated user confidence object.</returns>
        Task<TinyUserConfidence> UpdateStatusAsync(string userConfidenceId, int flag);

        /// <summary>
        /// Generate a web-ready index.html with a pretty page for
        /// the administrator through to appropriate client-facing front-ends.
        /// </summary>
        /// <returns>Raw HTML formatted.</returns>
        Task<string> GetAdminPageAsync();
        Task<string> GetEnvironmentFromUrlAsync();

        Task<Dictionary<string, string>> GetVersionInfoAsync();

        Task<UserInfo> GetUserInfoAsync();

        /// <summary>
        /// Takes an IpAddress payload, not a LocationResult, and reports only success or failure.
        /// </summary>
        Task<bool> UpdateLocationAsync(IpAddress payload);

        /// <summary>
        /// Enqueues the current client log file on the Elrelio Sensor server, so that an administrator may gather and review the files.
        /// </summary>
        /// <returns>True if the server indicated that the event was enqueued.</returns>
        Task<bool> ShipLogsAsync();

        /// <summary>
        /// Settings come back as a flat string map, so callers parse any typed values themselves.
        /// </summary>
        Task<Dictionary<string, string>> GetSettingsAsync(CancellationToken cancellationToken = default);
    }
}
