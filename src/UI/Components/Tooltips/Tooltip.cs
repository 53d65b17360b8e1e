/*
 * Tooltip source whose text, side preference and padding are set in the inspector. SetText changes
 * the text at runtime, and TooltipBase.Update pushes the change to a live tooltip on the next
 * frame.
 */
using UnityEngine;

namespace Elrelio.Client.UI.Components.Tooltips;

[RequireComponent(typeof(RectTransform))]
public class Tooltip : TooltipBase
{
    [Tooltip("Text to display on the tooltip")]
    [SerializeField, TextArea(minLines: 1, maxLines: 4)]
    private string m_text = "";

    [Tooltip("Whether to position the tooltip above or below. If there is not enough space, this choice may be overridden.")]
    [SerializeField] private bool m_ideallyAbove = true;

    [Tooltip("Additional vertical padding to use when positioning this tooltip")]
    [SerializeField] private float m_additionalPadding;

    /// <summary>
    /// Empty text suppresses the tooltip, because TooltipBase only shows non-empty text.
    /// </summary>
    public void SetText(string text)
    {
        m_text = text;
    }

    protected override string text => m_text;
    protected override bool ideallyAbove => m_ideallyAbove;
    protected override float additionalPadding => m_additionalPadding;
}
