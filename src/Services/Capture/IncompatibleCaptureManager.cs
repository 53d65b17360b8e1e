/*
 * Reports IncompatibleOS for compatibility and completes both preflight and capture at once with
 * FailureInternal, ignoring the token. CaptureService handles that result by showing its
 * capture-failed toast and resetting its stage.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Elrelio.Client.Services.Capture
{
  public class IncompatibleCaptureManager : ICaptureManager
  {
    public Task<CaptureCompatibility> QueryScreenCaptureCompatibilityAsync(
      CancellationToken cancellationToken)
    {
      return Task.FromResult(CaptureCompatibility.IncompatibleOS);
    }
    public Task<CaptureResult> CaptureScreenAsync(string outDir, CancellationToken cancellationToken)
    {
      return Task.FromResult(new CaptureResult(CaptureResult.Status.FailureInternal));
    }
    public Task<CaptureResult> PreflightScreenCaptureAsync(CancellationToken cancellationToken)
    {
      return Task.FromResult(new CaptureResult(CaptureResult.Status.FailureInternal));
    }
  }
}
