using System.Collections;
using UnityEngine;

namespace Elrelio.Client.UI.Utility;

/// <summary>
/// Used to delay the activation of game objects until some time after activation of self.
/// </summary>
public class DelayedGraphic : MonoBehaviour
{
	[SerializeField]
	private GameObject obj;

	[SerializeField]
	private float delaySeconds;

	/// <summary>
	/// The object is hidden on every enable. Disabling this object stops the coroutine, so the
	/// object stays hidden until the next enable plus delaySeconds.
	/// </summary>
	private void OnEnable()
	{
		obj.SetActive(false);
		StartCoroutine(ActivateCrt());
	}

	private IEnumerator ActivateCrt()
	{
		yield return new WaitForSeconds(delaySeconds);
		obj.SetActive(true);
	}
}
