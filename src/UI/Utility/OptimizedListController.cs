using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Utility;

/// <summary>
/// Optimized version of ListController that only renders objects in view in order to improve performance.
/// </summary>
public abstract class OptimizedListController<T, U> : ListController<T, U>, IHeightChangeListener where U : Component
{
	/// <summary>
	/// The driving scroll rect, used to responsively update height without an entire layout rebuild
	/// </summary>
	[SerializeField, Tooltip("The driving scroll rect, used to responsively update height without an entire layout rebuild")]
	protected RectTransform scrollRect;

	/// <summary>
	/// Region that is used to cull list objects, generally has a mask component
	/// </summary>
	[SerializeField, Tooltip("Region that is used to cull list objects, generally has a mask component")]
	protected RectTransform viewport;

	/// <summary>
	/// A scroll view's content container, used to responsively update height
	/// </summary>
	[SerializeField, Tooltip("A scroll view's content container, used to responsively update height")]
	protected RectTransform scrollContent;

	/// <summary>
	/// LayoutElement used to pass the height of all list objects to Unity's layout system
	/// </summary>
	[SerializeField, Tooltip("LayoutElement used to pass the height of all list objects to Unity's layout system")]
	protected LayoutElement listLayoutElement;

	/// <summary>
	/// Units of spacing between each list object
	/// </summary>
	[SerializeField, Tooltip("Units of spacing between each list object")]
	protected float spacing;

	/// <summary>
	/// Off-screen objects return here instead of being destroyed, and they are reused when they
	/// scroll back into view.
	/// </summary>
	private ObjectPool<U> listObjectPool;
	private Vector2 currentViewRange;

	private bool refreshScheduled;
	private bool justUpdatedViewRange;

	/// <summary>
	/// Stores a list object that will be reused later
	/// </summary>
	protected abstract void ReleaseListObject(U obj);

	/// <summary>
	/// Revives a list object for use again
	/// </summary>
	protected abstract void ReacquireListObject(U obj);

	/// <summary>
	/// Gets the vertical height of a value
	/// </summary>
	protected abstract float GetHeight(T value);

	/// <summary>
	/// Gets the vertical height of a list object
	/// </summary>
	protected abstract float GetHeight(U obj);

	/// <summary>
	/// Maintain a list of objects corresponding to the given values.
	/// The method can be used to add, update, and removed objects from the list.
	/// Objects are repositioned when needed.
	/// Useful for maintaining a view of mutable data.
	/// </summary>
	/// <param name="values">The values to show, in-order.</param>
	protected override void UpdateListItems(IEnumerable<T> values)
	{
		UpdateListItems(values, true);
	}

	/// <summary>
	/// Refreshes the current list with minimal object updates
	/// </summary>
	protected void RefreshListItems()
	{
		UpdateListItems(listValues, false);
	}

	/// <summary>
	/// Maintain a list of objects corresponding to the given values.
	/// The method can be used to add, update, and removed objects from the list.
	/// Objects are repositioned when needed.
	/// Useful for maintaining a view of mutable data.
	/// </summary>
	/// <param name="values">The values to show, in-order.</param>
	/// <param name="forceUpdate">Whether to update all objects, regardless of whether UpdateListObject needs to be called</param>
	private void UpdateListItems(IEnumerable<T> values, bool forceUpdate)
	{
		// The pool is created lazily with collection checks on, default capacity 1 and at most 20
		// idle objects. Releases beyond 20 go through DestroyListObject.
		listObjectPool ??= new ObjectPool<U>(CreateListObject, ReacquireListObject, ReleaseListObject, DestroyListObject, true, 1, 20);
		values ??= Enumerable.Empty<T>();

		// Recording the range and setting the flag stops LateUpdate on this same frame from
		// refreshing again.
		currentViewRange = GetViewRange();
		justUpdatedViewRange = true;

		SwapListBuffers();

		float currentHeight = 0;
		HashSet<U> listObjectsUnref = new(listObjectsOld);
		// From RefreshListItems, values is the list SwapListBuffers just moved to listValuesOld.
		// It is iterated intact while listValues refills.
		foreach ((var value, var i) in values.Select((v, i) => (v, i)))
		{
			// currentHeight is the running distance from the list's top edge. The hook may shift
			// it, for example to leave room above an element.
			currentHeight = BeforeElementPass(value, i, currentHeight);

			// Find an existing object
			var obj = FindListObject(value);

			bool existing = obj != null;
			bool retrieved = false;

			// If we couldn't find an object, either:
			//   1) it doesn't exist and we need to create it
			//   2) it exists but is persistent, so we move it to active list
			float objHeight = existing ? GetHeight(obj) : GetHeight(value);
			// This is an overlap test against the view range, measured from the top. For example,
			// with a view of 300..800, an element at 250 with height 100 spans 250..350 and is
			// visible. Persistent values and objects are kept regardless.
			var visible = (currentHeight + objHeight >= currentViewRange.x && currentHeight <= currentViewRange.y) ||
						  IsListValuePersistent(value, i) ||
						  existing && IsListObjectPersistent(obj);

			// A new, visible value takes a pooled object. An existing but hidden object stays
			// unreferenced and goes back to the pool. A new, hidden value falls through to the
			// else branch, where removing null changes nothing and no object is created.
			if (!existing && visible)
			{
				obj = listObjectPool.Get();
				existing = true;
				retrieved = true;
			}
			else if (existing && !visible)
			{
				existing = false;
			}
			else
			{
				listObjectsUnref.Remove(obj);
			}

			if (existing)
			{
				// Without forceUpdate, only objects just taken from the pool are refreshed. Kept
				// objects are only repositioned.
				if (forceUpdate || retrieved)
				{
					UpdateListObject(obj, value, i);
					objHeight = GetHeight(obj);
				}

				SetRawOffset(obj.transform as RectTransform, currentHeight, objHeight);

				// The object goes right after the last placed sibling, with at most one move. For
				// example, with the last sibling at 3, an object at 1 moves to 3 and the last one
				// shifts to 2, while an object at 5 moves to 4.
				var lastIndex = listObjects.Count == 0 ? -1 : listObjects.Last().transform.GetSiblingIndex();
				var boundIndex = lastIndex + (obj.transform.GetSiblingIndex() > lastIndex ? 1 : 0);
				if (boundIndex != obj.transform.GetSiblingIndex())
				{
					obj.transform.SetSiblingIndex(boundIndex);
				}

				listObjects.Add(obj);
			}

			// Hidden values still advance the offset, using GetHeight(value), so everything below
			// keeps a consistent position.
			currentHeight += objHeight + spacing;

			listValues.Add(value);
		}

		// This drops the trailing spacing. For example, heights 40 and 60 with spacing 10 give
		// 40+10+60+10-10 = 110.
		if (currentHeight > 0)
		{
			currentHeight -= spacing;
		}
		currentHeight = ProcessHeight(currentHeight);

		// Update layout height
		var heightDiff = currentHeight - listLayoutElement.minHeight;
		// heightDiff was taken from the old minHeight before this overwrite.
		listLayoutElement.minHeight = currentHeight;
		listLayoutElement.preferredHeight = currentHeight;

		if (heightDiff != 0)
		{
			// Force the scroll container to rebuild so that we can immediately read its changed height
			LayoutRebuilder.ForceRebuildLayoutImmediate(scrollContent);

			// Try to update the scroll rect size delta to minimize scrollbar reconstruction, since
			// it is expensive and can cause frame drops; given a height difference, assume this will happen over
			// a handful of frames and so limit the changes to this API (which cooperates with the upper layout height)
			if (heightDiff > 0 && heightDiff < 100)
			{
				// Shrinking, and growth of 100 or more, leave sizeDelta to the layout rebuild.
				scrollRect.sizeDelta = new Vector2(scrollRect.sizeDelta.x, scrollRect.sizeDelta.y + heightDiff);
			}
		}

		// Destroy non-persistent objects
		foreach (var obj in listObjectsUnref)
		{
			// Objects are released only after the loop. Get therefore never hands out an object
			// that FindListObject could still match in this pass.
			listObjectPool.Release(obj);
		}
	}

	/// <summary>
	/// Whether the supplied list object should not be occluded from view regardless of intersection with the viewport
	/// </summary>
	protected virtual bool IsListObjectPersistent(U obj)
	{
		return false;
	}

	/// <summary>
	/// Whether the supplied list value should not be occluded from view regardless of intersection with the viewport
	/// </summary>
	protected virtual bool IsListValuePersistent(T value, int index)
	{
		return false;
	}

	/// <summary>
	/// Callback to adjust the element height before it is processed (per value in the list)
	/// </summary>
	protected virtual float BeforeElementPass(T value, int index, float currentHeight)
	{
		return currentHeight;
	}

	/// <summary>
	/// Callback to adjust the list height before it is processed (after every value has been processed)
	/// </summary>
	protected virtual float ProcessHeight(float totalHeight)
	{
		return totalHeight;
	}

	/// <summary>
	/// Sets a RectTransform's size delta and anchored position, accounting for the anchored and pivoted heights
	/// </summary>
	protected void SetRawOffset(RectTransform rect, float offset, float height, float scaleFactor = 1)
	{
		rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
		rect.anchorMin = new Vector2(rect.anchorMin.x, 1);
		rect.anchorMax = new Vector2(rect.anchorMax.x, 1);

		// Anchors are moved to the top and the position is corrected for the pivot. For example,
		// pivot 0.5, offset 100 and height 40 give -120, putting the top edge 100 below the list
		// top.
		rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -offset - height * scaleFactor * (1 - rect.pivot.y));
	}

	public void OnHeightChange(CollapseElement source)
	{
		// The refresh is deferred to LateUpdate, so several height changes in one frame cause a
		// single refresh.
		refreshScheduled = true;
	}

	private void LateUpdate()
	{
		// This refreshes when a refresh is scheduled or the view moved, except on a frame where
		// UpdateListItems already ran.
		if (refreshScheduled || (!justUpdatedViewRange && currentViewRange != GetViewRange()))
		{
			refreshScheduled = false;
			RefreshListItems();
		}

		justUpdatedViewRange = false;
	}

	private void OnDisable()
	{
		// Clearing destroys only idle pooled objects. Objects currently in listObjects are
		// untouched.
		listObjectPool?.Clear();
	}

	/// <summary>
	/// Determines which portion of the layout element (container of children) is within its parent Scroll Viewport
	/// </summary>
	private Vector2 GetViewRange()
	{
		var listTransform = listLayoutElement.transform as RectTransform;

		var listRect = UIUtility.GetWorldRect(listTransform);
		var viewportRect = UIUtility.GetWorldRect(viewport);

		var intersectionRect = Rect.MinMaxRect(
			Mathf.Max(listRect.xMin, viewportRect.xMin), Mathf.Max(listRect.yMin, viewportRect.yMin),
			Mathf.Min(listRect.xMax, viewportRect.xMax), Mathf.Min(listRect.yMax, viewportRect.yMax));

		// Convert from world rect to relative in layout element
		intersectionRect.position -= listRect.position;
		// Dividing by lossyScale converts world units into the list's local units, which element
		// heights use.
		intersectionRect.position /= listTransform.lossyScale;
		intersectionRect.size /= listTransform.lossyScale;

		// Compute the range in the form of distance from bottom of layout element
		// This is necessary because the bottom of the layout element never changes its anchored position
		float max = (listTransform.rect.height - intersectionRect.yMax);
		float min = (listTransform.rect.height - intersectionRect.yMin);

		// x is the distance from the list's top edge to the top of the visible part, and y to its
		// bottom. For example, height 1000 with the visible part at 200..600 from the bottom gives
		// (400, 800).
		return new Vector2(max, min);
	}
}
