using Elrelio.Client.Utility;

namespace Elrelio.Client.Services.Capture
{
  /// <summary>
  /// Outcome of a preflight or a capture. FilePath is set only by the path constructor, which
  /// always reports Success.
  /// </summary>
  public class CaptureResult
  {
    public enum Status
    {
      /// <summary>
      /// <para>
      /// Catch-all for failures which aren't user actionable.
      /// </para>
      /// </summary>
      FailureInternal,
      /// <summary>
      /// <para>
      /// Process exited with a likely permission error, or permission was not granted.
      /// </para>
      /// </summary>
      FailureInsufficientPermissions,
      /// <summary>
      /// <para>
      /// The capture was canceled by the system, e.g. by Escape key during selection.
      /// </para>
      /// </summary>
      AppCanceled,
      /// <summary>
      /// <para>
      /// Natively canceled, or requested cancelation, e.g. because Elrelio exiting
      /// </para>
      /// </summary>
      CompanionCanceled,
      Success,
      /// <summary>
      /// Preflight passed only through a probe capture. The caller must show a notice and wait for
      /// acceptance before capturing.
      /// </summary>
      SuccessNeedsNotice
    }

    public Status CaptureStatus { get; private set; }
    public string FilePath { get; private set; }

    public CaptureResult(Status status)
    {
      CaptureStatus = status;
    }

    public CaptureResult(string filePath) : this(Status.Success)
    {
      FilePath = filePath;
    }
  }
}
