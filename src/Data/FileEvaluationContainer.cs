using System;
using System.IO;
using System.Linq;
using Elrelio.Client.Data.Shared;
using Sentry;

namespace Elrelio.Client.Data
{
  /// <summary>
  /// Container class representing a file evaluation's total data needed for the UI.
  /// </summary>
  public class FileEvaluationContainer
  {
    /// <summary>
    /// Set whenever this evaluation was started by this client.
    /// </summary>
    public FileUploadMetadata LocalMetadata { get; set; }

    /// <summary>
    /// Set only through UpdateEvaluationResult, which also records FirstResultTime and marks the
    /// container dirty.
    /// </summary>
    public FileEvaluationResult EvaluationResult { get; private set; }

    /// <summary>
    /// The first moment the client received this evaluation, which
    /// approximates the start time.
    /// </summary>
    public DateTime FirstResultTime { get; private set; }

    /// <summary>
    /// Indicates this is publicly visible, e.g. is shown in the "files
    /// list" as an eval or pending upload.
    /// </summary>
    public bool Active { get; set; }

    /// <summary>
    /// Whether the client ever saw this with a response that didn't fail
    /// </summary>
    public bool HasPolled { get; set; }

    /// <summary>
    /// Trace span for polling this evaluation.
    /// </summary>
    public ISpan SentrySpan { get; set; }

    /// <summary>
    /// Trace span covering the "wait for and finish eval"
    /// </summary>
    public ISpan EvaluateSpan { get; set; }

    /// <summary>
    /// Favored confidence for presenting color and text; this is the first in
    /// the list of UserConfidences, and may be null
    /// </summary>
    public TinyUserConfidence Confidence
    {
      get
      {
        // Only a processed evaluation has a confidence to show.
        if (effectiveEvaluationStatus != FileEvaluationStatus.Processed) { return null; }
        // Non-null here, because a Processed status can only come from EvaluationResult.
        var confidences = EvaluationResult.UserConfidences;
        if (confidences == null) { return null; }
        // An empty list also yields null, which makes Completed false and HasError true.
        return confidences.FirstOrDefault();
      }
    }

    /// <summary>
    /// The id from the service; null if not acquired yet
    /// </summary>
    public string FileEvaluationId => EvaluationResult?.FileEvaluation?.FileEvaluationId;

    /// <summary>
    /// The type of file, which should be always the same shape as <see cref="FileEvaluation.FileEvaluationType"/>
    /// </summary>
    public FileEvaluationType FileEvaluationType => LocalMetadata?.Type ?? EvaluationResult.FileEvaluation.FileEvaluationType;

    /// <summary>
    /// Key for tracking this eval; the eval id, or the blob name while no
    /// eval id is known yet
    /// </summary>
    public string Key => FileEvaluationId ?? LocalMetadata?.BlobName;

    /// <summary>
    /// Most-recent update from the server, or if not (yet) available, the local
    /// upload start time
    /// </summary>
    public DateTime? LastApproximateUpdateTime =>
      EvaluationResult?.FileEvaluation?.LastUpdateDate ?? LocalMetadata?.UploadStartTime;

    /// <summary>
    /// Whether an evaluation has a local file that may be accessed
    /// </summary>
    public bool HasLocalFile => LocalMetadata != null;

    /// <summary>
    /// <para>
    /// Uri of the local file if there is one, with fallback to the url returned by the server;
    /// null if neither is available.
    /// </para>
    /// </summary>
    public Uri AccessUri
    {
      get
      {
        // A local file wins even when the server has a URL. The path is not checked for existence.
        if (HasLocalFile)
        {
          // Each segment is escaped, so '#', '?' and '%' stay part of the file's name.
          return new Uri("file://" + string.Join("/", Array.ConvertAll(Path.GetFullPath(LocalMetadata.FilePath).Split('/'), Uri.EscapeDataString)));
        }
        else
        {
          var cachedUrl = EvaluationResult?.FileEvaluation?.Url;
          // A relative or malformed server URL yields null.
          if (cachedUrl != null && Uri.TryCreate(cachedUrl, UriKind.Absolute, out var cloudUri))
          {
            return cloudUri;
          }
        }
        return null;
      }
    }

    /// <summary>
    /// Upload status that considers no local metadata as being done and which
    /// ignores evaluation state; is never null
    /// </summary>
    private FileUploadMetadata.UploadStatus effectiveUploadStatus =>
      LocalMetadata?.Status ?? FileUploadMetadata.UploadStatus.Success;

    /// <summary>
    /// Evaluation status the server ships, with status defaulting to unprocessed
    /// </summary>
    private FileEvaluationStatus effectiveEvaluationStatus =>
      EvaluationResult?.FileEvaluation?.Status ?? FileEvaluationStatus.Unprocessed;

    /// <summary>
    /// Show uploading state
    /// </summary>
    public bool IsUploading => effectiveUploadStatus == FileUploadMetadata.UploadStatus.Uploading;

    /// <summary>
    /// Show uploaded but not evaluated
    /// </summary>
    public bool IsAnalyzing => effectiveUploadStatus == FileUploadMetadata.UploadStatus.Success &&
                               effectiveEvaluationStatus == FileEvaluationStatus.Unprocessed;

    /// <summary>
    /// This file is uploading or is analyzing
    /// </summary>
    public bool IsProcessing => IsUploading || IsAnalyzing;

    /// <summary>
    /// Processed and has a confidence to present
    /// </summary>
    public bool Completed => effectiveEvaluationStatus == FileEvaluationStatus.Processed && Confidence != null;

    /// <summary>
    /// Distinct state from Processed vs Uploading: we know that we have an evaluation or the upload failed / did not happen
    /// </summary>
    public bool Done => !IsProcessing;

    /// <summary>
    /// Is done, but did not complete with a confidence
    /// </summary>
    public bool HasError => Done && !Completed;

    /// <summary>
    /// For sortability
    /// </summary>
    public bool IsDirty { get; private set; } = true;

    /// <summary>
    /// Should correspond to a state we may want to dispatch upon
    /// </summary>
    public SignalState AlertedState { get; set; } = SignalState.Undefined;

    /// <summary>
    /// Decorate uploading state with poll state
    /// </summary>
    public void UpdateEvaluationResult(FileEvaluationResult result)
    {
      // Only the first result sets FirstResultTime, in local time. Later updates keep it.
      if (this.EvaluationResult == null)
      {
        FirstResultTime = DateTime.Now;
      }
      this.EvaluationResult = result;
      // Any new result, even an identical one, marks the container dirty for re-sorting.
      SetDirty();
    }

    /// <summary>
    /// Reads and clears the flag in one call, so each change is consumed once. Later calls return
    /// false until SetDirty.
    /// </summary>
    public bool ConsumeIsDirty()
    {
      var wasDirty = IsDirty;
      IsDirty = false;
      return wasDirty;
    }

    public void SetDirty()
    {
      IsDirty = true;
    }
  }
}
