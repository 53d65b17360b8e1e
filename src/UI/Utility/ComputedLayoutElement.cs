/*
 * Each frame, Update reads the six abstract layout values a subclass supplies and compares them
 * with the set cached on the previous frame. When any of them differs, it stores the new set and
 * asks Unity's layout system to rebuild this RectTransform. Enabling, disabling, parent changes
 * and animated property changes also mark the layout for rebuild. The layout system reads the
 * values straight from the properties, so the CalculateLayoutInput methods have nothing to do.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Utility;

/// <summary>
/// A computed version of Unity's `LayoutElement` that updates whenever its calculated layout values change.
/// </summary>
/// <seealso href="https://github.com/Unity-Technologies/uGUI/blob/2019.1/UGUI/Runtime/UI/Core/Layout/LayoutElement.cs"/>
public abstract class ComputedLayoutElement : UIBehaviour, ILayoutElement
{
	[SerializeField]
	protected int m_LayoutPriority = 1;

	public abstract float minWidth { get; }
	public abstract float minHeight { get; }
	public abstract float preferredWidth { get; }
	public abstract float preferredHeight { get; }
	public abstract float flexibleWidth { get; }
	public abstract float flexibleHeight { get; }

	/// <summary>
	/// The caches start at -1, so the first frame with any value other than -1 marks the layout
	/// dirty; OnEnable covers the case where every value is -1.
	/// </summary>
	private float lastMinWidth = -1, lastMinHeight = -1;

	private float lastPreferredWidth = -1, lastPreferredHeight = -1;

	private float lastFlexibleWidth = -1, lastFlexibleHeight = -1;

	public void CalculateLayoutInputHorizontal()
	{
	}
	public void CalculateLayoutInputVertical()
	{
	}

	public virtual int layoutPriority
	{
		get => m_LayoutPriority;
		set
		{
			// Only a real change triggers a rebuild, so assigning the current priority costs
			// nothing.
			if (m_LayoutPriority != value)
			{
				m_LayoutPriority = value;
				SetDirty();
			}
		}
	}

	protected virtual void Update()
	{
		float _minWidth = minWidth;
		float _minHeight = minHeight;

		float _preferredWidth = preferredWidth;
		float _preferredHeight = preferredHeight;

		float _flexibleWidth = flexibleWidth;
		float _flexibleHeight = flexibleHeight;

		// The comparison is exact, so any change triggers a rebuild: preferredWidth going from 100
		// to 100.5 dirties the layout once, and later frames at 100.5 do not.
		if (_minWidth != lastMinWidth || _minHeight != lastMinHeight ||
		    _preferredWidth != lastPreferredWidth || _preferredHeight != lastPreferredHeight ||
		    _flexibleWidth != lastFlexibleWidth || _flexibleHeight != lastFlexibleHeight)
		{
			lastMinWidth = _minWidth;
			lastMinHeight = _minHeight;

			lastPreferredWidth = _preferredWidth;
			lastPreferredHeight = _preferredHeight;

			lastFlexibleWidth = _flexibleWidth;
			lastFlexibleHeight = _flexibleHeight;

			SetDirty();
		}
	}


	protected override void OnEnable()
	{
		base.OnEnable();
		SetDirty();
	}

	protected override void OnTransformParentChanged()
	{
		SetDirty();
	}

	protected override void OnDisable()
	{
		SetDirty();
		base.OnDisable();
	}

	protected override void OnDidApplyAnimationProperties()
	{
		SetDirty();
	}

	protected override void OnBeforeTransformParentChanged()
	{
		SetDirty();
	}

	/// <summary>
	/// Mark the LayoutElement as dirty.
	/// </summary>
	protected void SetDirty()
	{
		// Inactive components skip marking the layout, so this has no effect until the component
		// is active again.
		if (!IsActive()) return;
		LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
	}
}
