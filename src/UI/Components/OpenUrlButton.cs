/*
 * A button that opens Url on click. It stays in LoadingButton's loading state while Url is empty
 * and for buttonCooldown seconds after each click. Update compares Url with its last seen value
 * every frame, so changing it at runtime updates the state. A browser-only path calls the native
 * LaunchUriInBrowser on a worker thread, but OnEnable clears forceInBrowser, so once enabled,
 * clicks go through Application.OpenURL.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Elrelio.Client.Services.Logging;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Elrelio.Client.UI.Components
{
    [RequireComponent(typeof(UnityEngine.UI.Button))]
    public class OpenUrlButton : LoadingButton, IPointerClickHandler
    {
        [Tooltip("URL that will be opened on click")]
        public string Url;
        [Tooltip("Number of seconds after clicking before the button becomes interactable again")]
        [SerializeField]
        private float buttonCooldown = 2;
        [Tooltip("Whether the URL will be forced to open in a browser instead of any configured app URI handler")]
        [SerializeField]
        private bool forceInBrowser;

        private static ICustomLogger logger = new PrefixedLogger("OpenUrlButton");
        private string lastUrl;

        private bool validUrl => !string.IsNullOrEmpty(Url);

        protected override void OnEnable()
        {
            if (resetStateOnEnable)
            {
                SetLoading(!validUrl);
            }
            if (forceInBrowser)
            {
                forceInBrowser = false;
                logger.Log($"Force in browser is not supported on this platform. forceInBrowser overridden to false");
            }
        }

        private void Update()
        {
            if (Url != lastUrl)
            {
                lastUrl = Url;
                SetLoading(!validUrl);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Clicks are ignored while the button is not interactable, which includes the
            // cooldown.
            if (!Interactable) return;
            ProcessClick(eventData);
        }

        protected virtual void ProcessClick(PointerEventData eventData)
        {
            OpenUrl(Url);
            StartCoroutine(CooldownCrt());
        }

        private IEnumerator CooldownCrt()
        {
            SetLoading(true);
            yield return new WaitForSeconds(buttonCooldown);
            // After the cooldown the loading state again depends on whether Url is empty.
            SetLoading(!validUrl);
        }

        [DllImport("WinRTUtils", CharSet = CharSet.Unicode)]
        private static extern int LaunchUriInBrowser(string url);

        private void OpenUrl(string url)
        {
            logger.Log($"Opening {url}, {nameof(forceInBrowser)}={forceInBrowser}");
            if (!forceInBrowser)
            {
                // AbsoluteUri escapes what needs it and keeps escapes already in the URL.
                Application.OpenURL(new Uri(url).AbsoluteUri);
                logger.Log("Successfully launched URL");
                return;
            }

            Task.Run(() =>
            {
                // A result of 0 means success; any other code is logged in hexadecimal.
                var result = LaunchUriInBrowser(url);
                if (result == 0)
                {
                    logger.Log("Successfully launched URL in browser");
                }
                else
                {
                    logger.LogError($"Failed to open URL in browser (error code {result:X})");
                }
            });
        }
    }
}
