// Stand-in for the Sensor's side of the client's named pipe: one JSON PipeMessage a line on its Unix socket.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Elrelio.Sensor
{
    public sealed class PipeClient
    {
        public static readonly Guid Confidences = new Guid("00000007-0000-0000-0000-000000000001");
        public static readonly Guid FileConfidence = new Guid("00000007-0000-0000-0000-000000000002");
        public static readonly Guid Notification = new Guid("00000007-0000-0000-0000-000000000003");
        public static readonly Guid UnregisteredDevice = new Guid("00000007-0000-0000-0000-000000000004");
        public static readonly Guid OutlookStatus = new Guid("00000007-0000-0000-0000-000000000005");

        /// <summary>
        /// The path where .NET's pipe server (and the client's NamedPipeServer) puts the pipe
        /// "{user}_{pipeName}" on Unix.
        /// </summary>
        public readonly string SocketPath;

        private readonly object gate = new object();
        private Socket socket;

        public PipeClient(string pipeName)
        {
            SocketPath = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + Environment.UserName + "_" + pipeName);
        }

        public void Start()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Connects whenever the client's pipe is there; the client never writes, so a read
        /// returning nothing means it went away.
        /// </summary>
        private void Run()
        {
            var buffer = new byte[256];
            for (;;)
            {
                var connection = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try
                {
                    connection.Connect(new UnixDomainSocketEndPoint(SocketPath));
                }
                catch (SocketException)
                {
                    connection.Dispose();
                    Thread.Sleep(1000);
                    continue;
                }

                Console.WriteLine("pipe: connected to " + SocketPath);
                lock (gate)
                {
                    socket = connection;
                }

                try
                {
                    while (connection.Receive(buffer) > 0)
                    {
                    }
                }
                catch (SocketException)
                {
                }

                lock (gate)
                {
                    socket = null;
                }
                connection.Dispose();
                Console.WriteLine("pipe: the client closed its pipe; reconnecting when it is back");
            }
        }

        /// <summary>Sends one message and says what became of it.</summary>
        public string Send(Guid type, object payload)
        {
            string line = JsonConvert.SerializeObject(new { MessageType = type, Data = JsonConvert.SerializeObject(payload) }) + "\n";
            lock (gate)
            {
                if (socket == null)
                {
                    return "not pushed: no client on the pipe";
                }

                try
                {
                    socket.Send(Encoding.UTF8.GetBytes(line));
                    return "pushed";
                }
                catch (SocketException e)
                {
                    return "not pushed: " + e.Message;
                }
            }
        }
    }
}
