using Elrelio.Client.Services.Pipes;
using UnityEngine;

namespace Elrelio.Client.Services.Controllers
{
    public class ConnectingDataController : MonoBehaviour
    {
        /// <summary>
        /// Generic by default. Only an UnregisteredDevice message changes it, and it stays set
        /// until ResetFailureReason.
        /// </summary>
        public ConnectionFailureReason FailureReason { get; private set; }

        public void ResetFailureReason()
        {
            this.FailureReason = ConnectionFailureReason.Generic;
        }

        public void OnMessage(PipeMessage message)
        {
            // All other message types are ignored.
            if (message.MessageType == PipeMessageTypes.UnregisteredDevice)
            {
                this.FailureReason = ConnectionFailureReason.UnregisteredDevice;
            }
        }
        
        private void Awake()
        {
            this.ResetFailureReason();
        }
    }
}
