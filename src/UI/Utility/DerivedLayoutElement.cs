using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Utility;

/// <summary>
/// A derived version of Unity's `LayoutElement` that computes layout values from
/// those of another object.
/// </summary>
/// <seealso href="https://github.com/Unity-Technologies/uGUI/blob/2019.1/UGUI/Runtime/UI/Core/Layout/LayoutElement.cs"/>
[ExecuteAlways]
public class DerivedLayoutElement : ComputedLayoutElement
{

	/// <summary>
	/// Each field names the RectTransform whose value is mirrored. LayoutUtility combines all
	/// layout elements on that object by priority. A null field reports -1, which the layout system
	/// treats as unconstrained.
	/// </summary>
	[SerializeField]
	private RectTransform m_MinWidth;
	[SerializeField]
	private RectTransform m_MinHeight;

	/// <summary>
	/// The base Update reads these every frame. Changes in a referenced object therefore reach this
	/// one without that object notifying it.
	/// </summary>
	[SerializeField]
	private RectTransform m_PreferredWidth;

	[SerializeField]
	private RectTransform m_PreferredHeight;

	/// <summary>
	/// Flexible values are passed through unchanged. No range is enforced here, so whatever the
	/// referenced object reports is used as is.
	/// </summary>
	[SerializeField]
	private RectTransform m_FlexibleWidth;

	[SerializeField]
	private RectTransform m_FlexibleHeight;

	/// <summary>
	/// The minimum width this layout element may be allocated.
	/// </summary>
	/// <remarks>
	/// A value of -1 means 'unconstrained'
	/// </remarks>
	public override float minWidth => m_MinWidth != null ? LayoutUtility.GetMinWidth(m_MinWidth) : -1;

	/// <summary>
	/// The minimum height this layout element may be allocated.
	/// </summary>
	/// <remarks>
	/// A value of -1 means 'unconstrained'
	/// </remarks>
	public override float minHeight => m_MinHeight != null ? LayoutUtility.GetMinHeight(m_MinHeight) : -1;

	/// <summary>
	/// The preferred width this layout element should be allocated if there is sufficient space.
	/// </summary>
	/// <remarks>
	/// A value of -1 means 'unconstrained'
	/// </remarks>
	public override float preferredWidth => m_PreferredWidth != null ? LayoutUtility.GetPreferredWidth(m_PreferredWidth) : -1;

	/// <summary>
	/// The preferred height this layout element should be allocated if there is sufficient space.
	/// </summary>
	/// <remarks>
	/// A value of -1 means 'unconstrained'
	/// </remarks>
	public override float preferredHeight => m_PreferredHeight != null ? LayoutUtility.GetPreferredHeight(m_PreferredHeight) : -1;

	/// <summary>
	/// The extra relative width this layout element should be allocated if there is additional available space.
	/// </summary>
	/// <remarks>
	/// Between 0 and 1, a value of -1 means 'unconstrained'
	/// </remarks>
	public override float flexibleWidth => m_FlexibleWidth != null ? LayoutUtility.GetFlexibleWidth(m_FlexibleWidth) : -1;

	/// <summary>
	/// The extra relative height this layout element should be allocated if there is additional available space.
	/// </summary>
	/// <remarks>
	/// Between 0 and 1, a value of -1 means 'unconstrained'
	/// </remarks>
	public override float flexibleHeight => m_FlexibleHeight != null ? LayoutUtility.GetFlexibleHeight(m_FlexibleHeight) : -1;
}
