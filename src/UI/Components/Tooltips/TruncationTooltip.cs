/*
 * Shows the full text of a TMP text object as a tooltip only while that text is truncated.
 * TooltipBase checks shouldDisplay every frame, so the tooltip appears or disappears as truncation
 * changes during hover.
 */
using TMPro;
using UnityEngine;

namespace Elrelio.Client.UI.Components.Tooltips;

[RequireComponent(typeof(RectTransform))]
public class TruncationTooltip : TooltipBase
{
    [Tooltip("Object to display text of, only if it's truncated")]
    [SerializeField] private TMP_Text m_textObject;

    [Tooltip("Whether to position the tooltip above or below. If there is not enough space, this choice may be overridden.")]
    [SerializeField] private bool m_IdeallyAbove = true;

    [Tooltip("Additional vertical padding to use when positioning this tooltip")]
    [SerializeField] private float m_AdditionalPadding;

    protected override string text => m_textObject.text;
    protected override bool ideallyAbove => m_IdeallyAbove;
    protected override float additionalPadding => m_AdditionalPadding;
    protected override bool shouldDisplay => m_textObject.isTextTruncated;
}
