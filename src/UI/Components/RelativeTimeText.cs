/*
 * Shows a time as relative text through Humanizer, puts the full local date and time in its
 * tooltip, and can blank both.
 */
using Humanizer;
using Elrelio.Client.UI.Components.Tooltips;
using System;
using TMPro;
using UnityEngine;

namespace Elrelio.Client.UI.Components
{
    [RequireComponent(typeof(TMP_Text))]
    [RequireComponent(typeof(Tooltip))]
    public class RelativeTimeText : MonoBehaviour
    {
        TMP_Text text;
        Tooltip tooltip;

        public void SetTime(DateTime time)
        {
            InitReferences();
            text.text = time.ToUniversalTime().Humanize();
            // The "f" pattern gives the long date and short time in the current culture.
            tooltip.SetText(time.ToLocalTime().ToString("f"));
        }

        public void Clear()
        {
            InitReferences();
            text.text = "";
            tooltip.SetText("");
        }

        private void Awake()
        {
            InitReferences();
        }

        /// <summary>
        /// The lazy lookup lets SetTime and Clear work when they are called before Awake, for
        /// example on an object that has never been active.
        /// </summary>
        private void InitReferences()
        {
            if(text == null)
            {
                text = GetComponent<TMP_Text>();
            }
            if(tooltip == null)
            {
                tooltip = GetComponent<Tooltip>();
            }
        }
    }
}
