using Elrelio.Client.Data;
using System.Collections.Generic;

namespace Elrelio.Client.Services.Controllers
{
    /// <summary>
    /// Enumeration of possibilities for why the sensor connection may have failed/succeeded.
    /// </summary>
    public enum ConnectionFailureReason
    {
        /// <summary>
        /// No specific failure reason was available.
        /// </summary>
        Generic,
        /// <summary>
        /// The current device is provisioned, but was not registered for the requesting user.
        /// </summary>
        UnregisteredDevice,
    }

    /// <summary>
    /// Tracked files are exposed as a read-only list; consumers cannot add or remove entries
    /// through this interface.
    /// </summary>
    public interface IFilesDataProvider
    {
        /// <summary>
        /// Retrieves all files Elrelio is monitoring.
        /// </summary>
        IReadOnlyList<FileEvaluationContainer> TrackedFiles { get; }
    }
}
