/*
 * Styles a notification tag from two independent lookups. The category picks the background and
 * foreground colours, and the source picks the icon sprite and label text. Any category other than
 * Red, Amber or Success falls back to info, and any source not listed falls back to system. The
 * icon and the label share the category's foreground colour, so both are drawn in the same colour
 * over the background.
 */
using System;
using Elrelio.Client.Data.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Components
{
    public class NotificationTag : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        private Graphic backgroundGraphic;
        [SerializeField]
        private Image tagIcon;
        [SerializeField]
        private TMP_Text tagLabel;

        [Header("Categories")]
        [SerializeField]
        private CategoryInfo red;
        [SerializeField]
        private CategoryInfo amber;
        [SerializeField]
        private CategoryInfo success;
        [SerializeField]
        private CategoryInfo info;

        [Header("Sources")]
        [SerializeField]
        private SourceInfo meeting;
        [SerializeField]
        private SourceInfo email;
        [SerializeField]
        private SourceInfo device;
        [SerializeField]
        private SourceInfo account;
        [SerializeField]
        private SourceInfo verification;
        [SerializeField]
        private SourceInfo system;

        public void Setup(NotificationData data)
        {
            var categoryInfo = data.GetCategory() switch
            {
                NotificationCategory.Red => red,
                NotificationCategory.Amber => amber,
                NotificationCategory.Success => success,
                _ => info
            };

            var sourceInfo = data.GetSource() switch
            {
                NotificationSource.Meeting => meeting,
                NotificationSource.Email => email,
                NotificationSource.Device => device,
                NotificationSource.Account => account,
                NotificationSource.Verification => verification,
                _ => system,
            };

            backgroundGraphic.color = categoryInfo.Background;
            tagIcon.color = categoryInfo.Foreground;
            tagLabel.color = categoryInfo.Foreground;

            tagIcon.sprite = sourceInfo.Icon;
            tagLabel.text = sourceInfo.Label;
        }

        /// <summary>
        /// Serializable nested types let each category's colour pair and each source's icon and
        /// label be edited together in the Inspector.
        /// </summary>
        [Serializable]
        private class CategoryInfo
        {
            public Color Background;
            public Color Foreground;
        }

        [Serializable]
        private class SourceInfo
        {
            public Sprite Icon;
            public string Label;
        }
    }
}
