using System.Linq;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using Elrelio.Client.UI.Utility;

namespace Elrelio.Client.UI.Components.HideMenu
{
	// Mirrors the floating hide menu based on where it sits on screen.
	//
	// When there is not enough room between the left edge of the bounds and the Signal button for the
	// widest mode button, the menu is flipped. Flipping anchors the RectTransform to its right edge,
	// scales it negative horizontally and mirrors the elements of each mode button.
	//
	// The flip reads the Signal button's world position rather than the X's, so the decision does not
	// feed back into itself while the column is being flipped.
	//
	// Position and flip are resolved in LayoutComplete(), which is invoked by the layout rebuild pass,
	// so the layout settles within a single frame instead of a frame behind with a visible snap.
	[DisallowMultipleComponent, RequireComponent(typeof(RectTransform))]
	public class HideMenuLayout : UIBehaviour, ICanvasElement
	{
		/// <summary>
		/// Signal's left edge in world space is compared with the left edge of bounds to decide the
		/// flip.
		/// </summary>
		[Header("References"), Tooltip("The floating Signal button. The menu is measured and mirrored relative to it.")]
		[SerializeField] private RectTransform signalButton;

		[Tooltip("Rect the menu must fit inside. Defaults to the root Canvas.")]
		[SerializeField] private RectTransform bounds;

		[Tooltip("The mode buttons that fan out of the X. Used to find the widest one.")]
		[SerializeField] private HideMenuModeButton[] modes;

		[Header("Layout"), Tooltip("Empty space kept between the widest button and the edge of the bounds.")]
		[SerializeField] private float padding = 8;

		private bool flipped;

		protected override void Awake()
		{
			// Without a Canvas among the parents, bounds stays null and UpdateLayout does nothing.
			if (bounds == null)
			{
				Canvas canvas = GetComponentInParent<Canvas>();
				if (canvas != null)
				{
					bounds = canvas.rootCanvas.transform as RectTransform;
				}
			}
		}

		private void Update()
		{
			// Requests a layout rebuild every frame so the flip is resolved within the same frame.
			CanvasUpdateRegistry.RegisterCanvasElementForLayoutRebuild(this);
		}

		// Resolves the flip during the layout rebuild.
		private void UpdateLayout()
		{
			// With a reference missing, the menu keeps whatever flip state it already had.
			if (signalButton == null || bounds == null)
			{
				return;
			}

			// The furthest the fanned column can stick out from the X, in world space.
			float reach = (modes.Max(b => b.GetMaxOffset()) + padding) * bounds.lossyScale.x;

			// Space between the left edge of the bounds and the Signal button.
			float buttonCenter = UIUtility.GetWorldRect(signalButton).xMin - UIUtility.GetWorldRect(bounds).xMin;
			// modes must hold at least one button, since Max throws on an empty array. Example:
			// widest offset 100 plus padding 8 at lossyScale 0.5 gives a reach of 54; a Signal
			// button 40 units from the left edge flips.
			bool flip = buttonCenter < reach;

			SetFlipped(flip);
		}

		private void SetFlipped(bool value)
		{
			// The layout pass runs every frame, so anchors and scale are only rewritten when the
			// flip state actually changes.
			if (flipped == value)
			{
				return;
			}

			flipped = value;

			// Anchor on the right edge when flipped and mirror the menu horizontally.
			RectTransform transform = this.transform as RectTransform;
			// Only the x anchors move (1 pins to the right edge, 0 to the left); y anchors keep
			// their values.
			transform.anchorMin = new Vector2(value ? 1 : 0, transform.anchorMin.y);
			transform.anchorMax = new Vector2(value ? 1 : 0, transform.anchorMax.y);
			transform.localScale = new Vector3(value ? -1 : 1, 1, 1);

			// Each mode button mirrors its own elements along with the menu.
			foreach (HideMenuModeButton mode in modes)
			{
				mode.SetFlipped(value);
			}
		}

		/// <summary>
		/// ICanvasElement requires this; all the work happens in LayoutComplete.
		/// </summary>
		public void Rebuild(CanvasUpdate executing) { }

		// Called at the end of the layout pass, once every modifier has applied, so transform changes here are stable.
		public void LayoutComplete()
		{
			// Edit mode is skipped, so the editor never writes the flip into serialized values.
			if (Application.isPlaying)
			{
				UpdateLayout();
			}
		}

		public void GraphicUpdateComplete() { }
	}
}
