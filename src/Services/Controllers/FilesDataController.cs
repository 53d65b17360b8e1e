/*
 * Tracks media files the user submits for analysis, along with the user's results fetched from the
 * server, as FileEvaluationContainer records, and reports changes to listeners through two
 * UnityEvents. BeginFileProcessing validates paths and either reuses a non-failed record for an
 * unchanged file or creates a record and starts ProcessFileAsync. ProcessFileAsync uploads the
 * file to blob storage, using a container config that is fetched once and cached, and then asks
 * the sensor service to start evaluation. Results arrive from pipe messages, from periodic polls
 * of files still unprocessed, and from a slower fetch of the user's recent results, and all three
 * go through OnNewEvaluationResult. Update runs every frame: it sends pending bulk or per-file
 * notifications and starts polls when their periods elapse. OnEnable and OnDisable create and
 * cancel the token used by settings and evaluation calls, and OnDestroy releases local metadata
 * and closes open Sentry spans.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Elrelio.Client.Data;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Blobs;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Services.Pipes;
using Elrelio.Client.Services.Sensor;
using Elrelio.Client.UI.Components.Toasts;
using Elrelio.Client.Utility;
using Sentry;
using Sentry.Unity;
using UnityEngine;
using UnityEngine.Events;
using SentrySdk = Sentry.Unity.SentrySdk;

namespace Elrelio.Client.Services.Controllers
{
    /// <summary>
    /// Polling, pruning and listener notifications depend on Unity calling Update each frame; apart
    /// from DeactivateFinishedFiles, nothing else triggers them, so a disabled component does none
    /// of this work.
    /// </summary>
    public class FilesDataController : MonoBehaviour, IFilesDataProvider
    {
        /// <summary>
        /// Measured from each container's FirstResultTime against local DateTime.Now. Only files
        /// still Unprocessed after this wait are included in polls.
        /// </summary>
        [Tooltip("Number of seconds that a file should be waiting for a result before beginning to manually poll")]
        [SerializeField] private float pollWaitSeconds = 60;
        /// <summary>
        /// Compared against realtimeSinceStartup in Update. PollFileEvaluationsAsync also uses it
        /// as the time budget within which a poll must return for stale-file timeouts to run.
        /// </summary>
        [Tooltip("Number of seconds between file result polls")]
        [SerializeField] private float pollPeriodSeconds = 15;

        /// <summary>
        /// This timer also controls how often DisposeOldFiles runs, because Update calls it
        /// together with the external fetch.
        /// </summary>
        [Tooltip("Number of seconds between polls for external files")]
        [SerializeField] private float externalPollPeriodSeconds = 600;

        /// <summary>
        /// Used twice: external results last updated longer ago than this are skipped, and finished
        /// records this old are removed. The default is 24 × 3600 = 86400 seconds.
        /// </summary>
        [Tooltip("Maximum age (seconds) of tracked files. Any files older than this are ignored.")]
        [SerializeField] private float maxAgeSeconds = 24 * 3600;

        /// <summary>
        /// Age is measured from the stored result's LastUpdateDate and is checked only after a poll
        /// that returned within pollPeriodSeconds.
        /// </summary>
        [Tooltip("Maximum age (seconds) of a file that is currently being analyzed, before it is assumed to have failed")]
        [SerializeField] private float analysisTimeoutSeconds = 300;

        /// <summary>
        /// The new batch is added to the records counted as IsProcessing, and a batch that would
        /// exceed the limit is rejected as a whole. Example: 3 processing plus 3 new gives 6 &gt;
        /// 5, so none start.
        /// </summary>
        [Tooltip("Maximum number of files that can be processing at one time")]
        [SerializeField] private int maxConcurrentFiles = 5;

        // Errors
        
        [Header("Error Toasts")]
        [SerializeField] private ToastData notConnectedToast;
        /// <summary>
        /// tooManyFilesToast is shown with maxConcurrentFiles as its argument and
        /// invalidFileTypeToast with the file name; the other toasts take no arguments.
        /// </summary>
        [SerializeField] private ToastData tooManyFilesToast;
        [SerializeField] private ToastData invalidFileTypeToast;
        [SerializeField] private ToastData blobConfigFailedToast;
        [SerializeField] private ToastData uploadFailedToast;
        [SerializeField] private ToastData analyzeFailedToast;

        // Configuration
        
        [Header("Configuration")] 
        [SerializeField] private UnityEvent<FileEvaluationContainer> onSingleFileUpdate;
        /// <summary>
        /// Receives the whole tracked list. Before raising it, Update consumes every dirty flag, so
        /// onSingleFileUpdate does not also fire for the same changes in that frame.
        /// </summary>
        [SerializeField] private UnityEvent<IEnumerable<FileEvaluationContainer>> onBulkFileUpdate;
        /// <summary>
        /// Created in OnEnable only when still null, so an instance assigned earlier is kept.
        /// </summary>
        private IBlobStorage blobStorage;

        /// <summary>
        /// Holds local uploads (with LocalMetadata) and containers created only from server results
        /// (without it). Records leave the list only when a failed record is replaced, through
        /// DisposeOldFiles, or in OnDestroy.
        /// </summary>
        private List<FileEvaluationContainer> trackedFiles = new();
        /// <summary>
        /// Static, so every instance writes through the same prefixed logger.
        /// </summary>
        private static ICustomLogger logger = new PrefixedLogger(nameof(FilesDataController));

        /// <summary>
        /// A cached settings request shared by all uploads. GetBlobConfigAsync replaces it only
        /// when it is missing or finished with a fault, a cancellation or a null result, and
        /// OnEnable clears it.
        /// </summary>
        private Task<BlobContainerInfo> blobConfigTask;
        /// <summary>
        /// Set by ScheduleBulkUpdate and cleared by the next Update, so many changes in one frame
        /// produce a single bulk event.
        /// </summary>
        private bool scheduleBulkUpdate;
        
        /// <summary>
        /// Created in OnEnable and cancelled and disposed in OnDisable. Its token is copied for
        /// settings and evaluation calls, while polls use destroyCancellationToken instead.
        /// </summary>
        private CancellationTokenSource ctsDisable;
        private CancellationToken disableCancellationToken;
        
        /// <summary>
        /// Exposes the live list itself rather than a copy.
        /// </summary>
        public IReadOnlyList<FileEvaluationContainer> TrackedFiles => trackedFiles;
        
        /// <summary>
        /// Rejects the whole call when there is no connection or the batch is over the limit. A bad
        /// type or a missing file skips only that path. A file whose full path (compared
        /// case-insensitively) and last write time match a record reuses that record, unless the
        /// record has an error, in which case the old record is dropped and the file is uploaded
        /// again.
        /// </summary>
        public void BeginFileProcessing(string[] files)
        {
            if (!SensorServiceProvider.IsConnected)
            {
                notConnectedToast.Display();
                return;
            }
            
            if (files.Length + trackedFiles.Count(d => d.IsProcessing) > maxConcurrentFiles)
            {
                tooManyFilesToast.Display(maxConcurrentFiles);
                return;
            }
                
            // A path passes only if FileUtility recognizes its type and that type's extension is
            // in the server-provided list. A null list is treated as empty, so every file is
            // rejected until that resource loads.
            foreach (string file in files)
            {
                // Validate file
                if (!FileUtility.TryGetFileType(file, out FileType type) ||
                    Array.IndexOf(ServerResourceDataController<string[]>.Resource.Value ?? new string[0], type.Extension) == -1)
                {
                    invalidFileTypeToast.Display(Path.GetFileName(file));
                    logger.LogWarning($"Invalid media file {file}");
                    continue;
                }

                // Runs after the type check, so a missing file with a valid extension gets the
                // upload-failed toast rather than the invalid-type toast.
                if (!File.Exists(file))
                {
                    logger.LogError($"File {file} does not exist"); // somehow?!
                    uploadFailedToast.Display();
                    continue;
                }
                
                FileInfo fileInfo = new FileInfo(file);
                // Do we have an existing file?
                if (TryFindMatchingLocalFile(fileInfo, out FileEvaluationContainer existingData))
                {
                    logger.Log($"File {file} already has an analysis record. Using its analysis result.");
                    
                    // Reuse results that did not fail
                    if (!existingData.HasError)
                    {
                        // Reuse makes no upload or evaluation call; it only moves the metadata to
                        // the top, marks the record active again, resets AlertedState to Undefined
                        // and reports the change through the bulk update.
                        existingData.LocalMetadata.MoveToTop();
                        existingData.Active = true;
                        existingData.AlertedState = SignalState.Undefined;
                        ScheduleBulkUpdate();
                        continue;
                    }
                    
                    trackedFiles.Remove(existingData);
                }   // otherwise process as normal

                // The record is added before ProcessFileAsync starts, so the bulk update at the
                // end of this call includes it.
                FileUploadMetadata localMetadata = new(fileInfo, type.EvaluationType);
                FileEvaluationContainer data = new()
                {
                    LocalMetadata = localMetadata,
                    Active = true
                };
                trackedFiles.Add(data);
                
                // Not awaited, so the files in a batch upload concurrently and this method returns
                // before any upload finishes.
                ProcessFileAsync(data);
            }
            
            ScheduleBulkUpdate();
        }

        /// <summary>
        /// Clears Active on finished records and marks them dirty, then calls Update directly so
        /// listeners hear about it now rather than on the next frame. That call can also start
        /// polls if their periods have elapsed.
        /// </summary>
        public void DeactivateFinishedFiles()
        {
            foreach (FileEvaluationContainer data in trackedFiles)
            {
                if (data.Active && data.Done)
                {
                    data.Active = false;
                    data.SetDirty();
                }
            }
            
            Update();
        }

        // MAIN THREAD (NamedPipeService dispatches pipe messages from its Update)
        public void OnPipeMessage(PipeMessage msg)
        {
            // This is only meant for files, so filter the message
            if (msg.TryRead(PipeMessageTypes.FileConfidence, out FileEvaluationResult result))
                OnNewEvaluationResult(result);
        }

        // Async
        private async Awaitable ProcessFileAsync(FileEvaluationContainer data)
        {
            // On a successful start this transaction stays open; it is finished later by
            // OnNewEvaluationResult when the file is done, or by OnDestroy.
            data.SentrySpan = SentrySdk.StartTransaction("Process File", "function");
            
            FileUploadMetadata.UploadStatus status = await UploadFileAsync(data);
            
            // If starting the evaluation fails, a synthetic TimeoutFailure result is stored so the
            // file settles in the same failed state as a server timeout. On upload or evaluation
            // start failure no result will ever arrive, so the transaction is closed here.
            if (status == FileUploadMetadata.UploadStatus.Success)
            {
                // Evaluation failure
                if (!await StartEvaluateAsync(data))
                {
                    data.UpdateEvaluationResult(new FileEvaluationResult { FileEvaluation = new FileEvaluation { Status = FileEvaluationStatus.TimeoutFailure } });
                    data.SentrySpan.Finish(SpanStatus.InternalError);
                }
            }
            else
            {
                // Upload failure
                data.SentrySpan.Finish(SpanStatus.InternalError);
            }
        }

        // Async
        private async Awaitable<bool> StartEvaluateAsync(FileEvaluationContainer data)
        {
            // The evaluate span is a child of the file transaction when one exists. A null
            // evaluation from the service is the only failure this method checks for.
            data.EvaluateSpan = data.SentrySpan?.StartChild("function", "Evaluate File");

            FileEvaluation evaluation = await SensorServiceProvider.Service.StartEvaluateFileAsync(
                data.LocalMetadata.BlobName,
                data.LocalMetadata.BlobUrl,
                data.LocalMetadata.Type,
                data.EvaluateSpan,
                disableCancellationToken
            );

            if (evaluation == null)
            {
                data.EvaluateSpan?.Finish(SpanStatus.InternalError);
                return false;
            }
            logger.Log($"Beginning file evaluation {evaluation.FileEvaluationId} ({data.LocalMetadata.FilePath})");
            // The started evaluation becomes the stored result, so its status and LastUpdateDate
            // are the baseline that later results are compared against.
            data.UpdateEvaluationResult(new FileEvaluationResult
            {
                FileEvaluation = evaluation,
            });
            return true;
        }

        /// <summary>
        /// Results come here from pipe messages, polls and the user-results fetch. An unknown id
        /// creates a container only for a Processed result. A result dated earlier than the stored
        /// one is ignored, while an equal or missing date replaces it. Example: stored 10:05,
        /// incoming 10:03, so the incoming result is dropped. Spans are closed and the outcome
        /// logged only when the record becomes Done with a changed status, and never for a
        /// container created in this call.
        /// </summary>
        private void OnNewEvaluationResult(FileEvaluationResult result)
        {
            string fileEvalId = result.FileEvaluation.FileEvaluationId;
            // Try to find it in our list
            bool hasNewContainer = false;
            if (!TryFindMatchingFileEvaluation(fileEvalId, out FileEvaluationContainer data))
            {
                // only create new containers if we measured a processed result
                if (result.FileEvaluation.Status != FileEvaluationStatus.Processed)
                {
                    // Nothing, there's no reason to do so!
                    return;
                }
                
                // Create it as a non-local container
                data = new FileEvaluationContainer();
                
                // Add it
                trackedFiles.Add(data);
                
                // That is uncommon
                hasNewContainer = true;
                
                // It could be a lot
                ScheduleBulkUpdate();
            }
            
            // Discard outdated results
            if (data.EvaluationResult?.FileEvaluation?.LastUpdateDate > result.FileEvaluation.LastUpdateDate)
            {
                logger.Log($"An evaluation result for {fileEvalId} was received. Its update was at {result.FileEvaluation.LastUpdateDate:u}" +
                           $" but the current result updated at {data.EvaluationResult?.FileEvaluation?.LastUpdateDate:u}. Ignoring...");
                return;
            }
            
            // Check our state
            FileEvaluationStatus oldStatus = data.EvaluationResult?.FileEvaluation?.Status ?? FileEvaluationStatus.Unprocessed;
            
            // Set it
            data.UpdateEvaluationResult(result);
            
            // The new status is read back from the container after the update, and is compared
            // with oldStatus, which defaults to Unprocessed when no result was stored.
            FileEvaluationStatus newStatus = data.EvaluationResult.FileEvaluation.Status;

            // We're done
            // But if we just created the container we shouldn't log anything because we didn't call it
            if (data.Done && newStatus != oldStatus && !hasNewContainer)
            {
                // A timeout and a Done record with no Confidence both close the evaluate span as
                // InternalError; every Done branch closes the transaction with its default status.
                if (newStatus == FileEvaluationStatus.TimeoutFailure)
                {
                    logger.LogError($"File evaluation {fileEvalId} ({data.HasLocalFile}) timed out");
                    data.EvaluateSpan?.Finish(SpanStatus.InternalError);
                    
                    data.SentrySpan?.Finish();
                }
                // The file failed to analyze
                else if (data.Confidence == null)
                {
                    // We don't know why! It might be invalid some other way so log it
                    logger.LogError($"File evaluation {fileEvalId} ({data.HasLocalFile}) returned no valid confidences");
                    data.EvaluateSpan?.Finish(SpanStatus.InternalError);
                    
                    data.SentrySpan?.Finish();
                }
                else
                {
                    // At least one confidence!
                    if (data.EvaluationResult.UserConfidences.Length > 1)
                    {
                        logger.LogError($"File evaluation {fileEvalId} ({data.HasLocalFile}) has multiple confidences. Using first");
                    }
                    
                    logger.Log($"File evaluation {fileEvalId} ({data.HasLocalFile}) succeeded");
                    // The confidence is serialized to JSON only for the debug log.
                    logger.LogDebug(JsonConvert.SerializeObject(data.Confidence));
                    
                    data.EvaluateSpan?.Finish(SpanStatus.Ok);
                    
                    data.SentrySpan?.Finish();
                }
            }
        }

        /// <summary>
        /// Starting at double.MinValue makes the first Update start both the poll and the external
        /// fetch immediately.
        /// </summary>
        private double lastPollTime = double.MinValue;
        private double lastExternalPollTime = double.MinValue;
        
        // MAIN THREAD
        private async Awaitable PollFileEvaluationsAsync(CancellationToken cancellationToken)
        {
            // At the moment, we throw out failed results, so we have to do it manually
            double start = Time.realtimeSinceStartupAsDouble;

            // Selects records whose latest status is Unprocessed and whose first result is at
            // least pollWaitSeconds old. With the defaults, a file is first polled about 60
            // seconds after its first result and then every 15 seconds.
            FileEvaluationContainer[] files = trackedFiles
                .Where(d => d.EvaluationResult?.FileEvaluation?.Status == FileEvaluationStatus.Unprocessed &&
                            (DateTime.Now - d.FirstResultTime).TotalSeconds >= pollWaitSeconds)
                .ToArray();
            
            // This query is deferred and is re-run by Count, by Select and by the loop below. The
            // loop sets each flag only after that element has passed the filter, so each late file
            // is reported to Sentry and the log once, on its first poll.
            IEnumerable<FileEvaluationContainer> firstPoll = files.Where(d => !d.HasPolled);
            if (firstPoll.Count() > 0)
            {
                string[] firstPollIds = firstPoll.Select(d => d.FileEvaluationId).ToArray();
                SentrySdk.CaptureMessage(
                    $"Some files waited more than {pollWaitSeconds} seconds for a result",
                    s => s.SetExtra("file_eval_ids", firstPollIds),
                    SentryLevel.Warning
                );
                logger.LogWarning($"Some files waited more than {pollWaitSeconds} seconds for a result:\n{string.Join("\n", firstPollIds)}");
            }

            foreach (FileEvaluationContainer data in firstPoll)
            {
                data.HasPolled = true;
            }
            
            // We don't accept many evaluations in most cases, so attach it to the only one or null
            // (Noting that even though we only track one file, technically resource files are tracked too!)
            ISpan parentSpan = files.Length == 1 ? files[0].EvaluateSpan : null;
            
            // All selected ids go out in a single request. With exactly one file, the request is
            // traced under that file's evaluate span.
            string[] fileEvaluationIds = files.Select(d => d.FileEvaluationId).ToArray();
            if (fileEvaluationIds.Length > 0)
            {
                FileEvaluationResult[] results = await SensorServiceProvider.Service
                    .GetFileEvaluationResultsAsync(fileEvaluationIds, parentSpan, cancellationToken);

                // A null response merges nothing, but stale-file timeouts can still run below.
                if (results != null)
                {
                    foreach (FileEvaluationResult result in results)
                        OnNewEvaluationResult(result);
                    
                }

                // Timeouts run only when the request returned within pollPeriodSeconds of start; a
                // 20-second round trip against the 15-second default skips them for this poll.
                // They also run only when at least one file was polled.
                if (Time.realtimeSinceStartupAsDouble - start < pollPeriodSeconds)
                    TimeoutStaleFiles();
            }
        }

        // Async
        private async Awaitable UpdateExternalFilesAsync(CancellationToken cancellationToken)
        {
            // Merges only results updated within maxAgeSeconds. A result with no LastUpdateDate
            // gives a null difference, so the comparison is false and the result is skipped.
            // Untracked results become containers only if they are Processed.
            FileEvaluationResult[] results = await SensorServiceProvider.Service.GetFileResultsForUserAsync(cancellationToken);

            if (results != null)
            {
                // Now when this is called, we can assume this is new data.
                DateTime now = DateTime.UtcNow;

                foreach (FileEvaluationResult result in results
                             .Where(r => (now - r.FileEvaluation.LastUpdateDate?.ToUniversalTime())?.TotalSeconds < maxAgeSeconds))
                    OnNewEvaluationResult(result);   
            }
        }
        
        /// <summary>
        /// Writes TimeoutFailure directly into the stored result, and the dirty flag alone notifies
        /// listeners. LastUpdateDate is set to now so that any server result dated earlier is
        /// discarded by OnNewEvaluationResult. A missing LastUpdateDate gives age 0, so such a
        /// record never times out here. Example: last update 10:00:00, now 10:05:01, age 301 &gt;
        /// 300, so the record is marked failed.
        /// </summary>
        private void TimeoutStaleFiles()
        {
            DateTime now = DateTime.UtcNow;
            
            foreach (FileEvaluationContainer data in trackedFiles)
            {
                if (data.IsAnalyzing)
                {
                    double age = (now - (data.EvaluationResult?.FileEvaluation?.LastUpdateDate ?? now)).TotalSeconds;
                    if (age > analysisTimeoutSeconds)
                    {
                        logger.LogError($"File evaluation {data.FileEvaluationId} has been analyzing for {age:0.0} seconds and will be assumed stale.");
                        data.EvaluationResult.FileEvaluation.LastUpdateDate = now;
                        data.EvaluationResult.FileEvaluation.Status = FileEvaluationStatus.TimeoutFailure;
                        data.SetDirty();
                    }
                }
            }
        }

        /// <summary>
        /// Removes only finished records whose LastApproximateUpdateTime is at least maxAgeSeconds
        /// old; a null time gives a null difference and the record stays. Records are removed from
        /// a snapshot array, so trackedFiles is not modified while it is being enumerated.
        /// </summary>
        private void DisposeOldFiles()
        {
            DateTime now = DateTime.UtcNow;
            
            // However, unlike the ungraceful timeouts, we regularly prune successful results
            FileEvaluationContainer[] fileContainers = trackedFiles
                .Where(r => r.Done && (now - r.LastApproximateUpdateTime?.ToUniversalTime())?.TotalSeconds >= maxAgeSeconds)
                .ToArray();

            if (fileContainers.Length == 0)
                return;

            // Remove them
            foreach (FileEvaluationContainer container in fileContainers)
                trackedFiles.Remove(container);
            
            // That is a lot
            ScheduleBulkUpdate();
        }

        /// <summary>
        /// Only sets a flag; nothing is sent until the next Update.
        /// </summary>
        private void ScheduleBulkUpdate()
        {
            scheduleBulkUpdate = true;
        }

        /// <summary>
        /// Compares normalized full paths case-insensitively and last write times exactly, so a
        /// file edited at the same path counts as new. When several records match, the earliest in
        /// list order is returned.
        /// </summary>
        private bool TryFindMatchingLocalFile(FileInfo fileInfo, out FileEvaluationContainer data)
        {
            data = trackedFiles
                .Where(c => c.HasLocalFile)
                .Where(c => string.Equals(
                    fileInfo.FullName,
                    Path.GetFullPath(c.LocalMetadata.FilePath),
                    StringComparison.OrdinalIgnoreCase))
                .Where(c => fileInfo.LastWriteTime == c.LocalMetadata.FileWriteTime)
                .FirstOrDefault();
            return data != null;
        }
        
        /// <summary>
        /// Uses ordinal string equality and returns the earliest match; a null id matches records
        /// whose id is also null.
        /// </summary>
        private bool TryFindMatchingFileEvaluation(string fileEvalId, out FileEvaluationContainer data)
        {
            data = trackedFiles.Where(c => c.FileEvaluationId == fileEvalId)
                .FirstOrDefault();
            return data != null;
        }

        /// <summary>
        /// Order matters: a pending bulk update consumes every dirty flag before the per-file pass,
        /// so a frame with a bulk event raises no single-file events. Each timer resets when its
        /// poll starts rather than when it ends, so a slow poll can overlap the next one.
        /// DisposeOldFiles runs synchronously, before the external results are merged.
        /// </summary>
        private void Update()
        {
            if (scheduleBulkUpdate)
            {
                scheduleBulkUpdate = false;
                
                foreach (FileEvaluationContainer data in TrackedFiles)
                {
                    data.ConsumeIsDirty();
                }
                
                onBulkFileUpdate.Invoke(TrackedFiles);
            }
            
            foreach (FileEvaluationContainer data in TrackedFiles)
            {
                if (data.ConsumeIsDirty())
                    onSingleFileUpdate.Invoke(data);
            }

            if (Time.realtimeSinceStartupAsDouble - lastPollTime >= pollPeriodSeconds)
            {
                lastPollTime = Time.realtimeSinceStartupAsDouble;
                _ = PollFileEvaluationsAsync(destroyCancellationToken);
            }
            
            if (Time.realtimeSinceStartupAsDouble - lastExternalPollTime >= externalPollPeriodSeconds)
            {
                lastExternalPollTime = Time.realtimeSinceStartupAsDouble;
                _ = UpdateExternalFilesAsync(destroyCancellationToken);
                DisposeOldFiles();
            }
        }

        // Async
        private async Awaitable<BlobContainerInfo> GetBlobConfigAsync()
        {
            // Set the task if necessary
            // If the task was successful, this does not need to be called
            if (blobConfigTask == null || (blobConfigTask.IsCompleted && (!blobConfigTask.IsCompletedSuccessfully || blobConfigTask.Result == null)))
            {
                // A pending or successful task is reused, so concurrent uploads share one settings
                // request. The continuation turns a failed request, or missing or invalid base
                // URL, container name or SAS token entries, into a null result, which makes the
                // next call issue a fresh request.
                blobConfigTask = SensorServiceProvider.Service.GetSettingsAsync(disableCancellationToken)
                    .ContinueWith(task =>
                    {
                        // We want just the values we magically know are there
                        Dictionary<string, string> dictionary = task.IsCompletedSuccessfully ? task.Result : null;
                        if (dictionary == null)
                            return null;
                        
                        BlobContainerInfo info = new BlobContainerInfo
                        {
                            BaseUrl = dictionary.GetValueOrDefault("FileBlobStorageBaseUrl"),
                            ContainerName = dictionary.GetValueOrDefault("FileBlobStorageContainerName"),
                            SasToken = dictionary.GetValueOrDefault("FileBlobStorageSasToken"),
                        };
                        
                        if (!info.IsValid)
                        {
                            logger.LogError("Invalid BlobContainerInfo retrieved from settings");
                            return null;
                        }

                        return info;
                    });
            }
            
            // A null result means no usable config; the caller treats that as an upload error.
            return await blobConfigTask;
        }
        
        // Async
        private async Awaitable<FileUploadMetadata.UploadStatus> UploadFileAsync(FileEvaluationContainer data)
        {
            // Every exit marks data dirty, and the finally block calls FinalizeUpload on all
            // paths, including early returns and exceptions not caught here. A missing config
            // returns Error directly without calling ErrorUploadingState; the other paths return
            // upload.Status. Cancellation comes from the metadata's own UploadCancellationToken,
            // not from the disable token.
            FileUploadMetadata upload = data.LocalMetadata;
            logger.Log($"Uploading file {upload.FilePath} (length {upload.FileLength})");
            
            try
            {
                // This will never go away in the run-time, so I don't think we need cancellation tokens here
                upload.BeginUploadingState();
                data.SetDirty();

                BlobContainerInfo blobContainerInfo = await GetBlobConfigAsync();
                if (blobContainerInfo == null)
                {
                    logger.Log("File processing was canceled before it could be completed (no blob config)");
                    blobConfigFailedToast.Display();
                    return FileUploadMetadata.UploadStatus.Error;
                }
                
                // Progress<T> runs its handler through the SynchronizationContext captured here,
                // so progress values reach the metadata on that context.
                IProgress<float> progress = new Progress<float>(p => upload.UpdateUploadingProgress(p));

                // https://learn.microsoft.com/en-us/azure/storage/blobs/storage-quickstart-blobs-dotnet#upload-blobs-to-a-container
                string publicUrl;
                try
                {
                    publicUrl = await blobStorage.UploadBlobAsync(
                        blobContainerInfo,
                        upload.FilePath,
                        upload.BlobName,
                        progress,
                        data.SentrySpan,
                        upload.UploadCancellationToken
                    );
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is logged without a toast, unlike the other upload failures
                    // below.
                    logger.Log("File processing was canceled before it could be completed");
                    upload.ErrorUploadingState();
                    data.SetDirty();
                    return upload.Status;
                }
                catch (Exception e)
                {
                    uploadFailedToast.Display();
                    logger.LogException(e);
                    upload.ErrorUploadingState();
                    data.SetDirty();
                    return upload.Status;
                }
               
                // The upload must return a non-empty URL, because FinishUploadingState stores it
                // for the evaluation request.
                if (string.IsNullOrEmpty(publicUrl))
                {
                    uploadFailedToast.Display();
                    upload.ErrorUploadingState();
                    data.SetDirty();
                    return upload.Status;
                }
                   
                // Error state will automatically be set if this method call has any issues (e.g. file length not set)
                upload.FinishUploadingState(publicUrl);
                data.SetDirty();
                return upload.Status;
            }
            finally
            {
                // Runs after every return above, so each attempt's upload state is finalized
                // whether it succeeded, failed or threw.
                upload.FinalizeUpload();
                data.SetDirty();
            }
        }

        // Editor callback
        private void OnEnable()
        {
            // Sets up what uploads and settings calls need before any file can be processed.
            if (blobStorage == null)
                blobStorage = new AzureBlobStorage();

            // Cleared so that a request cancelled by the previous OnDisable is not reused after
            // re-enabling.
            blobConfigTask = null;
            
            ctsDisable = new CancellationTokenSource();
            disableCancellationToken = ctsDisable.Token;
        }

        // Editor callback
        private void OnDisable()
        {
            // Local records' uploads are finalized before the token is cancelled.
            foreach (FileEvaluationContainer data in trackedFiles)
            {
                if (data.HasLocalFile)
                {
                    data.LocalMetadata.FinalizeUpload();
                }
            }

            if (ctsDisable != null)
            {
                // Cancelling ends in-flight settings and evaluation calls that hold this token;
                // the source is then disposed and nulled so OnEnable creates a new one.
                ctsDisable.Cancel();
                ctsDisable.Dispose();
                ctsDisable = null;
            }
        }

        private void OnDestroy()
        {
            // Disposes local metadata and finishes both spans as Cancelled for every record still
            // in the list, including records whose spans were already finished, and then empties
            // the list.
            foreach (FileEvaluationContainer container in trackedFiles)
            {
                container.LocalMetadata?.Dispose();
                container.EvaluateSpan?.Finish(SpanStatus.Cancelled);
                container.SentrySpan?.Finish(SpanStatus.Cancelled);
            }

            trackedFiles.Clear();
        }
    }
}
