/*
 * Reports a loading signal state while the sensor service is not connected and an undefined state
 * once it is, with a fixed connecting text as its tray tooltip.
 */
using Elrelio.Client.Data;
using Elrelio.Client.Services;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.Services.Sensor;
using Elrelio.Client.Utility;
using Elrelio.Client.Window.Notifications;
using Elrelio.Client.Window.Tray;
using Elrelio.Client.UI.Controllers;
using UnityEngine;

namespace Elrelio.Client.Services.Contexts;

public class ConnectingProvider : SignalStateProvider
{
    [SerializeField]
    private ConnectingDataController dataController;

    public override SignalState SignalState
    {
        get
        {
            if (!SensorServiceProvider.IsConnected)
            {
                return SignalState.Loading;
            }

            // SignalStateController skips providers whose state is Undefined, so once the sensor
            // connects this provider no longer wins the combined state.
            return SignalState.Undefined;
        }
    }

    public override string GetTrayIconTooltip()
    {
        return "NIK - Connecting";
    }
}
