namespace Elrelio.Client.Utility
{
    /// <summary>
    /// Express the exit status of a Managed Native Task.
    /// </summary>
    public enum MntStatus
    {
        /// <summary>
        /// OK - Success.
        /// </summary>
        MNT_OK = 0,

        /// <summary>
        /// OK but nothing was done (no changes).
        /// </summary>
        MNT_OK_NOCHANGE = -1,

        /// <summary>
        /// OK, but some (or all) process failed.
        /// </summary>
        MNT_OK_PB_NOSUPPORTEDITEMS = -10,

        /// <summary>
        /// OK, but no image in the system clipboard.
        /// </summary>
        MNT_OK_IMG_UNSUPPORTEDFORMAT = -20,

        /// <summary>
        /// Other Error, usually recoverable.
        /// </summary>
        MNT_ERR_GENERIC = 1,

        /// <summary>
        /// Input error.
        /// </summary>
        MNT_ERR_INVALID_ARGUMENT = 2,

        /// <summary>
        /// Input error.
        /// </summary>
        MNT_ERR_NOT_INITIALIZED = 3,

        /// <summary>
        /// Resource does not exist.
        /// </summary>
        MNT_ERR_UNAVAILABLE = 4,

        /// <summary>
        /// Exception.
        /// </summary>
        MNT_ERR_EXCEPTION = 5,

        /// <summary>
        /// Error file or directory not found.
        /// </summary>
        MNT_ERR_NOT_FOUND = 6,

        /// <summary>
        /// Report process failed (if the native module needs to report).
        /// </summary>
        MNT_ERR_PB_REPFAILED = 10,

        /// <summary>
        /// Data conversion failed.
        /// </summary>
        MNT_ERR_PB_CONVERSIONFAILED = 11
    }
}

namespace Elrelio.Client.Utility
{
    public static class MntStatusExtensions
    {
        /// <summary>
        /// True for the OK statuses (zero and below).
        /// </summary>
        public static bool Success(this MntStatus status) => status <= MntStatus.MNT_OK;
    }
}
