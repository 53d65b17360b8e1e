using TMPro;
using UnityEngine;

namespace Elrelio.Client.UI.Utility;

/// <summary>
/// Enhanced cursor that changes when mousing off and on of a Text
/// with the specified linkId highlighted.
/// </summary>
[DisallowMultipleComponent, RequireComponent(typeof(TMP_Text))]
public class TextHoverCursor : EnhancedHoverCursor
{
	[SerializeField]
	private string linkId = "open";

	private TMP_Text text;

	protected override void Start()
	{
		base.Start();
		text = GetComponent<TMP_Text>();
	}

	protected override bool ShouldUseHand()
	{
		if (!base.ShouldUseHand())
		{
			return false;
		}

		// A null camera matches a Screen Space Overlay canvas.
		const Camera cam = null; // overlay

		int linkIndex = TMP_TextUtilities.FindIntersectingLink(text, Input.mousePosition, cam);

		if (linkIndex == -1)
		{
			return false;
		}

		// The hand shows only over a link whose ID equals linkId. Other links keep the default
		// cursor.
		return text.textInfo.linkInfo[linkIndex].GetLinkID() == linkId;
	}
}
