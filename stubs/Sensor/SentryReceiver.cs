// Stand-in for an error-reporting server: takes the SDK's envelopes on /api/{projectId}/envelope/ and prints each item.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Elrelio.Sensor
{
    public static class SentryReceiver
    {
        public static bool IsEnvelope(HttpRequest request)
        {
            string[] parts = request.Path.Value.Trim('/').Split('/');
            // Any project id is accepted and no auth key is read, unlike a Sentry server, which
            // rejects envelopes without a valid key for the project.
            return request.Method == "POST" && parts.Length == 3 && parts[0] == "api" && parts[2] == "envelope";
        }

        /// <summary>
        /// An envelope is a header line, then items: a header line and a payload of the header's
        /// "length" bytes, or up to the next newline when it has none.
        /// </summary>
        public static async Task Receive(HttpContext context)
        {
            Stream body = context.Request.Body;
            if (context.Request.Headers.ContentEncoding.ToString().Contains("gzip"))
            {
                body = new GZipStream(body, CompressionMode.Decompress);
            }
            var buffer = new MemoryStream();
            await body.CopyToAsync(buffer);
            byte[] bytes = buffer.ToArray();

            int at = 0;
            JObject header = JObject.Parse(ReadLine(bytes, ref at));
            while (at < bytes.Length)
            {
                string itemLine = ReadLine(bytes, ref at);
                if (itemLine.Trim().Length == 0)
                {
                    continue;
                }
                JObject item = JObject.Parse(itemLine);
                string payload;
                if (item["length"] != null)
                {
                    int length = (int)item["length"];
                    payload = Encoding.UTF8.GetString(bytes, at, length);
                    at += length;
                    ReadLine(bytes, ref at);
                }
                else
                {
                    payload = ReadLine(bytes, ref at);
                }
                Console.WriteLine("[sentry] " + Describe((string)item["type"], payload));
            }

            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(new JObject { ["id"] = header["event_id"] }.ToString(Newtonsoft.Json.Formatting.None));
        }

        private static string ReadLine(byte[] bytes, ref int at)
        {
            int end = Array.IndexOf(bytes, (byte)'\n', at);
            end = end < 0 ? bytes.Length : end;
            string line = Encoding.UTF8.GetString(bytes, at, end - at);
            at = Math.Min(end + 1, bytes.Length);
            return line;
        }

        private static string Describe(string type, string payload)
        {
            if (type != "event" && type != "transaction")
            {
                return type;
            }
            JObject e = JObject.Parse(payload);
            string environment = $"environment={e["environment"]}";
            if (type == "transaction")
            {
                return $"transaction name=\"{e["transaction"]}\" {environment}";
            }
            string text = $"event level={e["level"] ?? "error"} {environment}";
            JToken message = e["logentry"] ?? e["message"];
            if (message != null)
            {
                text += $" message=\"{(message is JObject m ? m["formatted"] ?? m["message"] : message)}\"";
            }
            JToken exception = e["exception"]?["values"]?.LastOrDefault();
            if (exception != null)
            {
                text += $" exception=\"{exception["type"]}: {exception["value"]}\" handled={exception["mechanism"]?["handled"]}";
            }
            return text;
        }
    }
}
