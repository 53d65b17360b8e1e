using System;
using System.IO;
using System.Threading;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Blobs;
using Elrelio.Client.Services.Logging;

namespace Elrelio.Client.Data
{
  /// <summary>
  /// Owns a CancellationTokenSource released by Dispose. UploadCancellationToken must not be read
  /// after Dispose, since the source is then null.
  /// </summary>
  public class FileUploadMetadata : IDisposable
  {
    /// <summary>
    /// Uploading is the first member, so Status starts as Uploading even before
    /// BeginUploadingState.
    /// </summary>
    public enum UploadStatus
    {
      Uploading,
      Success,
      Error
    }

    /// <summary>
    /// Counter handing out increasing sorting ranks.
    /// </summary>
    private static int sortingCounter = 0;

    public string FilePath { get; private set; }
    public long FileLength { get; private set; }
    public DateTime FileWriteTime { get; private set; }
    public FileEvaluationType Type { get; private set; }

    /// <summary>
    /// Local number to help with sorting
    /// </summary>
    public int SortingRank { get; private set; }

    /// <summary>
    /// Local time uplaod initially began
    /// </summary>
    public DateTime UploadStartTime { get; private set; }

    /// <summary>
    /// Local time the upload finished or failed
    /// </summary>
    public DateTime UploadEndTime { get; private set; }

    /// <summary>
    /// What state the upload is in; begins uploading by default
    /// </summary>
    public UploadStatus Status { get; private set; }

    /// <summary>
    /// [0.0, 1.0] fraction uploading progress of whatever file is
    /// in work (if any)
    /// </summary>
    public float UploadProgress { get; private set; }

    /// <summary>
    /// Name of the file on azure, used to identify the eval too
    /// </summary>
    public string BlobName { get; private set; }

    /// <summary>
    /// Actual azure upload location.
    /// </summary>
    public string BlobUrl{ get; private set; }

    /// <summary>
    /// Token that is canceled when the upload is finalized.
    /// </summary>
    public CancellationToken UploadCancellationToken => cancellation.Token;

    private CancellationTokenSource cancellation = new CancellationTokenSource();

    public FileUploadMetadata(FileInfo fileInfo, FileEvaluationType type)
    {
      FilePath = fileInfo.FullName;
      FileLength = fileInfo.Length;
      FileWriteTime = fileInfo.LastWriteTime;
      Type = type;
      // The blob name contains a new GUID and the current time, so each instance gets a distinct
      // name even for the same file.
      BlobName = AzureBlobStorage.ConstructBlobName(FilePath);

      // New uploads get a higher rank than anything created or moved before.
      MoveToTop();
    }

    /// <summary>
    /// Update state when we are uploading this file.
    /// </summary>
    public void BeginUploadingState()
    {
      UploadProgress = 0;
      UploadStartTime = DateTime.Now;
      Status = UploadStatus.Uploading;
    }

    /// <summary>
    /// Decorate uploading state with upload progress
    /// </summary>
    public void UpdateUploadingProgress(float progress)
    {
      UploadProgress = progress;
    }

    /// <summary>
    /// Decorate uploading state with successful upload
    /// </summary>
    public void FinishUploadingState(string blobUrl)
    {
      UploadProgress = 1;
      UploadEndTime = DateTime.Now;
      BlobUrl = blobUrl;
      Status = UploadStatus.Success;
    }

    /// <summary>
    /// Decorate with upload failed
    /// </summary>
    public void ErrorUploadingState()
    {
      // Progress is also 1 on error, so a full bar alone does not mean success; check Status.
      UploadProgress = 1;
      UploadEndTime = DateTime.Now;
      Status = UploadStatus.Error;
    }

    /// <summary>
    /// This updates attraction ordering so this has the latest rank
    /// </summary>
    public void MoveToTop()
    {
      // Each call returns a higher value than every earlier call. A larger rank means more recent.
      SortingRank = ++sortingCounter;
    }

    /// <summary>
    /// Definitely stop uploading, whether made via explicit dismissal or app quit.
    /// An upload still in progress is marked as failed.
    /// </summary>
    public void FinalizeUpload()
    {
      // Runs at most once. An already-canceled source returns early, leaving Status untouched.
      if (cancellation == null || cancellation.IsCancellationRequested)
        return;

      cancellation.Cancel();

      // Success and Error are kept. Only an in-progress upload becomes Error, and UploadEndTime is
      // not set on this path.
      if (Status == UploadStatus.Uploading)
      {
        Status = UploadStatus.Error;
      }
    }

    public void Dispose()
    {
      // A second Dispose does nothing.
      if (cancellation == null) return;
      // Must run before Dispose, because FinalizeUpload calls Cancel on the source.
      FinalizeUpload();
      cancellation.Dispose();
      cancellation = null;
    }
  }
}
