/*
 * Keeps one NamedPipeServer alive as a Unity component, drains its received lines every frame as
 * PipeMessage JSON for OnMessage listeners, and rebuilds the server when it closes or fails to
 * bind. After a failed bind, the next attempt waits until 15 seconds after the previous creation;
 * after a normal close, a new server is built on the next frame.
 */
using System;
using Elrelio.Client.Services.Logging;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;

namespace Elrelio.Client.Services.Pipes
{
    public class NamedPipeService : MonoBehaviour
    {
        private static ICustomLogger logger = new PrefixedLogger("NamedPipeService");

        [SerializeField] private string pipeName;
        public UnityEvent<PipeMessage> OnMessage;
        
        public static NamedPipeService Instance { get; private set; }
        public NamedPipeServer Pipe { get; private set; }
        public bool DidPipeFail { get; private set; }

        private double lastPipeCreationTime = double.MinValue;

        /// <summary>
        /// The payload is serialized into the message's Data string and the envelope is serialized
        /// again; nothing is sent when no pipe exists or no client is connected.
        /// </summary>
        public void SendPipeMessage<T>(Guid type, T data)
        {
            if (Pipe != null)
            {
                Pipe.SendPipeMessage(JsonConvert.SerializeObject(PipeMessage.FromData(type, data)));
            }
        }

        private void OnEnable()
        {
            // A second instance keeps the first as Instance but still runs its own Update and
            // pipe.
            if (Instance != null)
            {
                logger.LogWarning("Multiple NamedPipeService instances were found! Only one can exist at a time.");
                return;
            }
            Instance = this;
        }

        private void Update()
        {
            if (Pipe != null)
            {
                foreach (var message in Pipe.NewMessages)
                {
                    PipeMessage pipeMsg;
                    try
                    {
                        // Malformed JSON is logged and skipped; a line holding literal null parses
                        // to null and is reported below.
                        pipeMsg = JsonConvert.DeserializeObject<PipeMessage>(message);
                    }
                    catch (Exception ex)
                    {
                        logger.LogException(ex);
                        continue;
                    }
                    if (pipeMsg == null)
                    {
                        logger.LogError("Failed to parse named pipe message: " + message);
                        continue;
                    }
                    
                    logger.Log($"Received named pipe message of type {pipeMsg.MessageType}");
                    logger.LogDebug(pipeMsg.Data);
                    OnMessage.Invoke(pipeMsg);
                }
                
                // Example: a create at realtime 100 that fails sets DidPipeFail, so the Pipe ==
                // null branch waits until realtime 115 before building another server; reaching
                // WaitingForConnection or Connected clears the flag, so a later close retries at
                // once.
                if (Pipe.PipeState == NamedPipeServer.State.Closed)
                {
                    DisposePipe();
                }
                else if (Pipe.PipeState == NamedPipeServer.State.FailedToCreate)
                {
                    DisposePipe();
                    DidPipeFail = true;
                    logger.LogWarning("There was an error when creating the named pipe! Trying again in 15 seconds...");
                }
                else if (Pipe.PipeState == NamedPipeServer.State.Connected || Pipe.PipeState == NamedPipeServer.State.WaitingForConnection)
                {
                    DidPipeFail = false;
                }
            }
            else if (!DidPipeFail || Time.realtimeSinceStartupAsDouble - lastPipeCreationTime >= 15)
            {
                lastPipeCreationTime = Time.realtimeSinceStartupAsDouble;

                string newPipeName = Environment.UserName + "_" + pipeName; // Name our pipe under the Windows Username, so it is different for each user on the computer
                Pipe = new NamedPipeServer(newPipeName);
                Pipe.BeginListening();
            }
        }

        private void OnDisable()
        {
            DisposePipe();
        }
        
        /// <summary>
        /// Dispose blocks the main thread until the server thread has joined.
        /// </summary>
        private void DisposePipe()
        {
            if (Pipe != null)
            {
                Pipe.Dispose();
                Pipe = null;
            }
        }
    }
}
