/*
 * Forwards files dropped onto the application window to the files data controller, and turns
 * window drop support on only while this component is enabled.
 */
using Kirurobo;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.UI.Components.Toasts;
using UnityEngine;

namespace Elrelio.Client.UI.Controllers
{
    public class DragAndDropUIController : MonoBehaviour
    {
        [SerializeField] private UniWindowController uniWindowController;
        [SerializeField] private FilesDataController dataController;

        [SerializeField] private ToastData onlyOneFileToast;

        private void OnEnable()
        {
            uniWindowController.allowDropFiles = true;
            uniWindowController.OnDropFiles += OnDragFiles;
        }

        private void OnDisable()
        {
            // Removing the handler in OnDisable pairs with the subscription in OnEnable, so
            // repeated enable and disable cycles do not stack duplicate subscriptions.
            uniWindowController.OnDropFiles -= OnDragFiles;
            uniWindowController.allowDropFiles = false;
        }

        private void OnDragFiles(string[] files)
        {
            dataController.BeginFileProcessing(files);
        }
    }
}
