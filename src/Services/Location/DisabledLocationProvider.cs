using System.Threading;
using System.Threading.Tasks;
using Elrelio.Client.Data;

namespace Elrelio.Client.Services.Location
{
    /// <summary>
    /// Location provider that is always disabled.
    /// 
    /// Typically, this is served to users who have opted out of location usage.
    /// </summary>
    public class DisabledLocationProvider : ILocationProvider, IPermissionController
    {
        
        /// <summary>
        /// Both calls report Disabled without prompting. RetrieveLocation always returns an invalid
        /// result, so this provider never yields coordinates.
        /// </summary>
        public Task<GrantStatus> QueryAuthorization(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(GrantStatus.Disabled);
        }
        
        public Task<GrantStatus> RequestAuthorization(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(GrantStatus.Disabled);
        }

        public Task<LocationResult> RetrieveLocation(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(LocationResult.Unknown);
        }
    }
}
