/*
 * Uploads logs through SensorService when its button is clicked. The button stays disabled until
 * the upload task finishes, and then a success or failure toast is shown.
 */
using System.Collections;
using Elrelio.Client.Services.Sensor;
using Elrelio.Client.UI.Components.Toasts;
using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Components
{
    [AddComponentMenu("Signal/Logs Button Handler")]
    public sealed class LogsButtonHandler : MonoBehaviour
    {
        #region Variables

        [SerializeField] private Button button;
        [SerializeField] private ToastData successToast;
        [SerializeField] private ToastData failToast;
        private SensorService svc;

        #endregion

        #region MonoBehaviour

        private void Awake()
        {
            svc = new SensorService();

            // Auto-wire button if needed
            if (button == null)
                button = GetComponent<Button>();

            // The listener is added once in Awake, so each click on the enabled button starts one
            // upload coroutine.
            button.onClick.AddListener(OnClick);
        }

        private void OnEnable()
        {
            // Reset interactable each time the dialog opens, in case a previous attempt left it disabled
            button.interactable = true;
        }

        #endregion

        #region Button

        private void OnClick()
        {
            StartCoroutine(UploadLogs());
        }

        private IEnumerator UploadLogs()
        {
            button.interactable = false;
            var task = svc.ShipLogsAsync();

            // Polls the task each frame instead of blocking the main thread. Result then holds the
            // upload's success flag, and the toast is skipped when no ToastManager instance
            // exists.
            yield return new WaitUntil(() => task.IsCompleted);

            ToastManager.Instance?.DisplayToast(task.Result ? successToast : failToast);

            button.interactable = true;
        }

        #endregion
    }
}
