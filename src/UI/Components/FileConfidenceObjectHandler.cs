/*
 * Shows an uploaded or remote file evaluation on a ConfidenceObjectHandler card. Setup stores the
 * FileEvaluationContainer and fills in the name, icon, previews, status texts, colours and
 * open-file button according to whether the file is processing, completed or failed; Clear blanks
 * the card. OnEnable re-runs Setup with the stored file and seeds the progress bar, and Update
 * then tracks upload progress each frame while the file is processing. DefaultExecutionOrder(1)
 * makes its Unity callbacks run after those of components at the default order.
 */
using System;
using System.IO;
using Elrelio.Client.Data;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Blobs;
using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Components
{
    /// <summary>
    /// A variant of the ConfidenceObjectHandler that is specifically set up for displaying uploaded local files.
    /// </summary>
    [DefaultExecutionOrder(1)]
    public class FileConfidenceObjectHandler : MonoBehaviour
    {
        #region Variables

        [field: Header("References")]
        [field: SerializeField] public ConfidenceObjectHandler ConfidenceObjectHandler { get; private set; }
        [SerializeField] private OpenUrlButton openFileButton;
        [SerializeField] private SmoothProgressBar progressBar;
        [SerializeField] private Image fileIconImage;
        [SerializeField] private UriImage detailsPreview;
        [SerializeField] private GameObject audioObject;
        [SerializeField] private GameObject noPreviewObject;
        [SerializeField] private GameObject[] playableMediaIcons;

        [Header("Icons")]
        [SerializeField] private Sprite imageIcon;
        [SerializeField] private Sprite audioIcon;
        [SerializeField] private Sprite videoIcon;
        [SerializeField] private Sprite emailIcon;
        [SerializeField] private Sprite fallbackIcon;

        [Header("Text")]
        [SerializeField] private string uploadingStatus;
        [SerializeField] private string uploadingFindings;
        [SerializeField] private string analyzingStatus;
        [SerializeField] private string analyzingFindings;
        [SerializeField] private string errorSecondary;
        [SerializeField] private string errorStatus;

        [Header("Colors")]
        [SerializeField] private Color loadingColor;
        [SerializeField] private Color errorColor;

        public FileEvaluationContainer File { get; private set; }

        #endregion

        #region UI

        public void Setup(FileEvaluationContainer file)
        {
            File = file;

            // A null file is stored, but the card is left as it was; Clear is what blanks it.
            if (File is null)
                return;

            // Basic text elements
            var fileName = Path.GetFileName(File.HasLocalFile
                ? File.LocalMetadata.FilePath
                : AzureBlobStorage.GetFileName(File.EvaluationResult.FileEvaluation.FileName));
            // The name comes from the local file path when there is one, otherwise from the
            // evaluation's file name passed through AzureBlobStorage.GetFileName. Path.GetFileName
            // then keeps only the last path segment.
            ConfidenceObjectHandler.SetPrimaryText(fileName);

            // Details UI
            fileIconImage.sprite = GetIconFromFileType(file.FileEvaluationType);
            ConfidenceObjectHandler.AvatarImage.SetUri(file.AccessUri);
            detailsPreview.SetUri(file.AccessUri);

            // Audio files show the audio object; every other type shows the no-preview object
            // instead.
            var showAudio = file.FileEvaluationType == FileEvaluationType.Audio;
            audioObject.SetActive(showAudio);
            noPreviewObject.SetActive(!showAudio);

            // Play icons appear only for video files.
            var showVideoIcons = file.FileEvaluationType == FileEvaluationType.Video;
            foreach (var playableMediaIcon in playableMediaIcons)
                playableMediaIcon.SetActive(showVideoIcons);

            // Progress bar
            progressBar.gameObject.SetActive(File.IsProcessing);

            // We need to update for multiple cases, so we separate them out by function
            if (File.IsProcessing)
            {
                // While processing, the secondary text and safety icon are cleared and the loading
                // colour is applied. Status and findings are set only when uploading or analyzing;
                // otherwise they keep their previous text.
                ConfidenceObjectHandler.SetSecondaryText("");
                ConfidenceObjectHandler.SafetyIcon.Clear();
                ConfidenceObjectHandler.UpdateSafetyColors(loadingColor);

                // Analysis
                if (File.IsUploading)
                {
                    ConfidenceObjectHandler.SetStatusText(uploadingStatus);
                    ConfidenceObjectHandler.SetFindingsText(uploadingFindings);
                }
                else if (File.IsAnalyzing)
                {
                    ConfidenceObjectHandler.SetStatusText(analyzingStatus);
                    ConfidenceObjectHandler.SetFindingsText(analyzingFindings);
                }
            }
            else if (File.Completed)
            {
                // Converts the last update to local time and prints it with the general short
                // date/time pattern. A missing date leaves the secondary text empty.
                var lastUpdateDate = File.EvaluationResult.FileEvaluation.LastUpdateDate?.ToLocalTime();
                ConfidenceObjectHandler.SetSecondaryText(lastUpdateDate.HasValue
                    ? $"{lastUpdateDate:g}"
                    : "");

                // Icon, status, long status and colour all come from the file's confidence data.
                // The colour string goes through the parsing overload, so unparsable text gives
                // the fallback grey.
                ConfidenceObjectHandler.SafetyIcon.SetUrl(File.Confidence.StatusIconUrl);
                ConfidenceObjectHandler.SetStatusText(File.Confidence.Status);
                ConfidenceObjectHandler.SetFindingsText(File.Confidence.LongStatus);
                ConfidenceObjectHandler.UpdateSafetyColors(File.Confidence.StatusColor);
            }
            else if (File.HasError)
            {
                ConfidenceObjectHandler.SetSecondaryText(errorSecondary);
                ConfidenceObjectHandler.SafetyIcon.Clear();
                ConfidenceObjectHandler.SetStatusText(errorStatus);
                // The findings wording is chosen in order. An upload error gives the uploading
                // message. Otherwise a timeout failure gives the analyzing message. Otherwise
                // existing user confidences give the generic message, and anything else gives the
                // analyzing message.
                ConfidenceObjectHandler.SetFindingsText(File.LocalMetadata?.Status == FileUploadMetadata.UploadStatus.Error
                    ? "An internal error occurred while uploading the file."
                    : File.EvaluationResult?.FileEvaluation?.Status == FileEvaluationStatus.TimeoutFailure
                        ? "An internal error occurred while analyzing the file."
                        : File.EvaluationResult?.UserConfidences != null
                            ? "An internal error occurred."
                            : "An internal error occurred while analyzing the file.");
                ConfidenceObjectHandler.UpdateSafetyColors(errorColor);
            }

            // Open file button
            var openUrl = GetOpenUrl();
            // If the file is in none of the three states, the status texts are left unchanged. The
            // open button is hidden when GetOpenUrl returns null or empty.
            openFileButton.gameObject.SetActive(!string.IsNullOrEmpty(openUrl));
            openFileButton.Url = openUrl;

            // Refresh height
            ConfidenceObjectHandler.CollapseElement.RefreshHeight();
        }

        /// <summary>
        /// Resets every text and passes a null string to the colour overload, so its parsing
        /// decides the colour, with fallbackStatusColor used on failure. It then clears both images
        /// and the icon and collapses the card without animation.
        /// </summary>
        public void Clear()
        {
            ConfidenceObjectHandler.SetPrimaryText("");
            ConfidenceObjectHandler.SetSecondaryText("");
            ConfidenceObjectHandler.SetFindingsText("");
            ConfidenceObjectHandler.SetStatusText("");
            ConfidenceObjectHandler.UpdateSafetyColors(null as string);
            ConfidenceObjectHandler.AvatarImage.Clear();
            ConfidenceObjectHandler.SafetyIcon.Clear();
            detailsPreview.Clear();
            ConfidenceObjectHandler.CollapseElement.SetExpandedInstant(false);
        }

        private string GetOpenUrl()
        {
            // Returns null when there is no file or access URI, which hides the open button. For
            // Azure blob storage hosts, UriBuilder drops the query string and keeps the scheme,
            // host and path; other URIs are returned whole.
            var fileUri = File?.AccessUri;
            if (fileUri == null)
                return null;

            // Just open the main Azure URL (without other storage metadata)
            if (fileUri.Host.Contains("blob.core.windows.net"))
                return new UriBuilder(fileUri) { Query = "" }.ToString();

            // Just return the main file URL
            return fileUri.ToString();
        }

        /// <summary>
        /// Any type other than image, video, audio or email maps to fallbackIcon.
        /// </summary>
        private Sprite GetIconFromFileType(FileEvaluationType type)
        {
            return type switch
            {
                FileEvaluationType.Image => imageIcon,
                FileEvaluationType.Video => videoIcon,
                FileEvaluationType.Audio => audioIcon,
                FileEvaluationType.Email => emailIcon,
                _ => fallbackIcon
            };
        }

        #endregion

        #region MonoBehaviour

        private void OnEnable()
        {
            // Re-applies the stored file, since its state may have changed while the object was
            // disabled.
            Setup(File);

            // Without local metadata the progress starts at 0. Shimmer turns on only once progress
            // reaches 1; for example, 0.4 leaves it off and 1.0 turns it on.
            var progress = File?.LocalMetadata?.UploadProgress ?? 0;
            progressBar.SetFillAmount(progress, true);
            progressBar.SetShimmer(progress >= 1f);
        }

        /// <summary>
        /// Polling stops once processing ends; Setup hides the bar the next time it runs.
        /// </summary>
        private void Update()
        {
            // Update progress constantly
            if (File is {IsProcessing: true})
            {
                progressBar.SetFillAmount(File.LocalMetadata.UploadProgress, false);
                progressBar.SetShimmer(File.LocalMetadata.UploadProgress >= 1f);
            }
        }

        #endregion
    }
}
