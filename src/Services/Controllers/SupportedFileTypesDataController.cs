/*
 * Fetches the file extensions the backend supports. Each one is normalized to lower case without
 * leading dots, and only the extensions the app can map to a file type are kept; any others are
 * logged as an error.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Services.Sensor;
using Elrelio.Client.Utility;

namespace Elrelio.Client.Services.Controllers;

public class SupportedFileTypesDataController : ServerResourceDataController<string[]>
{
    private static ICustomLogger logger = 
        new PrefixedLogger($"{nameof(SupportedFileTypesDataController)}");

    protected override async Task<string[]> FetchResourceAsync(CancellationToken cancellationToken = default)
    {
        var response = await SensorServiceProvider.Service.GetSupportedFileTypesAsync(cancellationToken);
        if (response != null)
        {
            for (int i = 0; i < response.Length; i++)
            {
                // TrimStart removes every leading dot, so ".PDF" becomes "pdf" and "..Tar" becomes
                // "tar".
                response[i] = response[i].ToLowerInvariant().TrimStart('.');
            }
        }

        // Each extension is checked on its own, with no file name passed.
        var result = response.Where(e => FileUtility.TryGetFileType(null, e, out _)).ToArray();
        if (result.Length < response.Length)
        {
            logger.LogError("Backend uses file types unsupported by the app: " + 
                string.Join(", ", response.Except(result)));
        }

        return result;
    }
}
