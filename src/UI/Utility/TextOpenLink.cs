/*
 * Opens the configured URL when a click lands on a TextMeshPro link whose ID equals linkId. Clicks
 * on other links, or on plain text, do nothing.
 */
using Elrelio.Client.Services.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Elrelio.Client.UI.Utility
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(TMP_Text))]
    public class TextOpenLink : UIBehaviour, IPointerClickHandler
    {
        private static ICustomLogger logger = new PrefixedLogger(nameof(TextOpenLink));

        [SerializeField] private string url;
        [SerializeField] private string linkId = "open";

        private TMP_Text text;

        protected override void Start()
        {
            base.Start();
            text = GetComponent<TMP_Text>();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // The null camera is the value for a Screen Space Overlay canvas. The call returns -1
            // when no link is under the pointer.
            var index = TMP_TextUtilities.FindIntersectingLink(text, eventData.position, null);
            if (index != -1 && text.textInfo.linkInfo[index].GetLinkID() == linkId)
            {
                logger.Log($"Opening {url}");
                Application.OpenURL(url);
            }
        }
    }
}
