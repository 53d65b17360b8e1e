using System;
using System.Collections.Generic;
using System.Linq;
using Elrelio.Client.Data;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.UI.Components;
using Elrelio.Client.UI.Utility;
using UnityEngine;
using UnityEngine.UI;
using Unity.Profiling;

namespace Elrelio.Client.UI.Controllers
{
    /// <summary>
    /// Shows tracked files as a pooled list, up to maxFilesDisplayed entries. Active files are
    /// sorted by sorting rank and placed above a divider; inactive ones follow, newest update
    /// first. UpdateFiles rebuilds this order, stores the divider position in pastFilesIndex and
    /// passes the list to UpdateListItems. BeforeElementPass then inserts the divider when it
    /// reaches that index. UpdateSingleFile only refreshes an existing row and never reorders.
    /// </summary>
    public class FilesListController : OptimizedListController<FileEvaluationContainer, FileConfidenceObjectHandler>
    {
        [SerializeField] private FilesUIController uiController;
        [SerializeField] private RectTransform filesContainer;
        [SerializeField] private FileConfidenceObjectHandler fileConfidencePrefab;

        [SerializeField] private RectTransform contentDivider;
        
        // Options
        [SerializeField] private float defaultConfidenceHeight = 50;
        
        [Tooltip("Maximum number of files to display in the list at once")]
        [SerializeField] private int maxFilesDisplayed = 10;
        [SerializeField] private bool alwaysShowDivider;
        
        /// <summary>
        /// -1 means no divider; otherwise it is the index of the first displayed file placed below
        /// the divider.
        /// </summary>
        private int pastFilesIndex = -1;
        
        /// <summary>
        /// Updates are dropped while this component is disabled, so enabling it redraws from the
        /// currently tracked files.
        /// </summary>
        private void OnEnable()
        {
            UpdateFiles(uiController.DataController.TrackedFiles);
        }

        public void UpdateSingleFile(FileEvaluationContainer file)
        {
            if (!isActiveAndEnabled)
                return;
            using var marker = new ProfilerMarker("UpdateSingleFile").Auto();
            // Check if has already list object
            var obj = listObjects.Find(o => o.File == file);
            // Only a file that already has a row is refreshed; any other file waits for the next
            // UpdateFiles call.
            if (obj != null)
            {
                obj.Setup(file);
            }
        }
        
        public void UpdateFiles(IEnumerable<FileEvaluationContainer> files)
        {
            if (!isActiveAndEnabled)
                return;
            using var marker = new ProfilerMarker("UpdateFiles").Auto();
            // Active files come first, highest SortingRank first.
            IEnumerable<FileEvaluationContainer> aboveDivider = files
                .Where(d => IncludeAboveDivider(d))
                .OrderByDescending(d => d.LocalMetadata.SortingRank);
            // Inactive files sort by last update time, newest first; a null time maps to the
            // default DateTime and sorts last.
            IEnumerable<FileEvaluationContainer> belowDivider = files
                .Where(d => !IncludeAboveDivider(d))
                .OrderByDescending(d => d.LastApproximateUpdateTime?.ToUniversalTime() ?? default);
            // Prepare list
            var displayedFiles = new List<FileEvaluationContainer>(
                aboveDivider.Concat(belowDivider).Take(maxFilesDisplayed)
            );
            // Hide list on no files
            listLayoutElement.gameObject.SetActive(displayedFiles.Count() > 0);

            // Inject divider
            pastFilesIndex = -1;
            // The divider starts hidden each update and is shown again only when BeforeElementPass
            // reaches pastFilesIndex.
            contentDivider.gameObject.SetActive(false);
            // With alwaysShowDivider, a list that starts with an inactive file gets the divider at
            // index 0. Otherwise the divider marks the first change from active to inactive, so
            // [A, A, I] gives 2, and an all-active or all-inactive list gives -1.
            if (alwaysShowDivider && displayedFiles.Count > 0 && !IncludeAboveDivider(displayedFiles[0]))
            {
                pastFilesIndex = 0;
            }
            else
            {
                for (int i = 0; i < displayedFiles.Count - 1; i++)
                {
                    if (IncludeAboveDivider(displayedFiles[i]) && !IncludeAboveDivider(displayedFiles[i+1]))
                    {
                        pastFilesIndex = i+1;
                        break;
                    }
                }
            }
            
            UpdateListItems(displayedFiles);
        }

        /// <summary>
        /// The divider is measured after a forced layout rebuild, placed at the running height, and
        /// pushes the element at this index down; at height 120, with a 30-high divider and spacing
        /// 8, the result is 158.
        /// </summary>
        protected override float BeforeElementPass(FileEvaluationContainer value, int index, float currentHeight)
        {
            if (pastFilesIndex != -1 && pastFilesIndex == index)
            {
                contentDivider.gameObject.SetActive(true);
                LayoutRebuilder.ForceRebuildLayoutImmediate(contentDivider);
                float divHeight = LayoutUtility.GetPreferredHeight(contentDivider);
                SetRawOffset(contentDivider, currentHeight, divHeight);
                currentHeight += divHeight + spacing;
            }

            return currentHeight;
        }

        /// <summary>
        /// Only the Active flag decides which side of the divider a file falls on.
        /// </summary>
        private bool IncludeAboveDivider(FileEvaluationContainer file) => file.Active;
        
        #region OptimizedListController

        protected override FileConfidenceObjectHandler CreateListObject()
        {
            return Instantiate(fileConfidencePrefab, filesContainer, false);
        }

        protected override void ReleaseListObject(FileConfidenceObjectHandler obj)
        {
            obj.gameObject.SetActive(false);
            obj.Clear();
        }

        protected override void ReacquireListObject(FileConfidenceObjectHandler obj)
        {
            obj.gameObject.SetActive(true); // set active for these
        }
        
        protected override void DestroyListObject(FileConfidenceObjectHandler obj)
        {
            Destroy(obj.gameObject);
        }

        protected override string GetListKey(FileEvaluationContainer value)
        {
            // The key links a file to its existing row across updates.
            return value.Key;
        }

        protected override FileEvaluationContainer GetListValue(FileConfidenceObjectHandler obj)
        {
            return obj.File;
        }

        protected override void UpdateListObject(FileConfidenceObjectHandler obj, FileEvaluationContainer value, int index)
        {
            obj.Setup(value);
        }

        protected override float GetHeight(FileEvaluationContainer value)
        {
            // Fixed estimate for a file without a row; the row overload returns the collapse
            // element's real height.
            return defaultConfidenceHeight;
        }

        protected override float GetHeight(FileConfidenceObjectHandler obj)
        {
            return obj.ConfidenceObjectHandler.CollapseElement.Height;
        }

        protected override bool IsListObjectPersistent(FileConfidenceObjectHandler obj)
        {
            // A partly expanded row counts as persistent.
            return obj.ConfidenceObjectHandler.CollapseElement.IsPartiallyExpanded;
        }

        protected override bool IsListValuePersistent(FileEvaluationContainer value, int index)
        {
            // True if valid and not completed (i.e. is scanning or is pending inquiry)
            return value.Active && !value.Completed;
        }

        #endregion
    }
}
