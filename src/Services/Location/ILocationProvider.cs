using System.Threading;
using System.Threading.Tasks;
namespace Elrelio.Client.Services.Location
{
    /// <summary>
    /// Describes a service that can query the device location from the OS.
    /// </summary>
    public interface ILocationProvider : IPermissionController
    {
        /// <summary>
        /// Retrieves the device location.
        /// </summary>
        /// <returns>The <see cref="LocationResult"/> snagged from the OS.</returns>
        Task<LocationResult> RetrieveLocation(CancellationToken cancellationToken = default);
    }
}
