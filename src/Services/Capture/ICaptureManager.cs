using System.Threading;
using System.Threading.Tasks;
using Sentry;

namespace Elrelio.Client.Services.Capture
{
    /// <summary>
    /// NotEvaluated is 0, so an unset value reads as not yet checked.
    /// </summary>
    public enum CaptureCompatibility
    {
        NotEvaluated = 0,
        IncompatibleOS,
        IncompatibleOSVersion,
        AppNotFound,
        IncompatibleAppVersion,
        DefaultAppUnspecified,
        DefaultAppMismatch,
        Error,
        Canceled,
        Compatible,
        CompatibleButTimeout,
    }

    /// <summary>
    /// The compatibility check ignores permissions, so a Compatible result can still fail when the
    /// capture is actually attempted.
    /// </summary>
    public interface ICaptureManager
    {
        /// <summary>
        /// Check if capturing a screenshot is possible.
        /// Does not evaluate permissions.
        /// </summary>
        /// <returns>Categorization of possible results.</returns>
        Task<CaptureCompatibility> QueryScreenCaptureCompatibilityAsync(CancellationToken cancellationToken);

        Task<CaptureResult> PreflightScreenCaptureAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Attempt to capture a screenshot into the provided folder.
        /// </summary>
        /// <param name="outDir">The output path to save the pic to.</param>
        Task<CaptureResult> CaptureScreenAsync(string outDir, CancellationToken cancellationToken);
    }
}
