// Stand-in for TextMeshPro: text components, input field, dropdown and <link> lookup (no glyph layout).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
        Superscript = 128,
        Subscript = 256,
        Highlight = 512
    }

    public struct TMP_LinkInfo
    {
        public TMP_Text textComponent;
        public int linkIdFirstCharacterIndex;
        public int linkIdLength;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;

        internal string linkId;
        internal string linkText;

        public string GetLinkID()
        {
            return linkId ?? string.Empty;
        }

        public string GetLinkText()
        {
            return linkText ?? string.Empty;
        }
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int lineCount;
        public int linkCount;
        public TMP_LinkInfo[] linkInfo = Array.Empty<TMP_LinkInfo>();
    }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        private static readonly Regex LinkTag = new Regex("<link=\"?([^\">]*)\"?>(.*?)</link>", RegexOptions.Singleline);
        private static readonly Regex AnyTag = new Regex("<[^>]*>");

        [SerializeField] private string m_text = string.Empty;
        [SerializeField] private FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] private float m_fontSize = 36f;

        private TMP_TextInfo m_textInfo;
        private string m_textInfoSource;

        public virtual string text
        {
            get => m_text;
            set
            {
                value ??= string.Empty;
                if (m_text == value)
                {
                    return;
                }
                m_text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                color = new Color(c.r, c.g, c.b, value);
            }
        }

        public FontStyles fontStyle
        {
            get => m_fontStyle;
            set
            {
                m_fontStyle = value;
                SetVerticesDirty();
            }
        }

        public float fontSize
        {
            get => m_fontSize;
            set
            {
                m_fontSize = value;
                SetLayoutDirty();
            }
        }

        /// <summary>Nothing is laid out, so text is never cut off.</summary>
        public bool isTextTruncated => false;

        /// <summary>The text with its rich-text tags removed.</summary>
        public string GetParsedText()
        {
            return AnyTag.Replace(m_text, string.Empty);
        }

        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_textInfo == null || m_textInfoSource != m_text)
                {
                    m_textInfoSource = m_text;
                    m_textInfo = BuildTextInfo();
                }
                return m_textInfo;
            }
        }

        private TMP_TextInfo BuildTextInfo()
        {
            List<TMP_LinkInfo> links = new List<TMP_LinkInfo>();
            foreach (Match match in LinkTag.Matches(m_text))
            {
                // Character indices count visible characters, so tags before the link are left out.
                int visibleStart = AnyTag.Replace(m_text.Substring(0, match.Index), string.Empty).Length;
                string linkText = AnyTag.Replace(match.Groups[2].Value, string.Empty);
                links.Add(new TMP_LinkInfo
                {
                    textComponent = this,
                    linkId = match.Groups[1].Value,
                    linkText = linkText,
                    linkIdFirstCharacterIndex = match.Groups[1].Index,
                    linkIdLength = match.Groups[1].Length,
                    linkTextfirstCharacterIndex = visibleStart,
                    linkTextLength = linkText.Length
                });
            }
            string parsed = GetParsedText();
            return new TMP_TextInfo
            {
                textComponent = this,
                characterCount = parsed.Length,
                lineCount = parsed.Length == 0 ? 0 : parsed.Split('\n').Length,
                linkCount = links.Count,
                linkInfo = links.ToArray()
            };
        }

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        // A rough size for layout: half an em per character and 1.2 em per line.
        public virtual float preferredWidth
        {
            get
            {
                float longest = 0;
                foreach (string line in GetParsedText().Split('\n'))
                {
                    longest = Mathf.Max(longest, line.Length);
                }
                return longest * m_fontSize * 0.5f;
            }
        }

        public virtual float preferredHeight => textInfo.lineCount * m_fontSize * 1.2f;
        public virtual float minWidth => 0;
        public virtual float minHeight => 0;
        public virtual float flexibleWidth => -1;
        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 0;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public static class TMP_TextUtilities
    {
        /// <summary>
        /// The first link's index when the text has a link and the point lies inside the text's
        /// rectangle (screen-space overlay, so the camera is not used); otherwise -1.
        /// </summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            if (text == null || text.textInfo.linkCount == 0)
            {
                return -1;
            }
            // TextMeshPro tests each link's character quads instead, so there a point inside the
            // rectangle but outside every link gives -1.
            Rect rect = UnityEngine.EventSystems.StandInInput.WorldRect(text.gameObject);
            return rect.Contains(new Vector2(position.x, position.y)) ? 0 : -1;
        }
    }

    public class TMP_InputField : Selectable
    {
        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [SerializeField] private string m_Text = string.Empty;
        [SerializeField] private TMP_Text m_TextComponent;
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        /// <summary>
        /// onEndEdit and onSubmit are never raised in this stub; in TextMeshPro they fire when
        /// editing ends or the text is submitted.
        /// </summary>
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();

        public TMP_Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }

        /// <summary>Setting the text shows it and raises onValueChanged when it changed, as typing does.</summary>
        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string value)
        {
            SetText(value, false);
        }

        private void SetText(string value, bool notify)
        {
            value ??= string.Empty;
            if (m_Text == value)
            {
                return;
            }
            // No character limit or content-type validation is applied here, unlike
            // TMP_InputField, which trims and validates the value before storing it.
            m_Text = value;
            if (m_TextComponent != null)
            {
                m_TextComponent.text = value;
            }
            if (notify)
            {
                m_OnValueChanged.Invoke(value);
            }
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;

            public OptionData()
            {
            }

            public OptionData(string text)
            {
                m_Text = text;
            }

            public string text
            {
                get => m_Text;
                set => m_Text = value;
            }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField] private TMP_Text m_CaptionText;
        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();

        public TMP_Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public List<OptionData> options
        {
            get => m_Options;
            set
            {
                m_Options = value ?? new List<OptionData>();
                RefreshShownValue();
            }
        }

        /// <summary>Setting the value (clamped to the options) shows it and raises onValueChanged.</summary>
        public int value
        {
            get => m_Value;
            set => SetValue(value, true);
        }

        public void SetValueWithoutNotify(int input)
        {
            SetValue(input, false);
        }

        private void SetValue(int input, bool notify)
        {
            int clamped = Mathf.Clamp(input, 0, Mathf.Max(0, m_Options.Count - 1));
            if (clamped == m_Value)
            {
                return;
            }
            m_Value = clamped;
            RefreshShownValue();
            if (notify)
            {
                m_OnValueChanged.Invoke(m_Value);
            }
        }

        public void RefreshShownValue()
        {
            if (m_CaptionText != null)
            {
                m_CaptionText.text = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value].text ?? string.Empty : string.Empty;
            }
        }
    }
}
