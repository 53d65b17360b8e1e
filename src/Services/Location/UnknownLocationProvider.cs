using System.Threading;
using System.Threading.Tasks;
using Elrelio.Client.Data;
using Elrelio.Client.Services.Logging;

namespace Elrelio.Client.Services.Location
{
    /// <summary>
    /// Location provider that does nothing.
    ///
    /// This is used in environments where location services are explicitly disabled.
    /// Since location services are not essential for solution videos, we pretend that
    /// permissions are granted to prevent the user from being stuck on the permissions
    /// page - the <see cref="ILocationProvider"/> will always return an invalid 
    /// result.
    /// </summary>
    public class UnknownLocationProvider : ILocationProvider, IPermissionController
    {
        private static ICustomLogger logger = new PrefixedLogger("UnknownLocationProvider");
        
        /// <summary>
        /// This is also LocationServiceManager's provider until Init chooses another.
        /// </summary>
        public Task<GrantStatus> RequestAuthorization(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(GrantStatus.Allowed);
        }

        public Task<GrantStatus> QueryAuthorization(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(GrantStatus.Allowed);
        }

        /// <summary>
        /// Warns on every call, so each scheduled check logs the warning again. The result is
        /// always invalid.
        /// </summary>
        public Task<LocationResult> RetrieveLocation(CancellationToken cancellationToken)
        {
            logger.LogWarning("Location services are disabled in this configuration");
            return Task.FromResult(LocationResult.Unknown);
        }
    }
}
