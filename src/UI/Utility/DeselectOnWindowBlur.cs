using UnityEngine;
using UnityEngine.EventSystems;

namespace Elrelio.Client.UI.Utility;

/// <summary>
/// Used to clear the current selection when the Unity player loses focus.
/// </summary>
public class DeselectOnWindowBlur : MonoBehaviour
{
	private void OnApplicationFocus(bool focus)
	{
		if (!focus)
		{
			// Clearing on blur means no element keeps selection while the window is in the
			// background. Regaining focus does not restore it.
			EventSystem.current.SetSelectedGameObject(null);
		}
	}
}
