/*
 * Fills one participant card. Setters push strings into its TextMeshPro labels, and the colour
 * methods tint its panel, border and separation bar. The string overload parses a colour and falls
 * back to a fixed grey when parsing fails. Other components reach the card's collapse element,
 * avatar image and safety icon through the public properties.
 */
using Elrelio.Client.UI.Utility;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Components
{
    /// <summary>
    /// Handles displaying information about a participant with a specific confidence rating.
    /// Also can apply colors and change labels and status icons.
    /// </summary>
    public class ConfidenceObjectHandler : MonoBehaviour
    {
        #region Variables

        /// <summary>
        /// Used when colour text fails to parse: mid grey (0.5 per channel) at 0.2 alpha, so the
        /// card stays mostly transparent.
        /// </summary>
        [SerializeField] private Color fallbackStatusColor = new Color(0.5f, 0.5f, 0.5f, 0.2f);

        [field: SerializeField] public CollapseElement CollapseElement { get; private set; }

        [Header("Images")]
        [SerializeField] private Image borderImage;
        [SerializeField] private Image panelImage;
        [SerializeField] private Image separationBarImage;

        [field: SerializeField] public UriImage AvatarImage { get; private set; }

        [Header("Participant Info")]
        [SerializeField] private TextMeshProUGUI primaryText;
        [SerializeField] private TextMeshProUGUI secondaryText;
        [SerializeField] private TextMeshProUGUI findingsText;

        [Header("Signal Status")]
        [SerializeField] private TextMeshProUGUI signalStatusText;
        [field: SerializeField] public UriImage SafetyIcon { get; private set; }

        #endregion

        #region UI

        public void SetPrimaryText(string text) => primaryText.text = text;
        public void SetSecondaryText(string text) => secondaryText.text = text;

        public void SetStatusText(string text) => signalStatusText.text = text;
        public void SetFindingsText(string text) => findingsText.text = text;

        /// <summary>
        /// Panel, border and separation bar all receive the same colour. Each image is optional,
        /// and a missing reference is skipped by Unity's object null check.
        /// </summary>
        public void UpdateSafetyColors(Color statusColor)
        {
            var colorMain = statusColor;
            var colorAccent = statusColor;

            if (panelImage)
                panelImage.color = colorMain;

            if (borderImage)
                borderImage.color = colorAccent;

            if (separationBarImage)
                separationBarImage.color = colorAccent;
        }

        /// <summary>
        /// Parses the text with TryParseColor and uses fallbackStatusColor whenever parsing reports
        /// failure, then applies the result through the Color overload.
        /// </summary>
        public void UpdateSafetyColors(string colorText)
        {
            if (!UIUtility.TryParseColor(colorText, out Color color))
                color = fallbackStatusColor;

            UpdateSafetyColors(color);
        }

        #endregion
    }
}
