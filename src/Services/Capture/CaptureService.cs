/*
 * Runs the app's screen-capture flow as a singleton MonoBehaviour, driving an ICaptureManager from
 * coroutines. CheckCompatibility queries support under a timeout. BeginScreenCapture runs a
 * preflight, then an optional notice the user must accept through AcceptNotice, then the capture
 * itself, and hands a captured file to FilesDataController. The two CancellationTokenSource fields
 * double as in-progress markers: each is non-null only while its coroutine runs, so repeated calls
 * are ignored. Stage, Compatibility and LastResult raise OnStateChange only when their value
 * changes.
 */
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.UI.Components.Toasts;
using UnityEngine;
using UnityEngine.Events;

namespace Elrelio.Client.Services.Capture
{
  /// <summary>
  /// Primarily wraps the cross-platform CaptureManager
  /// </summary>
  public class CaptureService : MonoBehaviour
  {
    public enum CaptureStage
    {
      None,
      Preflight,
      Notice,
      Capturing
    }

    public static CaptureService Instance { get; private set; }

    [Tooltip("Callback when a screen capture starts or stops, or when compatibility changes")]
    public UnityEvent OnStateChange;
    [Tooltip("Maximum seconds to wait for a compatibility query to finish before timing out")]
    [SerializeField] private float queryCompatibilityTimeout = 15f;

    [SerializeField] private FilesDataController filesDataController;
    [SerializeField] private ToastData captureFailedToast;
    [SerializeField] private ToastData captureCanceledToast;

    private ICaptureManager captureManager;

    public CaptureCompatibility Compatibility
    {
      get => compatibility;
      private set
      {
        if (compatibility != value)
        {
          compatibility = value;
          OnStateChange.Invoke();
        }
      }
    }
    private CaptureCompatibility compatibility;

    public CaptureResult LastResult
    {
      get => lastResult;
      set
      {
        if (lastResult != value)
        {
          lastResult = value;
          OnStateChange.Invoke();
        }
      }
    }
    private CaptureResult lastResult;

    private CancellationTokenSource ctsQuery;
    private CancellationTokenSource ctsCapture;

    private bool hasAcceptedNotice;

    public CaptureStage Stage
    {
      get => stage;
      set
      {
        if (stage != value)
        {
          stage = value;
          OnStateChange.Invoke();
        }
      }
    }
    private CaptureStage stage;

    public void CheckCompatibility()
    {
      if (ctsQuery != null) return;
      StartCoroutine(UpdateCompatibilityCrt());
    }

    public void BeginScreenCapture()
    {
      if (ctsCapture != null) return;
      StartCoroutine(ScreenCaptureCrt());
    }

    public void CancelScreenCapture()
    {
      // Cancelling also nulls ctsCapture, which the notice wait and the check after it treat as a
      // cancellation.
      CancelAndDispose(ref ctsCapture);
    }

    public void AcceptNotice()
    {
      hasAcceptedNotice = true;
    }

    private void Awake()
    {
      Instance = this;
      CreateCaptureManager();
    }

    private void CreateCaptureManager()
    {
      // The macOS manager is created on every platform; its compatibility query is what reports
      // other systems as IncompatibleOS.
      captureManager = new MacOSScreenCaptureManager();
    }

    private IEnumerator UpdateCompatibilityCrt()
    {
      // The token source cancels itself after queryCompatibilityTimeout seconds, which is 15 by
      // default.
      ctsQuery = new CancellationTokenSource(
        TimeSpan.FromSeconds(queryCompatibilityTimeout));
      Task<CaptureCompatibility> task =
        captureManager.QueryScreenCaptureCompatibilityAsync(ctsQuery.Token);
      yield return new WaitUntil(() => task.IsCompleted);

      CancelAndDispose(ref ctsQuery);
      // Any canceled or faulted query, including one cut off by the timeout, maps to
      // CompatibleButTimeout.
      Compatibility = task.IsCompletedSuccessfully
        ? task.Result : CaptureCompatibility.CompatibleButTimeout;
    }

    private IEnumerator ScreenCaptureCrt()
    {
      ctsCapture = new CancellationTokenSource();
      Stage = CaptureStage.Preflight;

      Task<CaptureResult> preflightTask =
        captureManager.PreflightScreenCaptureAsync(ctsCapture.Token);
      // Waiting only when needed saves a frame when the preflight completes synchronously.
      if (!preflightTask.IsCompleted) yield return new WaitUntil(() => preflightTask.IsCompleted);
      // A cancelled preflight ends as CompanionCanceled and a faulted one as FailureInternal.
      CaptureResult preflight = preflightTask.IsCompletedSuccessfully ? preflightTask.Result : new CaptureResult(
        preflightTask.IsCanceled ? CaptureResult.Status.CompanionCanceled : CaptureResult.Status.FailureInternal);
      var preflightResult = preflight.CaptureStatus;
      switch (preflightResult)
      {
        case CaptureResult.Status.Success:
          break;
        case CaptureResult.Status.SuccessNeedsNotice:
          // Reset so that an acceptance left over from an earlier capture does not skip this
          // notice.
          hasAcceptedNotice = false;
          Stage = CaptureStage.Notice;
          // Waits until the user accepts or the capture is cancelled; CancelScreenCapture leaves
          // ctsCapture null, so both forms of cancellation are tested.
          yield return new WaitUntil(() => hasAcceptedNotice || ctsCapture == null || ctsCapture.IsCancellationRequested);
          break;
        default:
          HandleResult(preflight);
          // Releasing the token after a failed preflight lets BeginScreenCapture start again.
          CancelAndDispose(ref ctsCapture);
          yield break;
      }

      // A cancel during the notice ends the flow as CompanionCanceled without capturing;
      // CancelScreenCapture has already disposed the token.
      if (ctsCapture == null || ctsCapture.IsCancellationRequested)
      {
        HandleResult(new CaptureResult(CaptureResult.Status.CompanionCanceled));
        yield break;
      }

      Stage = CaptureStage.Capturing;
      Task<CaptureResult> captureTask =
        captureManager.CaptureScreenAsync(TempFileManager.TempFileDirectory, ctsCapture.Token);
      yield return new WaitUntil(() => captureTask.IsCompleted);

      // Disposing before HandleResult lets a new capture start as soon as the result is reported.
      CancelAndDispose(ref ctsCapture);
      CaptureResult result = captureTask.IsCompletedSuccessfully ? captureTask.Result :
            // because we've passed Preflight, non-exceptional errors should only be internal
          new CaptureResult(CaptureResult.Status.FailureInternal);
      HandleResult(result);
    }

    /// <summary>
    /// Success queues the captured file for processing, FailureInternal and AppCanceled show
    /// toasts, and other statuses only update LastResult; every path returns Stage to None.
    /// </summary>
    private void HandleResult(CaptureResult result)
    {
      if (result.CaptureStatus == CaptureResult.Status.Success)
      {
        filesDataController.BeginFileProcessing(new string[] { result.FilePath });
      }
      else if (result.CaptureStatus == CaptureResult.Status.FailureInternal)
      {
        captureFailedToast.Display();
      }
      else if (result.CaptureStatus == CaptureResult.Status.AppCanceled)
      {
        captureCanceledToast.Display();
      }
      LastResult = result;
      Stage = CaptureStage.None;
    }

    private void OnDisable()
    {
      // Disabling cancels any capture in progress through its token.
      CancelScreenCapture();
    }

    private void CancelAndDispose(ref CancellationTokenSource cts)
    {
      if (cts == null) { return; }
      cts.Cancel();
      cts.Dispose();
      cts = null;
    }
  }
}
