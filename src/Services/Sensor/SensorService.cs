/*
 * Wraps a set of JSON-over-HTTP endpoints on one local base address, giving each server call an
 * async method that returns a parsed object, or null, false or default on failure instead of
 * throwing. Newer calls go through PostJson, which builds a JSON POST and hands it to Fetch; Fetch
 * sends it inside a Sentry span through SendWebRequestInTraceCancellable, logs failures and
 * deserializes the body with Json.NET. Older calls build their UnityWebRequest by hand, send it
 * with SendWebRequestInTrace and check the result themselves. Every request carries a
 * BypassCertHandler, and all methods share one static logger. Cancellation is honored only by
 * methods that take a CancellationToken, all of which use PostJson, and it surfaces as an
 * OperationCanceledException rather than a null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Services.Sentry;
using Elrelio.Client.Utility;
using Sentry;
using Sentry.Unity;
using UnityEngine;
using UnityEngine.Networking;
using SentrySdk = Sentry.Unity.SentrySdk;

namespace Elrelio.Client.Services.Sensor
{
    /// <summary>
    /// Handles communication with the Pellano application.
    /// Logging is handled by <see cref="PrefixedLogger"/> (tag = SensorService).
    /// </summary>
    public class SensorService : ISensorService
    {
        // ---------- endpoints ----------
        private const string BaseUrl                            = "https://localhost:59776/";
        /// <summary>
        /// Each endpoint is a constant interpolated string built on BaseUrl, so changing BaseUrl
        /// moves every call at once.
        /// </summary>
        private const string MeetingsUrl                        = $"{BaseUrl}Hermes/api/Users/GetUserEvents";
        private const string EvaluateDataUrl                    = $"{BaseUrl}Ares/api/Signatures/EvaluateTinyData";
        private const string UpdateStatusUrl                    = $"{BaseUrl}Hermes/api/UserConfidence/UpdateStatus";
        private const string UpdateLocationUrl                  = $"{BaseUrl}Hermes/api/IpAddresses/Add";
        private const string LogsUrl                            = $"{BaseUrl}Logs";
        private const string AdminApiUrl                        = $"{BaseUrl}api";
        private const string HeartbeatUrl                       = $"{BaseUrl}heartbeat";
        private const string SettingsUrl                        = $"{BaseUrl}Hermes/api/Sites/GetSettings";
        private const string StartEvaluateFileUrl               = $"{BaseUrl}Ares/api/Signatures/StartEvaluateTinyFile";
        private const string GetFileEvaluationResultsUrl        = $"{BaseUrl}Ares/api/Signatures/GetFileEvaluationResults";
        private const string GetFileResultsByUserUrl            = $"{BaseUrl}Hermes/api/FileEvaluations/GetResultsByUser";
        private const string GetUserConfigUrl                   = $"{BaseUrl}Hermes/api/Users/GetUserConfig";
        private const string GetSupportedFileTypesUrl           = $"{BaseUrl}Ares/api/Signatures/GetSupportedFileTypes";
        private const string GetNotificationsUrl                = $"{BaseUrl}Hermes/api/Notifications/GetMineTiny";
        private const string GetNotificationByIdUrl             = $"{BaseUrl}Hermes/api/Notifications/GetTinyNotificationById";
        private const string MarkNotificationAsViewedUrl        = $"{BaseUrl}Hermes/api/Notifications/MarkViewed";
        private const string VerifyGetInteractionOptionsUrl     = $"{BaseUrl}Hermes/api/VerificationRequests/GetInteractionOptions";
        private const string VerifySendRequestUrl               = $"{BaseUrl}Hermes/api/VerificationRequests/SendRequest";
        private const string VerifyRequestUrl                   = $"{BaseUrl}Hermes/api/VerificationRequests/VerifyRequest";
        private const string VersionInfoUrl                     = $"{BaseUrl}version";
        private const string UserInfoUrl                        = $"{BaseUrl}userinfo";

        // ---------- logging ----------
        private static ICustomLogger logger = new PrefixedLogger(nameof(SensorService));

        // ---------- trace ----------
        private static void Req(string tag, string url, string body)
        {
            // The URL is logged at normal level and the body only at debug level, so request
            // payloads appear only when debug logging is on.
            logger.Log($"[Sensor:{tag}] -> {url}");
            logger.LogDebug(body);
        }

        // ---------- helpers ----------
        /// <summary>
        /// Sends a UnityWebRequest inside a Sentry trace span, aborting it when cancellation is requested.
        /// </summary>
        private static Task SendWebRequestInTraceCancellable(
            UnityWebRequest req, ISpan parentSpan, CancellationToken cancellationToken)
        {
            // The send loop is handed to SentryUtility.SendWebRequestInTrace together with
            // parentSpan, which may be null when a caller passes no span.
            return SentryUtility.SendWebRequestInTrace(req, async () =>
            {
                // The request is started only inside this delegate, so it is sent when the trace
                // helper runs the delegate, not when this method is called.
                UnityWebRequestAsyncOperation op = req.SendWebRequest();
                // The operation is polled rather than awaited directly so that the token can be
                // checked between frames while the request is in flight.
                while (!op.isDone)
                {
                    // Cancellation is only noticed on the next loop pass, so a request that
                    // finishes in the same pass as the cancel completes normally.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        logger.Log("UnityWebRequest canceled");
                        // Abort is called before throwing so the in-flight transfer stops instead
                        // of running on after the caller has given up.
                        req.Abort();
                        // This exception is not caught by Fetch, so it reaches the callers of
                        // every PostJson-based method instead of turning into a null result.
                        throw new OperationCanceledException(cancellationToken);
                    }

                    // Task.Yield lets the loop resume on a later continuation instead of spinning
                    // in place while the request runs.
                    await Task.Yield();
                }
            }, parentSpan);
        }

        /// <summary>
        /// Sends a raw JSON string as a POST and returns the parsed T, or default(T) on a
        /// transport, HTTP or parse failure. The timeout of -1 means the request's own timeout is
        /// left untouched.
        /// </summary>
        private static async Task<T> PostJson<T>(
            string tag, string url, string payload,
            ISpan parentSpan = null, CancellationToken cancellationToken = default,
            int timeout = -1, bool debugLog = true)
        {
            Req(tag, url, payload);

            // The using disposes the request when this method ends; awaiting Fetch below rather
            // than returning its task keeps the request alive until the response has been read.
            using var req = UnityWebRequest.Post(url, payload, "application/json");
            req.certificateHandler = new BypassCertHandler();
            // UnityWebRequest.timeout is in seconds, so a caller passing 30 gets a thirty-second
            // limit.
            if (timeout != -1) req.timeout = timeout;

            return await Fetch<T>(tag, req, parentSpan, cancellationToken, debugLog);
        }

        /// <summary>
        /// Serializes body with Json.NET and forwards it to the string overload; no timeout
        /// argument is passed, so these calls keep the request's own timeout.
        /// </summary>
        private static Task<T> PostJson<T, U>(
            string tag, string url, U body,
            ISpan parentSpan = null, CancellationToken cancellationToken = default,
            bool debugLog = true)
        {
            string payload = JsonConvert.SerializeObject(body);
            return PostJson<T>(tag, url, payload, parentSpan, cancellationToken, debugLog: debugLog);
        }

        /// <summary>
        /// Shared send-and-parse step: any failure yields default(T), which is null for reference
        /// types and false for bool, so callers cannot tell a failed call from a server that
        /// returned null or false.
        /// </summary>
        private static async Task<T> Fetch<T>(
            string tag, UnityWebRequest req,
            ISpan parentSpan = null, CancellationToken cancellationToken = default, bool debugLog = true)
        {
            await SendWebRequestInTraceCancellable(req, parentSpan, cancellationToken);

            // Any result other than Success, including connection errors, HTTP error statuses and
            // data processing errors, ends here without reading the body.
            if (req.result != UnityWebRequest.Result.Success)
            {
                // HTTP error responses are logged as errors, while connection and other failures
                // are logged only as warnings.
                logger.Log($"{tag} FAIL {req.responseCode} | {req.error}",
                    req.result == UnityWebRequest.Result.ProtocolError ? LogType.Error : LogType.Warning);
                return default;
            }

            // The body is read as text and can be logged in full below; GetSettingsAsync passes
            // debugLog false to keep its response out of the log.
            string txt = req.downloadHandler.text;
            if (debugLog)
            {
                logger.LogDebug($"{tag} response " + txt);
            }

            try
            {
                // Json.NET returns null for an empty body rather than throwing, so an empty
                // response also yields default for reference types.
                return JsonConvert.DeserializeObject<T>(txt);
            }
            catch (Exception e)
            {
                // Malformed JSON or a shape that does not fit T is logged and turned into default
                // instead of being thrown to the caller.
                logger.LogError($"{tag} parse fail {e.Message}");
                return default;
            }
        }

        // ---------- liveness ping ----------
        /// <summary>Heartbeat ping. Returns true when server reachable.</summary>
        public async Task<bool> PingAsync()
        {
            // This heartbeat is sent with no body, no Req trace, no span and no cancellation,
            // unlike the other calls.
            using var req = new UnityWebRequest(HeartbeatUrl, "POST");
            req.certificateHandler = new BypassCertHandler();

            await req.SendWebRequest();

            // Only a connection error counts as unreachable; an HTTP error status or any other
            // outcome still returns true because the server answered.
            if (req.result == UnityWebRequest.Result.ConnectionError)
            {
                logger.LogWarning("Ping failed to reach the server");
                return false;
            }

            return true;
        }

        // ---------- meetings ----------
#nullable enable
        public async Task<List<EventData>?> GetMeetingsAsync(string email)
        {
            // Discards the request details and returns only the list, which is null on any
            // failure.
            return (await GetMeetingsWithDetailsAsync(email)).Result;
        }
#nullable restore

        /// <summary>
        /// Returns the parsed meeting list alongside the finished request, so callers can inspect
        /// status and error even when the list is null.
        /// </summary>
        public async Task<FetchResult<List<EventData>?>> GetMeetingsWithDetailsAsync(string email)
        {
            // The URL and type id are fixed values sent with every lookup, so only the email
            // address varies between calls.
            var payload = new EmailValidator
            {
                EmailAddress   = email,
                FullUrl        = "https://teams.microsoft.com/l/meetup-join",
                ExternalTypeId = "microsoft"
            };

            string payloadJson = JsonConvert.SerializeObject(payload);
            Req("Meetings", MeetingsUrl, payloadJson);

            // Built by hand with an explicit upload and download handler; the download buffer is
            // needed for the body to be readable below.
            using var req = new UnityWebRequest(MeetingsUrl, "POST")
            {
                uploadHandler     = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(payloadJson)),
                downloadHandler   = new DownloadHandlerBuffer(),
                certificateHandler = new BypassCertHandler()
            };
            req.SetRequestHeader("Content-Type", "application/json");

            // Sent through the plain trace extension, so this call cannot be cancelled by the
            // caller.
            await req.SendWebRequestInTrace();

            if (req.result != UnityWebRequest.Result.Success)
            {
                logger.Log($"Meetings FAIL {req.responseCode} | {req.error}",
                    req.result == UnityWebRequest.Result.ProtocolError ? LogType.Error : LogType.Warning);
                // The request is passed along even on failure so FetchResult can expose its
                // response code and error.
                return new FetchResult<List<EventData>>(null, req);
            }

            List<EventData> list;
            try
            {
                list = JsonConvert.DeserializeObject<List<EventData>>(req.downloadHandler.text);
            }
            catch (Exception e)
            {
                logger.LogError($"Meetings parse fail {e.Message}");
                return new FetchResult<List<EventData>>(null, req);
            }
            // A body of "null" or an empty body parses without error to a null list, which is
            // reported as a failure here rather than treated as zero meetings.
            if (list == null)
            {
                logger.LogError("Meetings FAIL | empty response");
                return new FetchResult<List<EventData>>(null, req);
            }

            logger.Log($"Meetings OK – {list.Count} items");
            // An empty JSON array reaches this point as a valid list with a count of 0.
            return new FetchResult<List<EventData>>(list, req);
        }

        // ---------- evaluation ----------
#nullable enable
        public async Task<List<TinyUserConfidence>?> EvaluateDataAsync(EventData data, bool viewOnly)
        {
            // Null participants are sent as an empty list with a count of 0, so the server always
            // receives an array; Source is a fixed value sent on every call.
            var wrapper = new EvaluateDataPayload
            {
                EmailAddress       = data.EmailAddress,
                Identifier         = data.Identifier,
                FullUrl            = data.FullUrl,
                ExternalTypeId     = data.ExternalTypeId,
                Title              = data.Title,
                Participants       = data.Participants ?? new List<string>(),
                ParticipantCount   = data.Participants?.Count ?? 0,
                ViewOnly           = viewOnly,
                MeetingStartTime   = data.MeetingStartTime,
                MeetingEndTime     = data.MeetingEndTime,
                Source             = 3
            };

            string payload = JsonConvert.SerializeObject(wrapper);
            Req("Eval", EvaluateDataUrl, payload);

            // Unlike Fetch, this path also checks the response code range below and reads the body
            // with JToken so it can accept more than one shape.
            using var req = new UnityWebRequest(EvaluateDataUrl, "POST")
            {
                uploadHandler    = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(payload)),
                downloadHandler  = new DownloadHandlerBuffer(),
                certificateHandler = new BypassCertHandler()
            };
            req.SetRequestHeader("Content-Type", "application/json");

            await req.SendWebRequestInTrace();

            // Both checks must pass: a Success result whose code lies outside 200 to 299 is still
            // treated as a failure and returns null.
            if (req.result != UnityWebRequest.Result.Success || req.responseCode < 200 || req.responseCode > 299)
            {
                logger.Log($"Eval FAIL {req.responseCode} | {req.error}",
                    req.result == UnityWebRequest.Result.ProtocolError ? LogType.Error : LogType.Warning);
                return null;
            }

            string txt = req.downloadHandler.text;
            try
            {
                // Parsing to a JToken first lets the shape decide how the list is read, instead of
                // binding straight to one type.
                var token = JToken.Parse(txt);

                // API may return just a list…
                List<TinyUserConfidence>? participantsData = token.Type switch
                {
                    JTokenType.Array  => token.ToObject<List<TinyUserConfidence>>(),
                    JTokenType.Object => ExtractParticipantsFromObj((JObject)token),
                    _                 => null
                };

                // A JSON scalar, or an object with none of the keys ExtractParticipantsFromObj
                // looks for, ends here.
                if (participantsData == null)
                {
                    // The raw response text is attached to the Sentry event as extra data so the
                    // unexpected shape can be inspected there.
                    SentrySdk.CaptureMessage($"Eval FAIL - invalid participants list (type {token.Type})", scope => { scope.SetExtra("data", txt); }, SentryLevel.Error);
                    logger.LogWarning($"Eval FAIL - invalid participants list (type {token.Type})");
                    return null;
                }

                logger.Log($"Eval OK – {participantsData.Count} participants");
                return participantsData;
            }
            catch (Exception e)
            {
                // Invalid JSON, or an array whose items do not convert, is caught here and
                // reported to Sentry with the raw body, then null is returned.
                SentrySdk.CaptureMessage($"Eval parse fail {e.Message}", scope => { scope.SetExtra("data", txt); }, SentryLevel.Error);
                logger.LogWarning($"Eval parse fail {e.Message}");
                return null;
            }
        }
#nullable restore

        /// <summary>
        /// Reads the participant list from a wrapped object, trying the keys results, then data,
        /// then tinyUserConfidences; the first key present wins even if its value is null or not an
        /// array. The key lookups are case-sensitive, so a key such as Results is not matched.
        /// </summary>
        internal static List<TinyUserConfidence>? ExtractParticipantsFromObj(JObject obj)
        {
            if (obj.TryGetValue("results", out var resultsToken))
                return resultsToken.ToObject<List<TinyUserConfidence>>();

            if (obj.TryGetValue("data", out var dataToken))
                return dataToken.ToObject<List<TinyUserConfidence>>();

            if (obj.TryGetValue("tinyUserConfidences", out var tucToken))
                return tucToken.ToObject<List<TinyUserConfidence>>();

            // fallback – single participant payload
            if (obj["Name"] != null && obj["EmailAddress"] != null)
            {
                // An object such as {"Name": "A", "EmailAddress": "a@x"} with none of the list
                // keys becomes a one-item list; both keys must be present.
                return new List<TinyUserConfidence> { obj.ToObject<TinyUserConfidence>() };
            }

            // Returning null here makes EvaluateDataAsync report the response as an invalid
            // participants list.
            return null;
        }

        /// <summary>
        /// Starts a server-side evaluation of one file and returns its evaluation record, or null
        /// when the call fails or the record has no id.
        /// </summary>
        public async Task<FileEvaluation> StartEvaluateFileAsync(string blobName, string url, FileEvaluationType type, ISpan parentSpan, CancellationToken cancellationToken)
        {
            var payload = new EvaluateFilePayload
            {
                FileName = blobName,
                Url = url,
                FileEvaluationType = type
            };
            
            // A cancelled token makes this throw OperationCanceledException instead of returning
            // null.
            FileEvaluation result = await PostJson<FileEvaluation, EvaluateFilePayload>("StartEvalFile", StartEvaluateFileUrl, payload, parentSpan, cancellationToken);

            if (result == null)
            {
                return null;
            }

            // A response that parses but lacks a FileEvaluationId is rejected, so a non-null
            // return always carries an id.
            if (string.IsNullOrEmpty(result.FileEvaluationId))
            {
                logger.LogError("StartEvalFile FAIL - invalid FileEvaluationId");
                return null;
            }
            
            return result;
        }

        /// <summary>
        /// Fetches results for several evaluation ids in one POST whose body is the JSON array of
        /// ids.
        /// </summary>
        public async Task<FileEvaluationResult[]> GetFileEvaluationResultsAsync(string[] fileEvalIds, ISpan parentSpan, CancellationToken cancellationToken)
        {
            FileEvaluationResult[] result = await PostJson<FileEvaluationResult[], string[]>("GetFileEval", GetFileEvaluationResultsUrl, fileEvalIds, parentSpan, cancellationToken);

            // A null result and an empty array both return null, so callers never receive an empty
            // array from this method.
            if (result == null || result.Length == 0)
            {
                // Only the empty case is logged here, since a null result was already logged by
                // Fetch.
                if (result != null && result.Length == 0)
                {
                    logger.LogError("GetFileEval FAIL - empty response object");
                }
                
                return null;
            }

            return result;
        }

        /// <summary>
        /// The body is a literal empty JSON object, which the server answers with the results for
        /// the current user.
        /// </summary>
        public async Task<FileEvaluationResult[]> GetFileResultsForUserAsync(CancellationToken cancellationToken)
        {
            // No span is passed, so this call is traced without a parent span.
            FileEvaluationResult[] result = await PostJson<FileEvaluationResult[]>("GetFileResults", GetFileResultsByUserUrl, "{}", cancellationToken: cancellationToken);

            if (result == null)
            {
                return null;
            }

            logger.Log($"GetFileResults OK - {result.Length} items");
            return result;
        }

        /// <summary>
        /// Loads the user configuration with a thirty-second request limit, the only call here that
        /// sets one.
        /// </summary>
        public async Task<UserConfig> GetUserConfigAsync(CancellationToken cancellationToken)
        {
            UserConfig result = await PostJson<UserConfig>("GetUserConfig", GetUserConfigUrl, "{}", cancellationToken: cancellationToken, timeout: 30);

            if (result == null)
            {
                return null;
            }

            // Modules is read with a null-conditional, so a config with no modules logs an empty
            // count instead of throwing.
            logger.Log($"GetUserConfig OK - {result.Modules?.Length} modules loaded");
            return result;
        }

        /// <summary>
        /// Returns the file types the server can evaluate, or null on failure; an empty array is
        /// passed through as is.
        /// </summary>
        public async Task<string[]> GetSupportedFileTypesAsync(CancellationToken cancellationToken)
        {
            string[] result = await PostJson<string[]>("GetSupportedFileTypes", GetSupportedFileTypesUrl, "{}", cancellationToken: cancellationToken);

            if (result == null)
            {
                return null;
            }

            logger.Log($"GetSupportedFileTypes OK - {result.Length} types found");
            return result;
        }

        /// <summary>
        /// A null payload is replaced by a default payload object, so the server always receives
        /// the serialized fields of one.
        /// </summary>
        public async Task<NotificationsGetMineResponse> GetNotificationsAsync(NotificationsGetMinePayload payload = null, CancellationToken cancellationToken = default)
        {
            string payloadJson = JsonConvert.SerializeObject(payload ?? new NotificationsGetMinePayload());
            var result = await PostJson<NotificationsGetMineResponse>("GetNotifications", GetNotificationsUrl, payloadJson, cancellationToken: cancellationToken);

            if (result == null)
            {
                return null;
            }

            // The log reads result.Items directly, so a response with no Items value throws here
            // instead of returning.
            logger.Log($"GetNotifications OK - {result.Items.Length} items, {result.TotalCount} total");
            return result;
        }

        /// <summary>
        /// The id is folded into the tag, so every log line for this call names the notification it
        /// asked for.
        /// </summary>
        public async Task<NotificationData> GetNotificationByIdAsync(Guid notificationId, CancellationToken cancellationToken = default)
        {
            string tag = $"GetNotificationById({notificationId})";
            string payloadJson = JsonConvert.SerializeObject(new SingleNotificationPayload { NotificationId = notificationId });
            var result = await PostJson<NotificationData>(tag, GetNotificationByIdUrl, payloadJson, cancellationToken: cancellationToken);

            if (result == null)
            {
                return null;
            }

            logger.Log($"{tag} OK");
            return result;
        }

        /// <summary>
        /// Because failures return default(bool), a failed request and a server answer of false
        /// both come back as false.
        /// </summary>
        public async Task<bool> MarkNotificationAsViewedAsync(Guid notificationId, CancellationToken cancellationToken = default)
        {
            string tag = $"MarkViewed({notificationId})";
            string payloadJson = JsonConvert.SerializeObject(new SingleNotificationPayload { NotificationId = notificationId });
            bool result = await PostJson<bool>(tag, MarkNotificationAsViewedUrl, payloadJson, cancellationToken: cancellationToken);

            // Only a true result is logged, so nothing is logged here when the server answers
            // false.
            if (result)
            {
                logger.Log($"{tag} OK");
            }
            
            return result;
        }

        /// <summary>
        /// Returns the interaction options, or null on failure; an empty array is passed through
        /// and logged as 0 results.
        /// </summary>
        public async Task<string[]> GetInteractionOptionsAsync(CancellationToken cancellationToken = default)
        {
            string[] result = await PostJson<string[]>("GetInteractionOptions", VerifyGetInteractionOptionsUrl, "{}", cancellationToken: cancellationToken);

            if (result != null)
            {
                logger.Log($"GetInteractionOptions OK - {result.Length} results");
            }

            return result;
        }

        /// <summary>
        /// The payload is serialized as given, so a null payload is sent as the JSON literal null.
        /// </summary>
        public async Task<SendVerifyRequestResponse> SendVerifyRequestAsync(SendVerifyRequestPayload payload, CancellationToken cancellationToken = default)
        {
            string payloadJson = JsonConvert.SerializeObject(payload);
            var result = await PostJson<SendVerifyRequestResponse>("SendVerifyRequest", VerifySendRequestUrl, payloadJson, cancellationToken: cancellationToken);

            if (result == null)
            {
                return null;
            }

            logger.Log("SendVerifyRequest OK");
            return result;
        }

        /// <summary>
        /// A non-null return means the server answered and parsed; whether the request passed is
        /// carried in HasIssue and Message.
        /// </summary>
        public async Task<VerifyRequestResponse> VerifyRequestAsync(VerifyRequestPayload payload, CancellationToken cancellationToken = default)
        {
            string payloadJson = JsonConvert.SerializeObject(payload);
            var result = await PostJson<VerifyRequestResponse>("VerifyRequest", VerifyRequestUrl, payloadJson, cancellationToken: cancellationToken);

            if (result == null)
            {
                return null;
            }

            logger.Log($"VerifyRequest response: issue {result.HasIssue}, message \"{result.Message}\"");
            return result;
        }

        // ---------- update status ----------
        public async Task<TinyUserConfidence> UpdateStatusAsync(string userConfidenceId, int flag)
        {
            // The flag is sent as a string and the id under a lowercase key, matching the property
            // names of this anonymous object exactly.
            string payload = JsonConvert.SerializeObject(new
            {
                id     = userConfidenceId,
                Status = flag.ToString()
            });
            
            Req("Status", UpdateStatusUrl, payload);
            
            // Sent through the plain trace extension without cancellation, like the other
            // hand-built requests.
            using var req = new UnityWebRequest(UpdateStatusUrl, "POST")
            {
                uploadHandler    = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(payload)),
                downloadHandler  = new DownloadHandlerBuffer(),
                certificateHandler = new BypassCertHandler()
            };
            req.SetRequestHeader("Content-Type", "application/json");

            await req.SendWebRequestInTrace();

            // A Success result with a status outside 200 to 299 is still treated as a failure
            // here.
            if (req.result != UnityWebRequest.Result.Success ||
                req.responseCode < 200 || req.responseCode > 299)
            {
                logger.Log($"Status FAIL {req.responseCode} | {req.error}",
                    req.result == UnityWebRequest.Result.ProtocolError ? LogType.Error : LogType.Warning);
                return null;
            }

            string txt = req.downloadHandler.text;
            try
            {
                // Parsing via JToken throws on invalid JSON, which the catch turns into null; a
                // JSON null body converts to a null result that is still logged as OK.
                var dto = JToken.Parse(txt).ToObject<TinyUserConfidence>();
                logger.Log("Status OK");
                return dto;
            }
            catch (Exception e)
            {
                logger.LogError($"Status parse fail {e.Message}");
                return null;
            }
        }

        // ---------- admin page ----------
#nullable enable
        public async Task<string?> GetAdminPageAsync()
        {
            // The request body is a fixed JSON object, so every call asks for the same admin page
            // path.
            const string payload = "{\"Data\":\"AdminPage\"}";
            Req("Admin", AdminApiUrl, payload);

            using var req = new UnityWebRequest(AdminApiUrl, "POST")
            {
                uploadHandler    = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(payload)),
                downloadHandler  = new DownloadHandlerBuffer(),
                certificateHandler = new BypassCertHandler()
            };
            req.SetRequestHeader("Content-Type", "application/json");

            await req.SendWebRequestInTrace();

            if (req.result != UnityWebRequest.Result.Success ||
                req.responseCode < 200 || req.responseCode > 299)
            {
                logger.Log($"Admin FAIL {req.responseCode} | {req.error}",
                    req.result == UnityWebRequest.Result.ProtocolError ? LogType.Error : LogType.Warning);
                return null;
            }

            string txt = req.downloadHandler.text;
            try
            {
                var obj  = JObject.Parse(txt);
                // Only the Path property is read; a response without it returns null even though
                // the call succeeded.
                string? p = obj["Path"]?.ToString();
                logger.Log("Admin OK");
                return p;
            }
            catch (Exception e)
            {
                logger.LogWarning($"Admin parse fail {e.Message}");
                return null;
            }
        }
#nullable restore

        // ---------- environment ----------
#nullable enable
        public async Task<string?> GetEnvironmentFromUrlAsync()
        {
            // Derives an environment name from the host of the admin page address, returning null
            // when that address is missing, not absolute or unrecognized.
            string? adminUrl = await GetAdminPageAsync();
            if (string.IsNullOrEmpty(adminUrl)) return null;

            // A relative or malformed path fails here, since only absolute URIs have a host to
            // inspect.
            if (!Uri.TryCreate(adminUrl, UriKind.Absolute, out Uri? uri)) return null;

            string host = uri.Host;
            // The checks run in order, so a host containing both prod and test gives prod; one
            // fixed host name also counts as prod.
            if (host.Contains("prod", StringComparison.OrdinalIgnoreCase) ||
                host == "app.pellano.com") return "prod";
            // For example, a host such as api-test.example.com gives test, and dev.example.com
            // reaches the next check and gives dev.
            if (host.Contains("test", StringComparison.OrdinalIgnoreCase)) return "test";
            if (host.Contains("dev", StringComparison.OrdinalIgnoreCase)) return "dev";
            if (host.Contains("local", StringComparison.OrdinalIgnoreCase)) return "local";

            // A host matching none of the markers is logged as an error and yields null, the same
            // as a failed admin lookup.
            logger.LogError("Could not fetch environment: unknown API host " + host);
            return null;
        }
#nullable restore
        
        /// <summary>
        /// Issues a GET and parses the body as a flat string-to-string map; values that are not
        /// strings or nested objects make parsing fail and return null.
        /// </summary>
        public async Task<Dictionary<string, string>> GetVersionInfoAsync()
        {
            // The empty payload is only logged by Req; the GET request itself carries no body.
            const string payload = "{}";
            Req("Version", VersionInfoUrl, payload);

            // Fetch is called with its defaults, so this request has no span, no cancellation and
            // logs its full response at debug level.
            using var req = UnityWebRequest.Get(VersionInfoUrl);
            req.certificateHandler = new BypassCertHandler();

            return await Fetch<Dictionary<string, string>>("Version", req);
        }
        
        /// <summary>
        /// Reads the current user's details with a GET; failures come back from Fetch as null.
        /// </summary>
        public async Task<UserInfo> GetUserInfoAsync()
        {
            const string payload = "{}";
            Req("UserInfo", UserInfoUrl, payload);

            using var req = UnityWebRequest.Get(UserInfoUrl);
            req.certificateHandler = new BypassCertHandler();
            return await Fetch<UserInfo>("UserInfo", req);
        }

        // ---------- update location ----------
        public async Task<bool> UpdateLocationAsync(IpAddress payload)
        {
            // A null payload is serialized as the JSON literal null and sent as is.
            string payloadJson = JsonConvert.SerializeObject(payload);
            
            Req("Loc", UpdateLocationUrl, payloadJson);
            
            using var req = new UnityWebRequest(UpdateLocationUrl, "POST")
            {
                uploadHandler    = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(payloadJson)),
                downloadHandler  = new DownloadHandlerBuffer(),
                certificateHandler = new BypassCertHandler()
            };
            req.SetRequestHeader("Content-Type", "application/json");

            await req.SendWebRequestInTrace();

            // Success here depends only on the request result, without the separate 200 to 299
            // range check used by some other calls.
            bool ok = req.result == UnityWebRequest.Result.Success;
            
            logger.Log(ok ? "Loc OK" : $"Loc FAIL {req.responseCode}");
            return ok;
        }

        // ---------- ship logs ----------
        public async Task<bool> ShipLogsAsync()
        {
            const string payload = "{}";
            // The Sentry message is captured before the request is sent, so it is recorded even
            // when shipping the logs fails.
            SentrySdk.CaptureMessage("User sent logs", SentryLevel.Info);
            
            Req("Logs", LogsUrl, payload);

            using var req = new UnityWebRequest(LogsUrl, "POST")
            {
                uploadHandler    = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(payload)),
                downloadHandler  = new DownloadHandlerBuffer(),
                certificateHandler = new BypassCertHandler()
            };
            req.SetRequestHeader("Content-Type", "application/json");

            await req.SendWebRequestInTrace();

            // The pattern requires a status from 200 up to 299; any other status is reported as
            // failed even when the result is Success.
            bool success = req.result == UnityWebRequest.Result.Success && req.responseCode is >= 200 and < 300;
            logger.Log(success ? "Logs shipped" : $"Logs FAIL {req.responseCode}");
            return success;
        }

        // ---------- settings ----------
#nullable enable
        public async Task<Dictionary<string, string>?> GetSettingsAsync(CancellationToken cancellationToken = default)
        {
            // debugLog false keeps the settings response out of the debug log, though Req still
            // logs the URL and the empty request body.
            var result = await PostJson<Dictionary<string, string>>("Settings", SettingsUrl, "{}", cancellationToken: cancellationToken, debugLog: false);
            if (result != null)
            {
                logger.Log($"Settings OK ({result.Count} items)");
            }

            return result;
        }
#nullable restore
        
        // ------------------------------------------------------------
        // helper for caller code
        // ------------------------------------------------------------
#nullable enable
        public static string? BuildUserConnectionsUrl(string? adminUrl, string email)
        {
            // A null, empty or whitespace-only admin URL yields null instead of a partial link.
            if (string.IsNullOrWhiteSpace(adminUrl)) return null;
            // A URL that already has a query string gets the new parameters appended with an
            // ampersand instead of a second question mark.
            string joiner = adminUrl.Contains('?') ? "&" : "?";
            string em = Uri.EscapeDataString(email);
            return adminUrl + joiner + "userConnections=true&filteredUserEmailAddress=" + em;
        }
#nullable restore
    }
}
