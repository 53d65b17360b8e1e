using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Utility;

/// <summary>
/// Duplicate the parameters of a FreeModifier.
/// Required as the FreeModifier code is protected.
/// </summary>
[RequireComponent(typeof(FreeModifier))]
public class FreeModifierClone : MonoBehaviour
{
	private FreeModifier target;

	[SerializeField]
	private FreeModifier source;
	public FreeModifier Source
	{
		get => source;
		set
		{
			source = value;
		}
	}

	private void Start()
	{
		target = GetComponent<FreeModifier>();
	}

	/// <summary>
	/// Only Radius is copied, and only when it differs. A null source leaves the last copied radius
	/// in place.
	/// </summary>
	private void Update()
	{
		if (source != null && target.Radius != source.Radius)
		{
			target.Radius = source.Radius;
		}
	}
}
