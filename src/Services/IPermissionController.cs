using System.Threading;
using System.Threading.Tasks;
using Elrelio.Client.Data;
namespace Elrelio.Client.Services
{
    /// <summary>
    /// Describes a provider that deals with a permission request/authorization on OS-level data (microphone, screen capture, etc etc).
    /// </summary>
    public interface IPermissionController
    {
        /// <summary>
        /// Requests permission from the user to perform this operation.
        /// </summary>
        /// <returns>The user response to the Ask (Allow or Deny).</returns>
        Task<GrantStatus> RequestAuthorization(CancellationToken cancellationToken = default);

        /// <summary>
        /// Fetches the permission status of the operation, without re-requesting permission from the user.
        /// </summary>
        /// <returns>The authorization status of the operation.</returns>
        Task<GrantStatus> QueryAuthorization(CancellationToken cancellationToken = default);
    }
}
