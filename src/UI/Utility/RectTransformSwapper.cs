using System;
using UnityEngine;

namespace Elrelio.Client.UI.Utility;

/// <summary>
/// Enables switcing between different Rect Transform configurations to retain an object within the bounds of a container.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class RectTransformSwapper : MonoBehaviour
{
	/// <summary>
	/// Stores values that can be assigned to a Rect Transform object
	/// </summary>
	[Serializable]
	struct RectTransformData
	{
		public string label;
		public Vector2 anchoredPosition;
		public Vector2 anchorMin;
		public Vector2 anchorMax;
		public Vector2 pivot;
	}

	/// <summary>
	/// Container to enforce bounds in
	/// </summary>
	[SerializeField]
	private RectTransform container;

	/// <summary>
	/// List of Rect Transform configurations to consider, in order
	/// </summary>
	[SerializeField]
	private RectTransformData[] possibleTransforms;

	private void LateUpdate()
	{
		Rect containerWorld = UIUtility.GetWorldRect(container);

		// Configurations are tried in order, and the first that fits stays applied. If none fits,
		// the last one tried remains. An empty array leaves the transform alone.
		foreach (var transformData in possibleTransforms)
		{
			ApplyTransformData(transformData);

			Rect ourWorld = UIUtility.GetWorldRect(transform as RectTransform);

			// Shrink our rect to help cover for transform bugginess, since in theory we should be sized to leave more than 2 pixels
			ourWorld.min += Vector2.one;
			// Each side shrinks by one world unit, so an overshoot of up to one unit still counts
			// as inside.
			ourWorld.max -= Vector2.one;

			// If our rect is contained within the container's rect, stick with the current configuration
			if (ourWorld.xMin >= containerWorld.xMin && ourWorld.xMax <= containerWorld.xMax &&
				ourWorld.yMin >= containerWorld.yMin && ourWorld.yMax <= containerWorld.yMax)
			{
				break;
			}
		}
	}

	/// <summary>
	/// anchoredPosition is assigned last, so the stored value is what remains after the pivot and
	/// anchor changes.
	/// </summary>
	private void ApplyTransformData(RectTransformData data)
	{
		RectTransform rect = transform as RectTransform;
		rect.pivot = data.pivot;
		rect.anchorMin = data.anchorMin;
		rect.anchorMax = data.anchorMax;
		rect.anchoredPosition = data.anchoredPosition;
	}
}
