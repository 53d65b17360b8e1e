/*
 * Signals Purple while the verify controller has open requests and Undefined otherwise. Its
 * tooltip is fixed.
 */
using Elrelio.Client.Data;
using Elrelio.Client.Services.Controllers;
using UnityEngine;

namespace Elrelio.Client.Services.Contexts
{
    public class VerifyStateProvider : SignalStateProvider
    {
        [SerializeField]
        private VerifyDataController dataController;

        public override SignalState SignalState =>
            dataController.OpenRequests.Count > 0 ? SignalState.Purple : SignalState.Undefined;

        public override string GetTrayIconTooltip()
        {
            return "NIK - Urgent Attention Needed";
        }
    }
}
