/*
 * Invokes the serialized onClick for a non-drag click that UIUtility.TreatAsLeftClick accepts.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Utility;

public class EnhancedClickHandler : MonoBehaviour, IPointerClickHandler
{
	[SerializeField]
	private UnityEvent onClick;
	private Selectable selectable;

	private bool interactable
	{
		// With no Selectable on the object, clicks are always accepted.
		get => selectable == null || selectable.IsInteractable();
	}

	public void OnPointerClick(PointerEventData eventData)
	{
		if (interactable && !eventData.dragging && UIUtility.TreatAsLeftClick(eventData))
		{
			onClick.Invoke();
		}
	}

	private void Awake()
	{
		selectable = GetComponent<Selectable>();
	}
}
