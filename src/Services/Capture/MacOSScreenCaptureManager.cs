/*
 * Implements screen capture on macOS by running the screencapture command-line tool, with a native
 * plugin that checks and requests capture permission. PreflightScreenCaptureAsync decides whether
 * capturing may proceed, and CaptureScreenAsync runs an interactive selection into a new file.
 * Both rely on RunScreenCapture, which maps the tool's exit code to a status. likelyHasPermission
 * is shared state: the native check sets it, and every run of the tool that exits with 0 or 1
 * updates it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Utility;
using UnityEngine;

namespace Elrelio.Client.Services.Capture
{
  public class MacOSScreenCaptureManager : ICaptureManager
  {
    private static ICustomLogger logger = new PrefixedLogger(nameof(MacOSScreenCaptureManager));

    [DllImport("MacNativeTools", EntryPoint = "MNT_ScreenCapture_CheckPermission")]
    private static extern MntStatus MNT_ScreenCapture_CheckPermission(
      [MarshalAs(UnmanagedType.U1)] out bool hasPermission);

    [DllImport("MacNativeTools", EntryPoint = "MNT_ScreenCapture_RequestPermission")]
    private static extern MntStatus MNT_ScreenCapture_RequestPermission(
      [MarshalAs(UnmanagedType.U1)] out bool hasPermission);


    /// <summary>
    /// A failed native check leaves this null, so the next preflight checks again.
    /// </summary>
    private bool? likelyHasPermission;

    public async Task<CaptureResult> PreflightScreenCaptureAsync(CancellationToken cancellationToken)
    {
      if (!likelyHasPermission.HasValue)
      {
        if (!MNT_ScreenCapture_CheckPermission(out bool hasPermission).Success())
        {
          return new CaptureResult(CaptureResult.Status.FailureInternal);
        }

        likelyHasPermission = hasPermission;

        switch (likelyHasPermission)
        {
          // On the first call, a denial triggers the system permission request and fails this
          // preflight; the next preflight skips the check and probes instead.
          case false:
            MNT_ScreenCapture_RequestPermission(out _);
            return new CaptureResult(CaptureResult.Status.FailureInsufficientPermissions);
        }
      }

      switch (likelyHasPermission)
      {
        // Once this is true, preflight succeeds without running the tool.
        case true:
          return new CaptureResult(CaptureResult.Status.Success);
      }

      // "Unknown" result; test permission validity via capture and clean up with temp file
      var testPath = Path.GetFullPath(Path.Combine(Application.temporaryCachePath, $"test-{System.Guid.NewGuid()}.png"));
      // Reached while permission was last seen as false. -x captures silently and -R grabs a 1x1
      // rect at the origin into a temp PNG, so a granted permission shows up as exit code 0.
      CaptureResult.Status testResult = await RunScreenCapture($"-x -R0,0,1,1 \"{testPath}\"",
        cancellationToken);
      if (testResult != CaptureResult.Status.Success)
      {
        // Cancellation can cut the 600 ms pause short, and the result is then CompanionCanceled.
        try { await Task.Delay(600, cancellationToken); }
        catch (OperationCanceledException) { return new CaptureResult(CaptureResult.Status.CompanionCanceled); }
        return new CaptureResult(testResult);
      }

      if (!File.Exists(testPath))
      {
        logger.LogError("screencapture probe succeeded but didn't produce a usable capture file.\nFile path: " + testPath);
        return new CaptureResult(CaptureResult.Status.FailureInternal);
      }

      File.Delete(testPath);
      // A working probe means permission was granted since the last check; RunScreenCapture has
      // set likelyHasPermission to true, and the caller shows the notice before capturing.
      return new CaptureResult(CaptureResult.Status.SuccessNeedsNotice);
    }

    public async Task<CaptureResult> CaptureScreenAsync(string outDir, CancellationToken cancellationToken)
    {
      var tempFileName = string.Format("Screenshot {0:yyyyMMdd-HHmmss}.png", DateTime.Now);
      var finalPath = Path.GetFullPath(FileUtility.GetDeduplicatedPath(Path.Combine(outDir, tempFileName)));
      // -i lets the user pick a region or window interactively.
      CaptureResult.Status captureResult = await RunScreenCapture($"-i \"{finalPath}\"", cancellationToken);
      if (captureResult != CaptureResult.Status.Success)
      {
        return new CaptureResult(captureResult);
      }

      if (!File.Exists(finalPath))
      {
        // user probably canceled, e.g. escape key
        return new CaptureResult(CaptureResult.Status.AppCanceled);
      }

      return new CaptureResult(finalPath);
    }

    private async Task<CaptureResult.Status> RunScreenCapture(string args, CancellationToken cancellationToken)
    {
      string stdout = null, stderr = null;
      try
      {
        using var process = new Process()
        {
          StartInfo = new ProcessStartInfo("screencapture")
          {
            Arguments = args,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
          }
        };
        var exited = false;
        process.EnableRaisingEvents = true;
        // The Exited flag is polled below instead of blocking on WaitForExit, so that cancellation
        // can interrupt the wait.
        process.Exited += (_, _) => { exited = true; };
        stdout = "";
        stderr = "";
        process.OutputDataReceived += (_, d) => { stdout += d.Data + "\n"; };
        process.ErrorDataReceived += (_, d) => { stderr += d.Data + "\n"; };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        logger.LogDebug("Started screencapture " + args);

        await Task.Run(async () =>
        {
          try
          {
            // Checks every 50 ms; a cancelled token makes Task.Delay throw, which kills the
            // process and rethrows to the outer catch, giving CompanionCanceled.
            while (!exited) { await Task.Delay(50, cancellationToken); }
          }
          catch (OperationCanceledException)
          {
            logger.LogDebug("Killing screencapture due to cancellation");
            process.Kill();
            throw;
          }
        });

        // Waits for the redirected output's end too, so stdout and stderr are complete.
        process.WaitForExit();
        var exitCode = process.ExitCode;
        logger.LogDebug($"screencapture exited with code {exitCode}\n{stdout}");

        if (!string.IsNullOrWhiteSpace(stderr)) { logger.LogWarning("screencapture stderr: " + stderr); }
        switch (exitCode)
        {
          case 0:
            // A successful run proves permission, so later preflights return Success directly.
            likelyHasPermission = true;
            return CaptureResult.Status.Success;
          default:
            // Exit code 1 with exactly this stderr message is the expected denial, so only other
            // cases are logged as errors; every exit code 1 still counts as missing permission.
            if (exitCode != 1 || stderr.Trim() != "could not create image from rect")
            {
              logger.LogError($"Unexpected exit code {exitCode} from screencapture");
            }
            if (exitCode == 1)
            {
              likelyHasPermission = false;
              return CaptureResult.Status.FailureInsufficientPermissions;
            }
            return CaptureResult.Status.FailureInternal;
        }
      }
      catch (OperationCanceledException) { return CaptureResult.Status.CompanionCanceled; }
      catch (Exception e)
      {
        // Exceptions, such as a failure to start the process, become FailureInternal.
        logger.LogException(e);
        return CaptureResult.Status.FailureInternal;
      }
    }

    public Task<CaptureCompatibility> QueryScreenCaptureCompatibilityAsync(CancellationToken cancellationToken)
    {
      // Only the OS family is checked; permission is left to the preflight.
      return Task.FromResult(SystemInfo.operatingSystemFamily == OperatingSystemFamily.MacOSX ?
        CaptureCompatibility.Compatible : CaptureCompatibility.IncompatibleOS);
    }
  }
}
