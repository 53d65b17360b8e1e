/*
 * Default file screen that always reports itself valid and shows the upload entry points according
 * to the server's list of supported file types. On enable, it asks the capture service, if
 * present, to recheck compatibility and then applies the current supported-types resource. Later
 * updates come through OnSupportedFileTypesUpdate and apply only while it is enabled.
 */
using System;
using System.Linq;
using Elrelio.Client.UI.Components;
using Elrelio.Client.Services.Capture;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Controllers;
using UnityEngine;

namespace Elrelio.Client.UI.Controllers
{
    public class FileMainScreen : FileScreenController
    {
        [SerializeField] private GameObject fileButton;
        [SerializeField] private CaptureButton captureButton;
        [SerializeField] private GameObject clipboardButton;
        [SerializeField] private GameObject loadingObject;
        [SerializeField] private GameObject failTypesObject;
        [SerializeField] private GameObject noTypesObject;
        
        public override bool HandleActiveQuery() => true;

        public override void UpdateScreenActive(bool active)
        {
            base.UpdateScreenActive(active);
            if (active)
                captureButton.UpdateButtonState(); // always update button for most up-to-date binding status
        }

        public void OnSupportedFileTypesUpdate(Data.ServerResource<string[]> resource)
        {
            if (!isActiveAndEnabled)
                return;
            
            // A null Value makes `?.Length > 0` false, so types count only after a successful
            // fetch that returned a non-empty array.
            bool hasTypes = resource.HasSuccessfullyFetched && resource.Value?.Length > 0;
            
            fileButton.SetActive(hasTypes);
            // Screen capture also needs the exact string "png" among the types; {"jpg","png"}
            // shows the button, and {"PNG"} does not.
            captureButton.gameObject.SetActive(hasTypes && resource.Value.Contains("png"));
            clipboardButton.SetActive(hasTypes);
            
            // Loading shows until the first fetch attempt, a failed attempt shows the failure
            // object, and a successful but empty fetch shows the no-types object.
            loadingObject.SetActive(!resource.HasTriedFetch);
            failTypesObject.SetActive(resource.HasTriedFetch && !resource.HasSuccessfullyFetched);
            noTypesObject.SetActive(resource.HasSuccessfullyFetched && !hasTypes);
        }

        private void OnEnable()
        {
            TryRecheckCompatibility();
            OnSupportedFileTypesUpdate(ServerResourceDataController<string[]>.Resource);
        }

        private void TryRecheckCompatibility()
        {
            if (CaptureService.Instance != null)
                CaptureService.Instance.CheckCompatibility();
        }
    }
}
