/*
 * Shows or hides the app window to follow whether any of a set of GameObjects is active, and turns
 * close requests into a soft quit. In builds, Application.wantsToQuit is routed to OnCloseButton.
 * A quit started through Quit goes ahead, and a positive PreventClosing count blocks it. Otherwise
 * onSoftQuit fires and the quit is cancelled. LateUpdate compares the desired visibility with the
 * last applied one and, on a change, starts a coroutine that forces renders around the native show
 * or hide call.
 */
using System.Collections;
using System.Linq;
using Elrelio.Client.UI.UpdateRate;
using Elrelio.Client.Window.Controllers;
using UnityEngine;
using UnityEngine.Events;

namespace Elrelio.Client.Window
{
    public class WindowVisibilityManager : MonoBehaviour
    {
        public bool IsWindowShown => currentShown;

        private static bool shouldExit;
        /// <summary>
        /// A counter, so PreventClosing and ReleasePreventClosing calls must pair up. Release
        /// floors it at zero, so an extra release cannot leave a later PreventClosing call
        /// ineffective.
        /// </summary>
        private static int preventClosing;

        [SerializeField] private UnityEvent onHide;
        [SerializeField] private UnityEvent onShow;
        [SerializeField] private UpdateRateController updateRateController;
        [SerializeField] private UnityEvent onSoftLaunch;
        [SerializeField] private UnityEvent onSoftQuit;
        [SerializeField] private GameObject[] activeObjects;

        private bool currentShown = true;
        private Coroutine windowCrt;

        public static void Quit()
        {
            // Set before Application.Quit so OnCloseButton lets this quit through.
            shouldExit = true;
            Application.Quit();
        }

        public static void PreventClosing()
        {
            preventClosing++;
        }

        public static void ReleasePreventClosing()
        {
            preventClosing--;
            if (preventClosing < 0)
                preventClosing = 0;
        }

        void Start()
        {
            // Not hooked in the editor, so leaving play mode there is never turned into a soft
            // quit.
            if (!Application.isEditor)
                Application.wantsToQuit += OnCloseButton;
        }

        private bool OnCloseButton()
        {
            if (shouldExit)
                return true;
            if (preventClosing > 0)
                return false;
            onSoftQuit.Invoke();
            return false;
        }

        void OnApplicationFocus(bool focus)
        {
            // Gaining focus while hidden fires onSoftLaunch; focus while shown does nothing.
            if (focus && !IsWindowShown)
                onSoftLaunch.Invoke();
        }

        void LateUpdate()
        {
            if (WindowControllerProvider.Controller == null)
                return;
            // Calculated during LateUpdate because subsequent LateUpdate scripts may change
            // the active state of objects.
            bool shouldBeShown = activeObjects.Any(g => g.activeSelf);
            if (currentShown != shouldBeShown)
            {
                currentShown = shouldBeShown;
                // The previous coroutine is stopped so an older show or hide cannot finish after a
                // newer change.
                if (windowCrt != null)
                    StopCoroutine(windowCrt);
                windowCrt = StartCoroutine(SetWindowVisibilityCrt(shouldBeShown));
            }
        }

        private IEnumerator SetWindowVisibilityCrt(bool shown)
        {
            updateRateController.ForceRenderNextFrame();
            // Waiting one frame means the forced render happens before the native show or hide
            // call.
            yield return null;
            if (shown)
                WindowControllerProvider.Controller.ShowWindow();
            else
                WindowControllerProvider.Controller.HideWindow();
            updateRateController.ForceRenderNextFrame();
            if (shown)
            {
                // After showing, update rates are reapplied only once two more frames have passed.
                yield return null;
                yield return null;
                updateRateController.ReapplyUpdateRates();
            }
        }

        public void FocusWindow()
        {
            WindowControllerProvider.Controller.FocusWindow();
        }
    }
}
