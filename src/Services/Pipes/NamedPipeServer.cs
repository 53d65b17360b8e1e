/*
 * Hosts a line-based message channel on a Unix domain socket, served by one background thread that
 * handles one client at a time. BeginListening starts RunServer, which binds the socket and then
 * loops: it waits for a client and hands it to ServeConnection until the token is cancelled or a
 * wait fails. Received UTF-8 lines go into a concurrent queue that other threads drain through
 * NewMessages, while a per-connection send thread writes lines queued by SendPipeMessage. Dispose
 * cancels the token, shuts down the live connection and joins the thread, and PipeState reports
 * progress to outside pollers.
 */
using System;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Text;
using Elrelio.Client.Services.Logging;

namespace Elrelio.Client.Services.Pipes
{
    public class NamedPipeServer : IDisposable
    {
        /// <summary>
        /// Passing false means no byte order mark is written, so the first line the peer reads
        /// carries no extra prefix.
        /// </summary>
        private static readonly UTF8Encoding pipeEncoding = new UTF8Encoding(false);

        public string PipeName { get; private set; }
        public State PipeState { get; private set; }
        
        private ICustomLogger logger;
        private ConcurrentQueue<string> receiveQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Replaced by a fresh collection at the start of every connection, because the previous
        /// one is completed and disposed when that connection ends.
        /// </summary>
        private BlockingCollection<string> sendQueue = new BlockingCollection<string>();
        private CancellationTokenSource cancellationTokenSource;
        private Thread serverThread;

        private Socket listenSocket;
        /// <summary>
        /// Volatile because the server thread assigns it while Dispose reads it from the caller's
        /// thread to shut the connection down.
        /// </summary>
        private volatile Socket connectionSocket;
        private string socketPath;

        public NamedPipeServer(string pipeName)
        {
            PipeName = pipeName;
            logger = new PrefixedLogger("NamedPipeServer-" + PipeName);
        }

        /// <summary>
        /// Returns at once, because the socket is created on the new thread; PipeState later moves
        /// from Creating to FailedToCreate or WaitingForConnection.
        /// </summary>
        public void BeginListening()
        {
            PipeState = State.Creating;
            cancellationTokenSource = new CancellationTokenSource();
            serverThread = new Thread(() => RunServer(cancellationTokenSource.Token));
            serverThread.Start();
        }

        public bool HasNewMessages => !receiveQueue.IsEmpty;

        /// <summary>
        /// Each access dequeues while it is enumerated, so a message is yielded once, and
        /// enumeration ends only when the queue is empty, including lines added during iteration.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> NewMessages
        {
            get
            {
                while (receiveQueue.TryDequeue(out var message))
                {
                    yield return message;
                }
            }
        }

        /// <summary>
        /// Messages are dropped silently unless a client is connected, and an add to a queue that
        /// is already completed or disposed at connection end is swallowed too.
        /// </summary>
        public void SendPipeMessage(string msg)
        {
            if (PipeState != State.Connected)
                return;

            try
            {
                sendQueue.Add(msg);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// The order matters: cancellation stops the wait loop within one 200 ms poll, and the
        /// shutdown wakes a blocked ReadLine; the token source is disposed only after the thread
        /// that reads its token has ended.
        /// </summary>
        public void Dispose()
        {
            cancellationTokenSource?.Cancel();
            UnblockServerThread();
            serverThread?.Join();
            cancellationTokenSource?.Dispose();
        }

        /// <summary>
        /// Serves clients one after another on the same listening socket and returns to waiting
        /// when a client leaves. The finally block removes the socket file and sets Closed, which
        /// NamedPipeService treats as the signal to rebuild the server.
        /// </summary>
        private void RunServer(CancellationToken cancellationToken)
        {
            if (!TryCreateServer())
            {
                PipeState = State.FailedToCreate;
                return;
            }

            try
            {
                for (;;)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    logger.LogDebug("Named pipe is waiting for a connection...");
                    PipeState = State.WaitingForConnection;

                    Stream connection = null;
                    try
                    {
                        connection = WaitForClient(cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // Shutting down; the connection is null so we leave the loop below.
                    }
                    catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                    {
                        logger.LogDebug($"Stopped waiting for a connection ({ex.GetType().Name}: {ex.Message})");
                        break;
                    }

                    if (connection == null)
                        break;

                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    PipeState = State.Connected;
                    logger.LogDebug("Sensor client connected to named pipe");

                    ServeConnection(connection, cancellationToken);
                }
            }
            finally
            {
                CloseServer();
                PipeState = State.Closed;
                logger.LogDebug("Named pipe closed");
            }
        }

        /// <summary>
        /// Blocks until the client hangs up, the token is cancelled or an I/O error occurs; empty
        /// lines are read but not queued.
        /// </summary>
        private void ServeConnection(Stream connection, CancellationToken cancellationToken)
        {
            sendQueue = new BlockingCollection<string>();
            Thread sendThread = null;
            StreamWriter writer = null;
            int receivedCount = 0;

            try
            {
                using var reader = new StreamReader(connection, pipeEncoding, false, bufferSize: 4096, leaveOpen: true);
                // The writer is disposed only after the send thread is joined, so the two never use it at once.
                writer = new StreamWriter(connection, pipeEncoding, bufferSize: 4096, leaveOpen: true);

                sendThread = new Thread(() => SendThread(writer));
                sendThread.Start();

                // The token is checked only between lines, so a ReadLine waiting on an idle client
                // returns only when the client disconnects or UnblockServerThread shuts the socket
                // down.
                while (!cancellationToken.IsCancellationRequested)
                {
                    var message = reader.ReadLine();

                    // Either the client hung up or the server has stopped driving the pipe.
                    if (message == null)
                        break;

                    if (message.Length > 0)
                    {
                        receiveQueue.Enqueue(message);
                        receivedCount++;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                logger.LogDebug($"Pipe connection ended with {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // Signal the send thread that no further messages are coming, then tear the
                // connection down and wait for the send thread to finish.
                sendQueue.CompleteAdding();
                CloseClientConnection();
                sendThread?.Join();
                writer?.Dispose();
                // Disposed only after the join, since the send thread enumerates this queue until
                // then.
                sendQueue.Dispose();

                logger.LogDebug($"Pipe connection closed after receiving {receivedCount} message(s)");
            }
        }

        /// <summary>
        /// Drains the current sendQueue until CompleteAdding has been called and the queue is
        /// empty. Each message is written as one line and flushed so it leaves at once, null or
        /// empty messages are skipped, and the caught exceptions end the thread quietly.
        /// </summary>
        private void SendThread(StreamWriter writer)
        {
            try
            {
                foreach (var message in sendQueue.GetConsumingEnumerable())
                {
                    if (String.IsNullOrEmpty(message))
                        continue;

                    writer.WriteLine(message);
                    writer.Flush();
                    logger.LogDebug("Pipe server sent " + message);
                }
            }
            catch (ObjectDisposedException) { }
            catch (ArgumentNullException) { }
            catch (IOException) { }
        }

        /// <summary>
        /// Builds the path from the temp directory and the CoreFxPipe_ prefix, which is where .NET
        /// named pipe clients on Unix look for a pipe with this name.
        /// </summary>
        private bool TryCreateServer()
        {
            socketPath = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + PipeName);
            try
            {
                // A leftover file is removed only when nothing answers on it; if another server is
                // listening, the file stays, Bind fails, and the catch reports failure.
                if (File.Exists(socketPath) && !IsAnotherServerListening())
                    File.Delete(socketPath);

                listenSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                listenSocket.Bind(new UnixDomainSocketEndPoint(socketPath));
                listenSocket.Listen(16);
                return true;
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                logger.LogException(ex);
                listenSocket?.Dispose();
                listenSocket = null;
                return false;
            }
        }

        // Connecting to our own path while it is stale will just fail and we then delete it.
        // Connecting while another server is alive keeps us from taking over its socket.
        private bool IsAnotherServerListening()
        {
            try
            {
                using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                socket.Connect(new UnixDomainSocketEndPoint(socketPath));
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Polls with a 200,000 microsecond (200 ms) timeout instead of blocking in Accept, so
        /// cancellation is noticed within about 200 ms; returns null once cancelled.
        /// </summary>
        private Stream WaitForClient(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (listenSocket.Poll(200_000, SelectMode.SelectRead))
                {
                    connectionSocket = listenSocket.Accept();
                    connectionSocket.Blocking = true;
                    // ownsSocket false leaves the socket's lifetime to connectionSocket, which
                    // CloseClientConnection disposes.
                    return new NetworkStream(connectionSocket, ownsSocket: false);
                }
            }

            return null;
        }

        private void CloseClientConnection()
        {
            connectionSocket?.Dispose();
            connectionSocket = null;
        }

        /// <summary>
        /// Also deletes the socket file so the next server finds no stale path; a failed delete is
        /// ignored.
        /// </summary>
        private void CloseServer()
        {
            CloseClientConnection();

            listenSocket?.Dispose();
            listenSocket = null;

            try { File.Delete(socketPath); } catch { }
        }

        /// <summary>
        /// Shutting down both directions ends a pending read on the connection so ServeConnection
        /// leaves its loop; with no client connected there is nothing to wake.
        /// </summary>
        private void UnblockServerThread()
        {
            try
            {
                connectionSocket?.Shutdown(SocketShutdown.Both);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
            }
        }

        public enum State { None, Creating, FailedToCreate, WaitingForConnection, Connected, Closed }
    }
}
