using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Utility;

/// <summary>
/// Combines the color of this Graphic with a list of child Graphics and renders it to
/// this object's CanvasRenderer.
///
/// <br /><br />
/// Can be used as a batcher to optimize the usage of a single canvas.
/// </summary>
[ExecuteAlways, RequireComponent(typeof(CanvasRenderer))]
public class MultipleGraphicTarget : Graphic
{
	[SerializeField]
	private Graphic[] childGraphics;

	private Color rendererColor;

	protected override void UpdateGeometry()
	{
		// The mesh is cleared so this Graphic draws nothing itself. It only forwards its tint.
		canvasRenderer.SetMesh(null);

		UpdateColors();
	}

	/// <summary>
	/// Color transitions change the renderer color without rebuilding geometry, so the color is
	/// checked every frame.
	/// </summary>
	private void LateUpdate()
	{
		// Check if still need to apply tint
		if (canvasRenderer.GetColor() != rendererColor)
		{
			UpdateColors();
		}
	}

	private void UpdateColors()
	{
		rendererColor = canvasRenderer.GetColor();
		if (childGraphics != null)
		{
			foreach (var c in childGraphics)
			{
				// The child's renderer color is overwritten with this color times the renderer
				// color. For example, white times (1,1,1,0.5) halves each child's alpha.
				c.canvasRenderer.SetColor(this.color * rendererColor);
			}
		}
	}
}
