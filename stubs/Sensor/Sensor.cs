// Stand-in for the Sensor's work: its endpoints and console commands, computed from its data and in-memory state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elrelio.Sensor
{
    public sealed class Sensor
    {
        private static readonly Guid GenericType = new Guid("00000012-0000-0000-0000-000000000001");
        private static readonly Guid VerificationRequestType = new Guid("00000012-0000-0000-0000-000000000002");
        private static readonly Guid VerificationResponseType = new Guid("00000012-0000-0000-0000-000000000003");
        private const int Pending = 1, Verified = 2, Denied = 3, Expired = 4;
        private const int Unprocessed = 1, TimeoutFailure = 2, Processed = 3;

        private readonly JObject data;
        private readonly PipeClient pipe;
        private readonly BlobStore blobs;
        private readonly object gate = new object();

        /// <summary>The directory, then everyone met who is not in it (given the data's unknown answer).</summary>
        private readonly List<JObject> people;
        private readonly List<JObject> notifications = new List<JObject>();
        private readonly List<JObject> sentRequests = new List<JObject>();
        private readonly List<JObject> fileResults = new List<JObject>();
        private readonly List<JToken> locations = new List<JToken>();
        private int shippedLogs;
        private int emailCount;
        /// <summary>Meeting times count from the Sensor's start, so a meeting keeps its times (and key) across refreshes.</summary>
        private readonly DateTime started = DateTime.Now;

        public Sensor(JObject data, PipeClient pipe, BlobStore blobs)
        {
            this.data = data;
            this.pipe = pipe;
            this.blobs = blobs;
            people = data["People"].Select(p => (JObject)p.DeepClone()).ToList();
            // Every meeting participant has a confidence from the start, as the Sensor's own records would.
            foreach (JToken participant in data["Meetings"].SelectMany(m => m["Participants"]))
            {
                Lookup((string)participant);
            }
            foreach (JToken n in data["Notifications"])
            {
                AddNotification(GenericType, (string)n["Title"], (string)n["Message"], null, DateTime.UtcNow.AddMinutes(-(double)n["MinutesAgo"]), (bool)n["Viewed"]);
            }
            foreach (JToken f in data["Files"])
            {
                DateTime when = DateTime.UtcNow.AddMinutes(-(double)f["MinutesAgo"]);
                JObject evaluation = NewEvaluation((string)f["FileName"], "", (int)f["FileEvaluationType"], when);
                Finish(evaluation, Processed, Lookup((string)f["Subject"]), when);
            }
        }

        private string UserEmail => (string)data["User"]["EmailAddress"];

        // ---------- HTTP ----------

        public Reply Handle(string method, string path, JToken body)
        {
            lock (gate)
            {
                ExpireRequests();
                if (method == "GET" && path.StartsWith("/images/"))
                {
                    return ProfileImage(path.Substring("/images/".Length));
                }
                switch (method + " " + path.Trim('/').ToLowerInvariant())
                {
                    case "POST heartbeat":
                        return Ok(true, "");
                    case "GET version":
                        return Ok(data["Version"], "");
                    case "GET userinfo":
                        return Ok(data["User"], UserEmail);
                    case "GET ip":
                        return Ok((string)data["PublicIp"], (string)data["PublicIp"]);
                    case "POST api":
                        return Str(body, "Data") == "AdminPage"
                            ? Ok(new JObject { ["Path"] = data["AdminPage"] }, (string)data["AdminPage"])
                            : new Reply(400, null, "unknown Data " + Str(body, "Data"));
                    case "POST logs":
                        shippedLogs++;
                        return Ok(true, $"logs received ({shippedLogs} so far)");
                    case "POST hermes/api/users/getuserevents":
                        return Meetings();
                    case "POST hermes/api/users/getuserconfig":
                        return Ok(data["UserConfig"], string.Join(",", data["UserConfig"]["Modules"].Select(m => m["Name"])));
                    case "POST hermes/api/sites/getsettings":
                        return Settings();
                    case "POST hermes/api/userconfidence/updatestatus":
                        return UpdateStatus(Str(body, "id"), Str(body, "Status"));
                    case "POST hermes/api/ipaddresses/add":
                        locations.Add(body);
                        return Ok(true, $"{body.ToString(Formatting.None)} ({locations.Count} reports kept)");
                    case "POST hermes/api/notifications/getminetiny":
                        return GetNotifications(body);
                    case "POST hermes/api/notifications/gettinynotificationbyid":
                        JObject found = FindNotification(Str(body, "NotificationId"));
                        return found == null ? new Reply(404, null, "no such notification") : Ok(found, (string)found["Title"]);
                    case "POST hermes/api/notifications/markviewed":
                        JObject viewed = FindNotification(Str(body, "NotificationId"));
                        if (viewed == null)
                        {
                            return new Reply(404, null, "no such notification");
                        }
                        viewed["Viewed"] = true;
                        return Ok(true, (string)viewed["Title"]);
                    case "POST hermes/api/verificationrequests/getinteractionoptions":
                        return Ok(data["InteractionOptions"], "");
                    case "POST hermes/api/verificationrequests/sendrequest":
                        return SendRequest(body);
                    case "POST hermes/api/verificationrequests/verifyrequest":
                        return VerifyRequest(Str(body, "VerificationRequestId"), (bool)body["IsThisYou"]);
                    case "POST hermes/api/fileevaluations/getresultsbyuser":
                        return Ok(new JArray(fileResults), $"{fileResults.Count} results");
                    case "POST ares/api/signatures/evaluatetinydata":
                        return Evaluate(body);
                    case "POST ares/api/signatures/getsupportedfiletypes":
                        return Ok(data["SupportedFileTypes"], "");
                    case "POST ares/api/signatures/startevaluatetinyfile":
                        return StartFileEvaluation(body);
                    case "POST ares/api/signatures/getfileevaluationresults":
                        var ids = body.Select(t => (string)t).ToList();
                        var results = fileResults.Where(r => ids.Contains((string)r["FileEvaluation"]["FileEvaluationId"])).ToList();
                        return Ok(new JArray(results), string.Join(", ", results.Select(r => r["FileEvaluation"]["FileEvaluationId"] + ": status " + r["FileEvaluation"]["Status"])));
                    default:
                        return new Reply(404, null, "no such endpoint");
                }
            }
        }

        /// <summary>A directory person's picture at images/{UserId}.png, in a colour of their own.</summary>
        private Reply ProfileImage(string file)
        {
            JToken person = data["People"].FirstOrDefault(p => (string)p["UserId"] + ".png" == file);
            if (person == null)
            {
                return new Reply(404, null, "no such image");
            }
            byte[] colour = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(file));
            return Ok(Png.Solid(64, 64, colour[0], colour[1], colour[2]), (string)person["EmailAddress"]);
        }

        private static Reply Ok(object body, string note)
        {
            return new Reply(200, body, note);
        }

        private static string Str(JToken body, string name)
        {
            return (body as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase)?.ToString();
        }

        /// <summary>
        /// Times are given relative to the Sensor's start and kept within their day (today plus
        /// Day), so the meeting in progress and the one later today stay today at any hour.
        /// </summary>
        private Reply Meetings()
        {
            var meetings = new JArray();
            foreach (JToken m in data["Meetings"])
            {
                DateTime day = DateTime.Today.AddDays((int)m["Day"]);
                DateTime start = started.AddDays((int)m["Day"]).AddMinutes((double)m["StartMinutes"]);
                start = start < day ? day : start > day.AddMinutes(1439) ? day.AddMinutes(1439) : start;
                meetings.Add(new JObject
                {
                    ["Identifier"] = m["Identifier"],
                    ["Title"] = m["Title"],
                    ["FullUrl"] = m["FullUrl"],
                    ["EmailAddress"] = UserEmail,
                    ["ExternalTypeId"] = "microsoft",
                    ["StartTimeUtc"] = start.ToUniversalTime(),
                    ["EndTimeUtc"] = start.AddMinutes((double)m["Minutes"]).ToUniversalTime(),
                    ["Participants"] = m["Participants"],
                    ["ParticipantCount"] = m["Participants"].Count()
                });
            }
            return Ok(meetings, $"{meetings.Count} meetings");
        }

        private Reply Settings()
        {
            var settings = (JObject)data["Settings"].DeepClone();
            settings["FileBlobStorageBaseUrl"] = blobs.BaseUrl;
            settings["FileBlobStorageSasToken"] = blobs.SasToken();
            return Ok(settings, blobs.BaseUrl + blobs.ContainerName);
        }

        /// <summary>A copy of the person with this address; someone new gets the data's unknown answer.</summary>
        private JObject Lookup(string email)
        {
            JObject person = people.FirstOrDefault(p => string.Equals((string)p["EmailAddress"], email, StringComparison.OrdinalIgnoreCase));
            if (person == null)
            {
                person = (JObject)data["Unknown"].DeepClone();
                person["Name"] = email;
                person["EmailAddress"] = email;
                // Ids from the address, so they stay the same when the Sensor restarts.
                person["UserId"] = IdOf("user " + email).ToString();
                person["UserConfidenceId"] = IdOf("confidence " + email).ToString();
                people.Add(person);
            }
            return (JObject)person.DeepClone();
        }

        private static Guid IdOf(string text)
        {
            return new Guid(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text.ToLowerInvariant())));
        }

        private Reply Evaluate(JToken body)
        {
            var result = new JArray();
            foreach (JToken email in body["Participants"])
            {
                JObject person = Lookup((string)email);
                person["EventId"] = Str(body, "Identifier");
                person["EventName"] = Str(body, "Title");
                result.Add(person);
            }
            return Ok(result, Str(body, "Title") + ": " + string.Join(", ", result.Select(p => $"{p["EmailAddress"]} {p["Status"]}")));
        }

        private Reply UpdateStatus(string userConfidenceId, string flag)
        {
            JObject person = people.FirstOrDefault(p => (string)p["UserConfidenceId"] == userConfidenceId);
            if (person == null)
            {
                return new Reply(404, null, "no such user confidence " + userConfidenceId);
            }
            person["UserFlags"] = long.Parse(flag);
            // The user's override decides the status: 1 trusted (green), 2 suspicious (red).
            JToken status = data["Overrides"][flag];
            if (status != null)
            {
                person.Merge(status);
            }
            return Ok(person, $"{person["EmailAddress"]} flags {flag} {person["Status"]}");
        }

        // ---------- notifications and verification ----------

        private JObject AddNotification(Guid type, string title, string message, JObject verifyData, DateTime created, bool viewed)
        {
            var notification = new JObject
            {
                ["NotificationId"] = Guid.NewGuid(),
                ["Title"] = title,
                ["Message"] = message,
                ["CreateDate"] = created,
                ["NotificationType"] = type,
                ["NotificationData"] = verifyData?.ToString(Formatting.None),
                ["Viewed"] = viewed
            };
            notifications.Add(notification);
            return notification;
        }

        private JObject FindNotification(string id)
        {
            return notifications.FirstOrDefault(n => (string)n["NotificationId"] == id);
        }

        private Reply GetNotifications(JToken body)
        {
            int size = (int?)body?["PageSize"] ?? 25;
            int page = (int?)body?["Page"] ?? 1;
            bool includeViewed = (bool?)body?["IncludeViewed"] ?? true;
            var matching = notifications.Where(n => includeViewed || !(bool)n["Viewed"]).OrderByDescending(n => (DateTime)n["CreateDate"]).ToList();
            var items = new JArray(matching.Skip((page - 1) * size).Take(size));
            return Ok(new JObject { ["Items"] = items, ["TotalCount"] = matching.Count }, $"{items.Count} of {matching.Count}");
        }

        private static JObject VerifyData(JObject notification)
        {
            string json = (string)notification["NotificationData"];
            return json == null ? null : JObject.Parse(json);
        }

        /// <summary>Pending requests to this user past their expiry become expired.</summary>
        private void ExpireRequests()
        {
            foreach (JObject n in notifications)
            {
                JObject verify = VerifyData(n);
                if (verify != null && (int)verify["VerificationStatus"] == Pending && (DateTime)verify["VerificationExpiresAt"] < DateTime.UtcNow)
                {
                    verify["VerificationStatus"] = Expired;
                    verify["StatusText"] = "Expired";
                    n["NotificationData"] = verify.ToString(Formatting.None);
                }
            }
        }

        private Reply SendRequest(JToken body)
        {
            JToken verifier = data["People"].FirstOrDefault(p => (string)p["UserId"] == Str(body, "VerifierUserId"));
            if (verifier == null)
            {
                return new Reply(400, null, "the verifier is not in the directory");
            }
            var request = (JObject)body.DeepClone();
            request["VerificationRequestId"] = Guid.NewGuid();
            request["CreateDate"] = DateTime.UtcNow;
            sentRequests.Add(request);
            return Ok(new JObject { ["VerificationRequestId"] = request["VerificationRequestId"] },
                $"request {sentRequests.Count}: asked {verifier["EmailAddress"]} to verify ({request["InteractionType"]}: \"{request["Note"]}\"), id {request["VerificationRequestId"]}");
        }

        private Reply VerifyRequest(string requestId, bool isThisYou)
        {
            JObject notification = notifications.FirstOrDefault(n => (string)VerifyData(n)?["VerificationRequestId"] == requestId);
            JObject verify = notification == null ? null : VerifyData(notification);
            if (verify == null || (int)verify["VerificationStatus"] != Pending)
            {
                string issue = verify == null ? "This verification request is unknown." :
                    (int)verify["VerificationStatus"] == Expired ? "This verification request has expired." : "This verification request was already answered.";
                return Ok(new JObject { ["HasIssue"] = true, ["Message"] = issue }, issue);
            }
            verify["VerificationStatus"] = isThisYou ? Verified : Denied;
            verify["StatusText"] = isThisYou ? "Verified" : "Denied";
            notification["NotificationData"] = verify.ToString(Formatting.None);
            notification["Viewed"] = true;
            // The outcome comes back to the user as a response notification, as the result popup shows it.
            string with = $"the {((string)verify["InteractionType"]).ToLowerInvariant()} with {verify["RequestedByUser"]["FullName"]}";
            JObject outcome = AddNotification(VerificationResponseType, isThisYou ? "Verification confirmed" : "Verification denied",
                isThisYou ? $"You confirmed {with} was you." : $"You said {with} was not you. Your administrator has been told.", verify, DateTime.UtcNow, false);
            return Ok(new JObject { ["HasIssue"] = false, ["Message"] = "", ["VerificationRequestNotification"] = notification },
                $"request {requestId} {verify["StatusText"]}; response notification {outcome["NotificationId"]}: {pipe.Send(PipeClient.Notification, outcome)}");
        }

        // ---------- files ----------

        private JObject NewEvaluation(string fileName, string url, int type, DateTime when)
        {
            string id = Guid.NewGuid().ToString();
            var evaluation = new JObject
            {
                ["Id"] = id,
                ["FileEvaluationId"] = id,
                ["FileName"] = fileName,
                ["Url"] = url,
                ["FileEvaluationType"] = type,
                ["Deleted"] = false,
                ["Status"] = Unprocessed,
                ["CreateDate"] = when,
                ["UpdateDate"] = when,
                ["LastUpdateDate"] = when
            };
            fileResults.Add(new JObject { ["FileEvaluation"] = evaluation, ["UserConfidences"] = null });
            return evaluation;
        }

        private JObject Finish(JObject evaluation, int status, JObject confidence, DateTime when)
        {
            JObject result = fileResults.First(r => r["FileEvaluation"] == evaluation);
            evaluation["Status"] = status;
            evaluation["UpdateDate"] = when;
            evaluation["LastUpdateDate"] = when;
            if (confidence != null)
            {
                confidence["FileEvaluationId"] = evaluation["FileEvaluationId"];
                evaluation["UserConfidences"] = new JArray(confidence);
                result["UserConfidences"] = new JArray(confidence);
            }
            return result;
        }

        private Reply StartFileEvaluation(JToken body)
        {
            string url = Str(body, "Url");
            if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                return new Reply(400, null, "no blob URL");
            }
            JObject evaluation = NewEvaluation(Str(body, "FileName"), url, (int)body["FileEvaluationType"], DateTime.UtcNow);
            Task.Run(() => EvaluateFileAsync(evaluation, url));
            return Ok(evaluation, $"{evaluation["FileEvaluationId"]} for {evaluation["FileName"]}");
        }

        /// <summary>
        /// Reads the blob back from Azurite. Its verdict is the first person of the directory whose
        /// address the file contains, else the unknown answer; an unreadable blob times out.
        /// </summary>
        private async Task EvaluateFileAsync(JObject evaluation, string url)
        {
            await Task.Delay(TimeSpan.FromSeconds((double)data["FileEvaluationSeconds"]));
            byte[] content = null;
            try
            {
                content = await blobs.ReadAsync(url);
            }
            catch (Exception e)
            {
                Console.WriteLine("blobs: could not read " + evaluation["FileName"] + ": " + e.Message.Split('\n')[0]);
            }

            lock (gate)
            {
                JObject confidence = null;
                if (content != null)
                {
                    string text = Encoding.Latin1.GetString(content);
                    JToken match = data["People"].FirstOrDefault(p => text.Contains((string)p["EmailAddress"], StringComparison.OrdinalIgnoreCase));
                    confidence = match != null ? Lookup((string)match["EmailAddress"]) : (JObject)data["Unknown"].DeepClone();
                    confidence["Name"] ??= evaluation["FileName"];
                }
                JObject result = Finish(evaluation, content != null ? Processed : TimeoutFailure, confidence, DateTime.UtcNow);
                string verdict = confidence == null ? "timed out" : $"{confidence["Name"]} {confidence["Status"]}";
                Console.WriteLine($"file {evaluation["FileEvaluationId"]} ({content?.Length ?? 0} bytes): {verdict}; FileConfidence {pipe.Send(PipeClient.FileConfidence, result)}");
            }
        }

        // ---------- console: what other parties do ----------

        public string Command(string line)
        {
            string[] parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            lock (gate)
            {
                switch (parts.FirstOrDefault())
                {
                    case null:
                        return "";
                    case "email" when arg.Length > 0:
                        string[] email = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                        return Email(email[0], email.Length > 1 ? double.Parse(email[1]) : (double)data["EmailEvaluationSeconds"]);
                    case "outlook" when arg.Length > 0:
                        return "OutlookStatus " + arg + ": " + pipe.Send(PipeClient.OutlookStatus, new { Status = arg });
                    case "verify" when arg.Length > 0:
                        return Verify(arg);
                    case "notify" when arg.Length > 0:
                        string[] text = arg.Split('|', 2);
                        JObject n = AddNotification(GenericType, text[0].Trim(), text.Length > 1 ? text[1].Trim() : "", null, DateTime.UtcNow, false);
                        return $"notification {n["NotificationId"]} \"{n["Title"]}\": {pipe.Send(PipeClient.Notification, n)}";
                    case "unregistered":
                        var device = new { DeviceID = (string)data["User"]["DeviceID"], DeviceName = (string)data["User"]["DeviceName"] };
                        return "UnregisteredDevice: " + pipe.Send(PipeClient.UnregisteredDevice, device);
                    default:
                        return (parts[0] == "help" ? "" : $"not a command: {line}\n") + "commands:\n" +
                            "  email <sender address> [s]   an e-mail from this sender is opened in Outlook (its result in s seconds)\n" +
                            "  outlook <status>             Outlook's add-in reports its status\n" +
                            "  verify <address> [minutes] [type]  a colleague asks this user to verify an interaction (expiring in minutes)\n" +
                            "  notify <title> [| message]   a new notification for this user\n" +
                            "  unregistered                 this device is not registered\n" +
                            "  help";
                }
            }
        }

        /// <summary>Outlook selected an e-mail: first the empty answer (loading), then the sender's result.</summary>
        private string Email(string sender, double seconds)
        {
            var request = new JObject
            {
                ["Identifier"] = "email-" + ++emailCount,
                ["Title"] = "E-mail from " + sender,
                ["EmailAddress"] = UserEmail,
                ["ExternalTypeId"] = "outlook",
                ["Participants"] = new JArray(sender),
                ["ParticipantCount"] = 1
            };
            JObject person = Lookup(sender);
            person["EventId"] = request["Identifier"];
            string first = pipe.Send(PipeClient.Confidences, new { Request = request, Response = (string)null });
            Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ =>
            {
                string response = new JArray(person).ToString(Formatting.None);
                Console.WriteLine($"{request["Identifier"]}: {sender} {person["Status"]}; Confidences {pipe.Send(PipeClient.Confidences, new { Request = request, Response = response })}");
            });
            return $"{request["Identifier"]}: e-mail from {sender} selected; Confidences (loading) {first}";
        }

        /// <summary>A colleague's verification request for this user, arriving as a notification.</summary>
        private string Verify(string arg)
        {
            string[] words = arg.Split(' ', 3);
            JObject from = Lookup(words[0]);
            double minutes = (double)data["VerificationMinutes"];
            if (words.Length > 1 && double.TryParse(words[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double given))
            {
                minutes = given;
                words = words.Where((_, i) => i != 1).ToArray();
            }
            string interaction = words.Length > 1 ? string.Join(" ", words.Skip(1)) : (string)data["InteractionOptions"][0];
            var verify = new JObject
            {
                ["VerificationRequestId"] = Guid.NewGuid(),
                ["InteractionType"] = interaction,
                ["VerificationStatus"] = Pending,
                ["RequestedByUser"] = new JObject { ["UserId"] = from["UserId"], ["FullName"] = from["Name"], ["EmailAddress"] = from["EmailAddress"] },
                ["VerificationExpiresAt"] = DateTime.UtcNow.AddMinutes(minutes),
                ["Note"] = "",
                ["StatusText"] = "Pending"
            };
            JObject n = AddNotification(VerificationRequestType, "Verification request",
                $"{from["Name"]} asks you to confirm the {interaction.ToLowerInvariant()} was with you", verify, DateTime.UtcNow, false);
            return $"verification request {verify["VerificationRequestId"]} from {from["EmailAddress"]} (notification {n["NotificationId"]}): {pipe.Send(PipeClient.Notification, n)}";
        }
    }
}
