using UnityEngine;
using UnityEngine.EventSystems;

using Elrelio.Client.Data;

namespace Elrelio.Client.UI.Components.HideMenu
{
	// A single mode button in the floating hide menu, with its own Reveal and Tint.
	[DisallowMultipleComponent]
	public class HideMenuModeButton : MonoBehaviour, IPointerEnterHandler
	{
		[Header("Identity"), Tooltip("Index used to persist the user's selection. Must be unique within the menu."), SerializeField]
		private VisibilityMode visibilityMode;

		[Header("References"), SerializeField] private HideMenuController controller;
		[SerializeField] private HideMenuReveal reveal;
		[SerializeField] private HideMenuTint tint;

		// Geometry used to measure how far the button reaches out of the X: its distance from the X's
		// centre plus the width of this visual.
		[SerializeField] private RectTransform visual;

		// RectTransforms mirrored horizontally when the menu flips.
		[SerializeField] private RectTransform[] toFlip;

		public VisibilityMode VisibilityMode => visibilityMode;
		public HideMenuReveal Reveal => reveal;
		public HideMenuTint Tint => tint;

		// The furthest this button extends from the X's centre, in local (unscaled) space.
		public float GetMaxOffset() => Mathf.Abs((transform as RectTransform).anchoredPosition.x) + visual.sizeDelta.x;

		// Mirrors the listed elements horizontally while the menu is flipped.
		public void SetFlipped(bool flipped)
		{
			// Every listed element is mirrored; an empty list mirrors nothing.
			foreach (RectTransform element in toFlip)
			{
				// Any other x scale on these elements is replaced by exactly 1 or -1.
				element.transform.localScale = new Vector3(flipped ? -1 : 1, 1, 1);
			}
		}

		// Hovering a button highlights its mode.
		public void OnPointerEnter(PointerEventData _) => controller.HighlightMode(visibilityMode);

		private void OnEnable()
		{
			// Applied instantly so a re-shown button starts on the controller's current highlight
			// instead of fading from its old colour.
			Tint.SetHighlighted(controller.HighlightedMode == visibilityMode, instant: true);
		}
	}
}
