/*
 * Wraps a TMP input field for searching. It exposes the trimmed text, shows the clear button only
 * when there is text, empties whitespace-only input, and fills a placeholder template.
 */
using UnityEngine;
using TMPro;

namespace Elrelio.Client.UI.Components
{
    public class SearchBar : MonoBehaviour
    {
        [SerializeField]
        private TMP_InputField inputField;
        [SerializeField]
        private GameObject clearButton;
        [SerializeField]
        private TMP_Text placeholderText;

        private string placeholderTemplate;

        public string SearchText => inputField.text.Trim();

        public void OnTextChanged()
        {
            // Whitespace-only input is emptied, so it also hides the clear button.
            if (string.IsNullOrWhiteSpace(inputField.text))
            {
                Clear();
            }

            clearButton.SetActive(!string.IsNullOrEmpty(inputField.text));
        }

        public void Clear()
        {
            inputField.text = "";
        }

        public void FormatPlaceholderText(params object[] args)
        {
            // The first call stores the original placeholder as the template, so later calls
            // format from it and not from their own output. Example: "Search {0} items" with 12
            // gives "Search 12 items".
            placeholderTemplate ??= placeholderText.text;
            placeholderText.text = string.Format(placeholderTemplate, args);
        }

        private void OnEnable()
        {
            // Brings the clear button in line with the current text when enabled.
            OnTextChanged();
        }
    }
}
