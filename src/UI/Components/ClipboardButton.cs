using System;
using System.Linq;
using Elrelio.Client.Services.Clipboard;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.UI.Components.Toasts;
using Elrelio.Client.UI.Utility;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Elrelio.Client.UI.Components
{
    /// <summary>
    /// Enables the paste button while the clipboard holds files or a bitmap image, polls the
    /// clipboard on a timer while enabled, and passes pasted paths to the file data controller.
    /// </summary>
    public class ClipboardButton : MonoBehaviour, IPointerEnterHandler
    {
        #region Variables

        [Header("References")]
        [SerializeField] private FilesDataController dataController;
        [SerializeField] private VerticalIconButton iconButton;

        [Tooltip("Tooltip when there is no media file/image in the user's clipboard")]
        [SerializeField] private string emptyClipboardTooltip;
        [Tooltip("Tooltip when there is a media file in the user's clipboard, where {0} is replaced by the file name")]
        [SerializeField] private string fileClipboardTooltip;
        [Tooltip("Tooltip when there is a media file in the user's clipboard and the platform doesn't support fetching the file name")]
        [SerializeField] private string singleFileTooltip;
        [Tooltip("Tooltip when there are multiple files in the clipboard")]
        [SerializeField] private string multipleFilesTooltip;
        [Tooltip("Tooltip when there is a bitmap image in the user's clipboard")]
        [SerializeField] private string imageClipboardTooltip;

        [Tooltip("Displayed if a clipboard operation fails during pasting")]
        [SerializeField] private ToastData clipboardFailedToast;
        [Tooltip("Displayed if a clipboard operation fails during pasting due to insufficient permissions")]
        [SerializeField] private ToastData clipboardFailedFromPermissionsToast;

        [Header("Configuration")]
        [Tooltip("Number of seconds in between each automatic clipboard refresh, while this object is active/enabled")]
        [SerializeField] private float refreshPeriod = 1f;

        private bool filesInClipboard;
        private bool imageInClipboard;
        /// <summary>
        /// Starting at double.MinValue makes the elapsed-time check in Update pass on the first
        /// frame, even before any refresh has run.
        /// </summary>
        private double lastRefreshTime = double.MinValue;

        #endregion

        #region Public API

        public void RefreshClipboard()
        {
            using var _ = new ProfilerMarker("RefreshClipboard").Auto();

            // Update last refresh time
            lastRefreshTime = Time.realtimeSinceStartupAsDouble;

            // Check for data in the clipboard
            try
            {
                // If either query throws, both flags are cleared, so the button is disabled rather
                // than left in a stale state.
                filesInClipboard = ClipboardManager.AreFilesInClipboard();
                imageInClipboard = ClipboardManager.IsImageInClipboard();
            }
            catch (Exception ex)
            {
                // presumably a temporary failure or lack of needed permissions
                Debug.LogException(ex);
                filesInClipboard = false;
                imageInClipboard = false;
            }

            // Update button
            UpdateButton();
        }

        /// <summary>
        /// Files take priority over an image. An empty clipboard returns silently. A null or empty
        /// path list shows a failure toast instead of reaching the data controller.
        /// </summary>
        public void PasteClipboard()
        {
            // Final refresh of clipboard, to immediately open a file that was just copied now
            RefreshClipboard();

            // Check files first
            string[] filePaths = null;
            if (filesInClipboard)
            {
                // Read clipboard files
                filePaths = ClipboardManager.ReadClipboardFiles().ToArray();
            }
            // Then check image second, since copying a file in Windows can also provide a preview image
            else if (imageInClipboard)
            {
                // Create temp file for image, as the data controller can't process arbitrary bytes or Unity textures
                string fileName = ClipboardManager.ExportClipboardImageToFile();
                // A null or empty export leaves filePaths null, which falls into the failure-toast
                // branch below.
                if (!string.IsNullOrEmpty(fileName))
                    filePaths = new[] {fileName};
            }
            // Do nothing if clipboard is empty
            else
            {
                return;
            }

            // Check for file access errors since pasting a file without persistent access will return an empty array
            if (filePaths == null || filePaths.Length == 0)
            {
                // The permissions toast is shown only when support reports Deny; every other
                // failure gets the generic toast.
                if (ClipboardManager.GetClipboardSupport() == ClipboardSupport.Deny)
                    clipboardFailedFromPermissionsToast.Display();
                else
                    clipboardFailedToast.Display();
                return;
            }

            // Send to data controller
            dataController.BeginFileProcessing(filePaths);
        }

        #endregion

        #region MonoBehaviour

        private void OnEnable()
        {
            RefreshClipboard();
        }

        /// <summary>
        /// Uses unscaled realtime, so timeScale has no effect. With refreshPeriod 1, a refresh at
        /// 10.0 s next runs on the first frame at or after 11.0 s.
        /// </summary>
        private void Update()
        {
            // Refresh clipboard on a schedule
            if (Time.realtimeSinceStartupAsDouble - lastRefreshTime >= refreshPeriod)
                RefreshClipboard();

            // Handle paste event
            if (Input.GetKeyDown(KeyCode.V) && UIUtility.IsPressingPrimaryModifierKey())
            {
                // Paste fires whenever this object is active, not only when the button has focus.
                // PasteClipboard refreshes first, so the flags are current.
                PasteClipboard();
            }
        }

        #endregion

        #region UI

        private void UpdateButton()
        {
            // Only interactability is updated on each poll. The tooltip is built lazily on hover
            // so the clipboard is not queried for it every period.
            iconButton.SetInteractable(
                filesInClipboard || imageInClipboard ? VerticalIconButton.InteractableType.Full : VerticalIconButton.InteractableType.Disabled, false);
        }

        private void UpdateTooltip()
        {
            var tooltip = emptyClipboardTooltip;

            // If a clipboard call throws, the finally still applies the tooltip chosen so far,
            // then the exception propagates.
            try
            {
                // Display different message based on whether there's a file or image (or both!) in the clipboard
                if (filesInClipboard)
                {
                    // Check how many items are in the clipboard
                    if (ClipboardManager.CountFilesInClipboard() == 1)
                    {
                        // We can only retrieve the file name if clipboard support allows it
                        if (ClipboardManager.GetClipboardSupport() == ClipboardSupport.Allow)
                        {
                            // Retrieve the first file path we can, which usually only has one
                            var clipboardFile = ClipboardManager.ReadClipboardFiles().FirstOrDefault();
                            if (!string.IsNullOrWhiteSpace(clipboardFile))
                                tooltip = string.Format(fileClipboardTooltip, System.IO.Path.GetFileName(clipboardFile));
                            else
                                tooltip = singleFileTooltip;
                        }
                        else
                        {
                            tooltip = singleFileTooltip;
                        }
                    }
                    else
                    {
                        tooltip = multipleFilesTooltip;
                    }
                }
                else if (imageInClipboard)
                {
                    tooltip = imageClipboardTooltip;
                }
            }
            finally
            {
                iconButton.SetTooltip(tooltip);
            }
        }

        #endregion

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Update the tooltip when moused over, to avoid spamming the clipboard handlers
            UpdateTooltip();
        }
    }
}
