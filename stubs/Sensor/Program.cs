// Stand-in for the Sensor: the local HTTPS service on localhost:59776, with its pipe pushes and its console.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elrelio.Sensor
{
    public static class Program
    {
        private const int Port = 59776;

        /// <summary>
        /// Arguments: an optional data file (default: data.json beside the program). Environment:
        /// ELRELIO_STATE (certificate folder, default $TMPDIR/elrelio-sensor) and ELRELIO_PIPE_NAME
        /// (the client's pipe name, default "elrelio").
        /// </summary>
        public static void Main(string[] args)
        {
            string dataPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data.json");
            string state = Environment.GetEnvironmentVariable("ELRELIO_STATE") ?? Path.Combine(Path.GetTempPath(), "elrelio-sensor");
            string pipeName = Environment.GetEnvironmentVariable("ELRELIO_PIPE_NAME") ?? "elrelio";

            var data = JObject.Parse(File.ReadAllText(dataPath));
            var pipe = new PipeClient(pipeName);
            var blobs = new BlobStore((string)data["Settings"]["FileBlobStorageContainerName"]);
            var sensor = new Sensor(data, pipe, blobs);
            X509Certificate2 certificate = LoadOrCreateCertificate(state);

            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(o => o.ListenLocalhost(Port, l => l.UseHttps(certificate)));
            var app = builder.Build();
            app.Run(context => Serve(sensor, context));
            app.Start();

            Console.WriteLine($"Sensor stand-in on https://localhost:{Port}/ with data {dataPath}");
            Console.WriteLine($"Trusted certificate in {Path.Combine(state, "trust")}; pipe {pipe.SocketPath}");
            pipe.Start();
            blobs.Start();
            new System.Threading.Thread(() => ReadCommands(sensor)) { IsBackground = true }.Start();
            app.WaitForShutdown();
        }

        private static void ReadCommands(Sensor sensor)
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine(sensor.Command(line.Trim()));
            }
        }

        private static async System.Threading.Tasks.Task Serve(Sensor sensor, HttpContext context)
        {
            if (SentryReceiver.IsEnvelope(context.Request))
            {
                await SentryReceiver.Receive(context);
                return;
            }

            // The body is read as JSON whatever its Content-Type says (raw bodies may come as octet-stream).
            string text = await new StreamReader(context.Request.Body).ReadToEndAsync();
            Reply reply;
            try
            {
                JToken body = text.Trim().Length == 0 ? null : JToken.Parse(text);
                reply = sensor.Handle(context.Request.Method, context.Request.Path.Value, body);
            }
            catch (Exception e)
            {
                reply = new Reply(400, null, "bad request: " + e.Message);
            }

            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path} -> {reply.Status} {reply.Note}");
            context.Response.StatusCode = reply.Status;
            if (reply.Body is string plain)
            {
                context.Response.ContentType = "text/plain";
                await context.Response.WriteAsync(plain);
            }
            else if (reply.Body is byte[] png)
            {
                context.Response.ContentType = "image/png";
                await context.Response.Body.WriteAsync(png);
            }
            else if (reply.Body != null)
            {
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonConvert.SerializeObject(reply.Body));
            }
        }

        /// <summary>
        /// A self-signed CA-style certificate for localhost, made once. Its public part alone is
        /// written to state/trust, the folder a client process adds to SSL_CERT_DIR to trust it.
        /// </summary>
        private static X509Certificate2 LoadOrCreateCertificate(string state)
        {
            string certPath = Path.Combine(state, "trust", "elrelio-sensor.pem");
            string keyPath = Path.Combine(state, "elrelio-sensor.key");
            if (!File.Exists(certPath) || !File.Exists(keyPath))
            {
                using RSA rsa = RSA.Create(2048);
                var request = new CertificateRequest("CN=localhost, O=Elrelio Sensor stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                names.AddIpAddress(IPAddress.IPv6Loopback);
                request.CertificateExtensions.Add(names.Build());
                using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));

                Directory.CreateDirectory(Path.GetDirectoryName(certPath));
                File.WriteAllText(keyPath, rsa.ExportPkcs8PrivateKeyPem());
                File.WriteAllText(certPath, created.ExportCertificatePem());
                Console.WriteLine("Created the certificate " + certPath);
            }

            return X509Certificate2.CreateFromPemFile(certPath, keyPath);
        }
    }

    public sealed class Reply
    {
        public readonly int Status;
        public readonly object Body;
        public readonly string Note;

        public Reply(int status, object body, string note)
        {
            Status = status;
            Body = body;
            Note = note;
        }
    }
}
