/*
 * Fetches the user config from the sensor service and logs whether each of its modules is enabled.
 */
using System.Threading;
using System.Threading.Tasks;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Services.Sensor;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Data;
using Elrelio.Client.Config;
using Elrelio.Client.Utility;
using UnityEngine.Events;

namespace Elrelio.Client.Services.Controllers;

public class UserConfigDataController : ServerResourceDataController<UserConfig>
{
    private static ICustomLogger logger =
        new PrefixedLogger($"{nameof(UserConfigDataController)}");

    protected override async Task<UserConfig> FetchResourceAsync(CancellationToken cancellationToken = default)
    {
        var result = await SensorServiceProvider.Service.GetUserConfigAsync(cancellationToken);

        // A missing response or a missing Modules field returns null, which the base class counts
        // as a failed fetch and does not store.
        if (result?.Modules == null)
        {
            logger.LogWarning("Config response has no modules field!");
            return null;
        }

        foreach (var m in result.Modules)
        {
            logger.Log($"Module {m.Name}: {(m.Enabled ? "enabled" : "disabled")}");
        }
        return result;
    }
}
