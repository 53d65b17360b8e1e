using UnityEngine;

namespace Elrelio.Client.UI.Utility;

/// <summary>
/// Used to delay GameObject activation changes by a single frame.
/// Used for enabling Unity Selectables e.g., to fix bad state changes.
/// </summary>
public class DelayedActivator : MonoBehaviour
{
	[SerializeField]
	private GameObject source;

	[SerializeField]
	private GameObject target;

	private bool lastActive;

	private void Start()
	{
		lastActive = source.activeSelf;
	}

	/// <summary>
	/// This applies the state sampled on the previous frame before sampling again. The target
	/// therefore follows the source exactly one frame late.
	/// </summary>
	private void LateUpdate()
	{
		if (target.activeSelf != lastActive)
		{
			target.SetActive(lastActive);
		}

		lastActive = source.activeSelf;
	}
}
