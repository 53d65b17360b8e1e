/*
 * Pushes the configured cursor onto CursorStack at the given priority while the pointer hovers and
 * ShouldUseHand allows it, and pops it by the returned id otherwise. Pointer enter and exit set
 * the hover flag. Update re-checks every frame, so changes in interactability apply while
 * hovering, and disabling counts as leaving.
 */
using Riten.Native.Cursors;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Utility;

/// <summary>
/// Enhanced cursor that changes when mousing off and on of a <cref>Selectable</cref>.
/// </summary>
[DisallowMultipleComponent]
public class EnhancedHoverCursor : UIBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	[SerializeField]
	private NTCursors cursor = NTCursors.Link;

	[SerializeField]
	private int priority = -1;

	private bool hovering = false;
	/// <summary>
	/// Tracks whether pushedID holds a live push, so each Push is matched by exactly one Pop.
	/// </summary>
	private bool isPushed = false;
	private int pushedID = 0;

	private Selectable selectable;

	public void OnPointerEnter(PointerEventData eventData)
	{
		SetHovering(true);
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		SetHovering(false);
	}

	protected override void Start()
	{
		selectable = GetComponent<Selectable>();
	}

	protected virtual void Update()
	{
		UpdateCursor();
	}

	protected override void OnDisable()
	{
		SetHovering(false);
	}

	private void SetHovering(bool hovering)
	{
		// Repeated enter or exit events are ignored.
		if (hovering == this.hovering) return;
		this.hovering = hovering;

		UpdateCursor();
	}

	private void UpdateCursor()
	{
		bool shouldBePushed = hovering && ShouldUseHand();
		if (shouldBePushed != isPushed)
		{
			isPushed = shouldBePushed;

			if (shouldBePushed)
			{
				pushedID = CursorStack.Push(cursor, priority);
			}
			else
			{
				CursorStack.Pop(pushedID);
			}
		}
	}

	protected virtual bool ShouldUseHand()
	{
		return selectable == null || selectable.IsInteractable();
	}
}
