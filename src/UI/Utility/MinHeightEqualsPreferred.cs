using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Utility;

/// <summary>
/// Sets the minimum height of this layout element to its preferred height, but
/// capped at the height of the ancestral VerticalLayoutGroup that is the closest
/// parent of <m_sourceTransform>.
/// </summary>
/// <seealso href="https://github.com/Unity-Technologies/uGUI/blob/2019.1/UGUI/Runtime/UI/Core/Layout/LayoutElement.cs"/>
public class MinHeightEqualsPreferred : UIBehaviour, ILayoutElement
{
	[SerializeField]
	private RectTransform m_sourceTransform;

	[SerializeField]
	private VerticalLayoutGroup m_rootGroup;

	[SerializeField]
	int m_layoutPriority = 1;

	#region Layout Overrides

	/// <summary>
	/// Only minHeight is reported. -1 for the rest leaves those sizes to other layout elements on
	/// this object.
	/// </summary>
	public float minWidth
	{
		get { return -1; }
	}

	public float preferredWidth
	{
		get { return -1; }
	}

	public float flexibleWidth
	{
		get { return -1; }
	}

	public float minHeight { get; private set; }

	public float preferredHeight
	{
		get { return -1; }
	}

	public float flexibleHeight
	{
		get { return -1; }
	}

	public int layoutPriority
	{
		get { return m_layoutPriority; }
	}

	public void CalculateLayoutInputHorizontal()
	{
	}

	public void CalculateLayoutInputVertical()
	{
		// With no source, the previous minHeight stays in effect.
		if (m_sourceTransform == null) return;

		minHeight = 0;

		var preferred = LayoutUtility.GetPreferredHeight(m_sourceTransform);
		// The cap is the root group's inner height. For example, height 500 with padding 10 top
		// and 10 bottom gives 480, and a preferred height of 600 becomes 480. Without a root group
		// the preferred height is never capped.
		var maxPossible = m_rootGroup != null ? (m_rootGroup.transform as RectTransform).rect.height - m_rootGroup.padding.vertical : float.MaxValue;

		minHeight = Mathf.Min(preferred, maxPossible);
	}

	/// <summary>
	/// A hierarchy change can alter the root group's size, so the layout is rebuilt.
	/// </summary>
	protected override void OnCanvasHierarchyChanged()
	{
		LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
	}

	#endregion

}
