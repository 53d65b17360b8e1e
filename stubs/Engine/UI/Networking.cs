// Stand-in for Unity's UnityWebRequest and its handlers, over System.Net.Http (requests run on the thread pool).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Unity.Collections;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbCREATE = "CREATE";
        public const string kHttpVerbDELETE = "DELETE";

        private readonly object sync = new object();
        private readonly List<KeyValuePair<string, string>> requestHeaders = new List<KeyValuePair<string, string>>();
        private readonly Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource cancellation;
        private bool sent;
        private volatile bool done;
        private bool aborted;
        private Result currentResult = Result.InProgress;
        private long currentResponseCode;
        private string currentError;
        private long uploadTotal = -1;
        private long uploadSent;
        private long downloadTotal = -1;
        private long downloadReceived;

        public UnityWebRequest()
        {
        }

        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }

        public string method { get; set; } = kHttpVerbGET;

        /// <summary>Seconds before the request fails with "Request timeout"; 0 means no limit.</summary>
        public int timeout { get; set; }

        public int redirectLimit { get; set; } = 32;

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        /// <summary>When set, it alone decides whether the server's certificate is accepted.</summary>
        public CertificateHandler certificateHandler { get; set; }

        public bool disposeCertificateHandlerOnDispose { get; set; } = true;

        public bool disposeDownloadHandlerOnDispose { get; set; } = true;

        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        public bool isDone => done;

        public Result result
        {
            get
            {
                lock (sync)
                {
                    return currentResult;
                }
            }
        }

        public long responseCode
        {
            get
            {
                lock (sync)
                {
                    return currentResponseCode;
                }
            }
        }

        public string error
        {
            get
            {
                lock (sync)
                {
                    return currentError;
                }
            }
        }

        public float uploadProgress
        {
            get
            {
                if (done)
                {
                    return 1f;
                }
                long total = Interlocked.Read(ref uploadTotal);
                return total > 0 ? (float)Interlocked.Read(ref uploadSent) / total : 0f;
            }
        }

        public float downloadProgress
        {
            get
            {
                if (done)
                {
                    return 1f;
                }
                long total = Interlocked.Read(ref downloadTotal);
                return total > 0 ? (float)Interlocked.Read(ref downloadReceived) / total : 0f;
            }
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        }

        public static UnityWebRequest Head(Uri uri)
        {
            return new UnityWebRequest(uri.AbsoluteUri, kHttpVerbHEAD);
        }

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            UploadHandlerRaw upload = new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? string.Empty)) { contentType = contentType };
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
        }

        public void SetRequestHeader(string name, string value)
        {
            // Unlike Unity, which throws when a header is set after the request has been sent,
            // this stub checks only the name.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Cannot set a request header with a null or empty name");
            }
            requestHeaders.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            requestHeaders.Add(new KeyValuePair<string, string>(name, value ?? string.Empty));
        }

        public string GetResponseHeader(string name)
        {
            lock (sync)
            {
                return responseHeaders.TryGetValue(name, out string value) ? value : null;
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            lock (sync)
            {
                if (sent)
                {
                    throw new InvalidOperationException("UnityWebRequest has already been sent; it cannot be sent again");
                }
                sent = true;
                cancellation = new CancellationTokenSource();
                if (timeout > 0)
                {
                    cancellation.CancelAfter(TimeSpan.FromSeconds(timeout));
                }
            }
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation(this);
            CancellationToken token = cancellation.Token;
            Task.Run(() => RunAsync(token));
            return operation;
        }

        /// <summary>Stops the request: it is done at once with ConnectionError and "Request aborted".</summary>
        public void Abort()
        {
            lock (sync)
            {
                if (!sent || done)
                {
                    return;
                }
                aborted = true;
            }
            Finish(Result.ConnectionError, "Request aborted");
            cancellation.Cancel();
        }

        private void Finish(Result finalResult, string finalError)
        {
            lock (sync)
            {
                if (done)
                {
                    return;
                }
                currentResult = finalResult;
                currentError = finalError;
                done = true;
            }
        }

        private async Task RunAsync(CancellationToken token)
        {
            try
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.IsFile)
                {
                    // A local file: read as it is; a missing one cannot be reached.
                    if (!File.Exists(uri.LocalPath))
                    {
                        Finish(Result.ConnectionError, "Cannot connect to destination host");
                        return;
                    }
                    lock (sync)
                    {
                        currentResponseCode = 200;
                    }
                    string fileError = downloadHandler?.Receive(await File.ReadAllBytesAsync(uri.LocalPath, token), null);
                    Finish(fileError == null ? Result.Success : Result.DataProcessingError,
                        fileError == null ? null : "Data Processing Error, see Download Handler error");
                    return;
                }
                using SocketsHttpHandler handler = new SocketsHttpHandler
                {
                    AllowAutoRedirect = redirectLimit > 0,
                    MaxAutomaticRedirections = Math.Max(1, redirectLimit)
                };
                CertificateHandler certificates = certificateHandler;
                if (certificates != null)
                {
                    handler.SslOptions.RemoteCertificateValidationCallback =
                        (sender, certificate, chain, errors) => certificate != null && certificates.ValidateCertificateData(certificate.GetRawCertData());
                }
                using HttpClient client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
                using HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);

                string contentType = null;
                foreach (KeyValuePair<string, string> header in requestHeaders)
                {
                    if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        contentType = header.Value;
                    }
                    else
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                if (uploadHandler != null)
                {
                    Stream body = uploadHandler.OpenStream();
                    Interlocked.Exchange(ref uploadTotal, body.Length);
                    request.Content = new ProgressContent(body, sentBytes => Interlocked.Exchange(ref uploadSent, sentBytes));
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType ?? uploadHandler.contentType ?? "application/octet-stream");
                }

                using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                int code = (int)response.StatusCode;
                lock (sync)
                {
                    currentResponseCode = code;
                    foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers)
                    {
                        responseHeaders[header.Key] = string.Join(", ", header.Value);
                    }
                    foreach (KeyValuePair<string, IEnumerable<string>> header in response.Content.Headers)
                    {
                        responseHeaders[header.Key] = string.Join(", ", header.Value);
                    }
                }
                Interlocked.Exchange(ref downloadTotal, response.Content.Headers.ContentLength ?? -1);

                MemoryStream received = new MemoryStream();
                using (Stream stream = await response.Content.ReadAsStreamAsync(token))
                {
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        received.Write(buffer, 0, read);
                        Interlocked.Add(ref downloadReceived, read);
                    }
                }

                string handlerError = downloadHandler?.Receive(received.ToArray(), response.Content.Headers.ContentType);
                if (code >= 400)
                {
                    string reason = string.IsNullOrEmpty(response.ReasonPhrase) ? ((HttpStatusCode)code).ToString() : response.ReasonPhrase;
                    Finish(Result.ProtocolError, $"HTTP/1.1 {code} {reason}");
                }
                else if (handlerError != null)
                {
                    Finish(Result.DataProcessingError, "Data Processing Error, see Download Handler error");
                }
                else
                {
                    Finish(Result.Success, null);
                }
            }
            catch (OperationCanceledException)
            {
                Finish(Result.ConnectionError, aborted ? "Request aborted" : "Request timeout");
            }
            catch (HttpRequestException e)
            {
                Finish(Result.ConnectionError, e.HttpRequestError switch
                {
                    HttpRequestError.NameResolutionError => "Cannot resolve destination host",
                    HttpRequestError.ConnectionError => "Cannot connect to destination host",
                    HttpRequestError.SecureConnectionError => "Unable to complete SSL connection",
                    HttpRequestError.ResponseEnded => "Received no data in response",
                    _ => "Unknown Error"
                });
            }
            catch (Exception e)
            {
                Finish(Result.ConnectionError, e.Message);
            }
        }

        public void Dispose()
        {
            if (sent && !done)
            {
                Abort();
            }
            if (disposeCertificateHandlerOnDispose)
            {
                certificateHandler?.Dispose();
            }
            if (disposeDownloadHandlerOnDispose)
            {
                downloadHandler?.Dispose();
            }
            if (disposeUploadHandlerOnDispose)
            {
                uploadHandler?.Dispose();
            }
        }

        /// <summary>A request body that reports how many bytes have gone out.</summary>
        private sealed class ProgressContent : HttpContent
        {
            private readonly Stream body;
            private readonly Action<long> report;

            public ProgressContent(Stream body, Action<long> report)
            {
                this.body = body;
                this.report = report;
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                byte[] buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await stream.WriteAsync(buffer, 0, read);
                    total += read;
                    report(total);
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                length = body.Length;
                return true;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    body.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }

        public override bool isDone => webRequest.isDone;

        /// <summary>The upload's progress while the body goes out, then the download's.</summary>
        public override float progress
        {
            get
            {
                if (webRequest.isDone)
                {
                    return 1f;
                }
                return webRequest.uploadHandler != null && webRequest.uploadProgress < 1f ? webRequest.uploadProgress : webRequest.downloadProgress;
            }
        }
    }

    public class CertificateHandler : IDisposable
    {
        /// <summary>Gets the server certificate (DER bytes) and says whether to trust it.</summary>
        protected virtual bool ValidateCertificate(byte[] certificateData)
        {
            return false;
        }

        internal bool ValidateCertificateData(byte[] certificateData)
        {
            return ValidateCertificate(certificateData);
        }

        public void Dispose()
        {
        }
    }

    public abstract class UploadHandler : IDisposable
    {
        public string contentType { get; set; }

        /// <summary>The body, opened when the request is sent.</summary>
        internal abstract Stream OpenStream();

        public virtual void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        private readonly byte[] payload;

        public UploadHandlerRaw(byte[] data)
        {
            payload = data ?? Array.Empty<byte>();
        }

        public byte[] data => payload;

        internal override Stream OpenStream()
        {
            return new MemoryStream(payload, false);
        }
    }

    public sealed class UploadHandlerFile : UploadHandler
    {
        private readonly string path;

        public UploadHandlerFile(string filePath)
        {
            path = filePath;
        }

        internal override Stream OpenStream()
        {
            return File.OpenRead(path);
        }
    }

    public abstract class DownloadHandler : IDisposable
    {
        private byte[] received;
        private string charset;
        private volatile bool complete;

        public bool isDone => complete;

        public string error { get; private set; }

        public byte[] data => received;

        public NativeArray<byte>.ReadOnly nativeData
        {
            get
            {
                byte[] bytes = received ?? Array.Empty<byte>();
                return new NativeArray<byte>.ReadOnly(bytes, bytes.Length);
            }
        }

        /// <summary>The body as text, in the charset the server named (UTF-8 otherwise).</summary>
        public string text
        {
            get
            {
                if (received == null)
                {
                    return null;
                }
                Encoding encoding = Encoding.UTF8;
                if (!string.IsNullOrEmpty(charset))
                {
                    try
                    {
                        encoding = Encoding.GetEncoding(charset.Trim('"'));
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                return encoding.GetString(received);
            }
        }

        /// <summary>Takes the whole body (on the request's thread); returns an error text when it cannot use it.</summary>
        internal string Receive(byte[] body, MediaTypeHeaderValue contentType)
        {
            received = body;
            charset = contentType?.CharSet;
            error = Process(body);
            complete = true;
            return error;
        }

        private protected virtual string Process(byte[] body)
        {
            return null;
        }

        public virtual void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public struct DownloadedTextureParams
    {
        public bool mipmapChain { readonly get; set; }
        public bool readable { readonly get; set; }

        public static DownloadedTextureParams Default => new DownloadedTextureParams { mipmapChain = true, readable = false };
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private readonly DownloadedTextureParams parameters;
        private Texture2D decoded;

        public DownloadHandlerTexture() : this(DownloadedTextureParams.Default)
        {
        }

        public DownloadHandlerTexture(bool readable) : this(new DownloadedTextureParams { mipmapChain = true, readable = readable })
        {
        }

        public DownloadHandlerTexture(DownloadedTextureParams parameters)
        {
            this.parameters = parameters;
        }

        // Only checks that the body is an image; the texture is made when first read, on the main thread.
        private protected override string Process(byte[] body)
        {
            using SKData encoded = SKData.CreateCopy(body);
            using SKCodec codec = SKCodec.Create(encoded);
            return codec == null ? "Failed to decode the downloaded image" : null;
        }

        public Texture2D texture
        {
            get
            {
                if (decoded == null && isDone && error == null && data != null)
                {
                    Texture2D result = new Texture2D(2, 2, TextureFormat.RGBA32, parameters.mipmapChain);
                    if (result.LoadImage(data, !parameters.readable))
                    {
                        decoded = result;
                    }
                }
                return decoded;
            }
        }

        public static Texture2D GetContent(UnityWebRequest www)
        {
            return (www.downloadHandler as DownloadHandlerTexture)?.texture;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(Uri uri, DownloadedTextureParams parameters)
        {
            return new UnityWebRequest(uri.AbsoluteUri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(parameters), null);
        }
    }
}
