/*
 * Extension helpers that tie UnityWebRequest calls into Sentry tracing and put user details on the
 * Sentry scope. SendWebRequestInTrace opens a transaction, or a child span when a parent is given.
 * It adds trace and baggage headers through SetSentryHeaders and runs the send. It then finishes
 * the span with a status that GetSpanStatus maps from the request's result and response code.
 * ConfigureScopeForUserInfo copies the user ID, email and site ID into the current scope.
 */
using Elrelio.Client.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sentry;
using Sentry.Unity;
using SentrySdk = Sentry.Unity.SentrySdk;
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Elrelio.Client.Services.Sentry
{
    public static class SentryUtility
    {
        // This must be an extension method so that the instance specific result can be pulled
        public static void SetSentryHeaders(this UnityWebRequest req, ISpanData span)
        {
            var traceHeader = span.GetTraceHeader();
            var baggage = SentrySdk.GetBaggage();

            // Headers are added only when both values exist; if either is null, neither header is
            // set.
            if (traceHeader is not null && baggage is not null)
            {
                req.SetRequestHeader("sentry-trace", traceHeader.ToString());
                req.SetRequestHeader("baggage", baggage.ToString());
            }
        }

        public static SpanStatus GetSpanStatus(this UnityWebRequest req)
        {
            switch (req.result)
            {
                case UnityWebRequest.Result.Success:
                    return SpanStatus.Ok;
                case UnityWebRequest.Result.ConnectionError:
                    return SpanStatus.Unavailable;
                // A request still in progress has no outcome yet, so it is reported as a failed
                // precondition.
                case UnityWebRequest.Result.InProgress:
                    return SpanStatus.FailedPrecondition;
                case UnityWebRequest.Result.ProtocolError:
                    switch (req.responseCode)
                    {
                        case 401:
                            return SpanStatus.Unauthenticated;
                        case 403:
                            return SpanStatus.PermissionDenied;
                        case 404:
                            return SpanStatus.NotFound;
                        case 409:
                            return SpanStatus.AlreadyExists;
                        case 429:
                            return SpanStatus.ResourceExhausted;
                        case 501:
                            return SpanStatus.Unimplemented;
                        case 503:
                            return SpanStatus.Unavailable;
                        default:
                            // Unlisted codes fall back by range: 400 gives InvalidArgument, 500
                            // gives InternalError, and anything outside 400 to 599 gives
                            // UnknownError.
                            return req.responseCode >= 400 && req.responseCode < 500
                                    ? SpanStatus.InvalidArgument
                                    : req.responseCode >= 500 && req.responseCode < 600
                                        ? SpanStatus.InternalError
                                        : SpanStatus.UnknownError;
                    }
                default:
                    return SpanStatus.UnknownError;
            }
        }

        public static async Task SendWebRequestInTrace(this UnityWebRequest req, Func<Task> sendActionAsync, ISpan parentSpan = default)
        {
            var displayString = $"{req.method} {req.url}";
            ISpan span = parentSpan is null
                ? SentrySdk.StartTransaction(displayString, "request")
                : parentSpan.StartChild("request", displayString);
            // Headers must be on the request before sendActionAsync sends it, or the server never
            // receives them.
            req.SetSentryHeaders(span);

            try
            {
                await sendActionAsync();
            }
            finally
            {
                // Finishing in finally closes the span even when sending throws, with a status
                // taken from whatever state the request reached.
                span.Finish(req.GetSpanStatus());
            }
        }

        /// <summary>
        /// Default overload whose send action just awaits the request's own SendWebRequest
        /// operation.
        /// </summary>
        public static Task SendWebRequestInTrace(this UnityWebRequest req, ISpan parentSpan = default) =>
            req.SendWebRequestInTrace(async () => await req.SendWebRequest(), parentSpan);

        public static void ConfigureScopeForUserInfo(Data.Shared.UserInfo userInfo)
        {
            SentrySdk.ConfigureScope(s =>
            {
                // A null userInfo sets the ID, email and SiteID to null instead of throwing.
                s.User.Id = userInfo?.UserID.ToString();
                s.User.Email = userInfo?.EmailAddress;
                s.User.Other["SiteID"] = userInfo?.SiteID.ToString();
            });
        }
    }
}
