using UnityEngine;
using UnityEngine.UI.ProceduralImage;

namespace Elrelio.Client.UI.Animations
{
	public class BorderPulseAnimation : MonoBehaviour
	{
		[Tooltip("Alpha values at the beginning and end of each cycle")]
		[SerializeField] private Vector2 alphas = new Vector2(0, 0.5F);

		[Tooltip("Time (seconds) that each cycle takes")]
		[SerializeField] private float periodDuration = 1.5F;

		[Tooltip("Transition time (seconds) when the animating begins/ends")]
		[SerializeField] private float fadeDuration = .2F;

		[SerializeField] private ProceduralImage proceduralImage;

		private bool animating;
		/// <summary>
		/// Starting far in the past makes fadeLevel clamp to 0, so the image is disabled until
		/// StartAnimation.
		/// </summary>
		private float startTime = -1000;
		private float stopTime = -1000;

		public void StartAnimation()
		{
			animating = true;
			startTime = Time.time;
		}

		public void StopAnimation(bool fade = true)
		{
			animating = false;

			// Without fading, a stop time of -1000 drops fadeLevel to 0 on the next frame.
			stopTime = fade ? Time.time : -1000;
		}

		private void Update()
		{
			// Sin fluctuates between -1 and 1, so this maps it to the range 0 to 1.
			float sin = (Mathf.Sin(((Time.time - startTime) / periodDuration) * (2 * Mathf.PI)) + 1) / 2;

			// Example: with fadeDuration 0.2, 0.1 s after a start gives 0.5, and 0.05 s after a
			// stop gives 0.75.
			float fadeLevel = Mathf.Clamp01((animating ? (Time.time - startTime) : (fadeDuration - (Time.time - stopTime))) / fadeDuration);
			// Example: alphas (0, 0.5), sin 0.5 and fadeLevel 1 give alpha 0.25.
			float alpha = Mathf.Lerp(alphas.x, alphas.y, sin) * fadeLevel;

			// Writes the colour and toggles the component only when they actually change,
			// since this Update runs every frame on otherwise idle UI.
			if (alpha != proceduralImage.color.a)
			{
				SetAlpha(alpha);
			}

			bool enabled = fadeLevel > 0;

			if (enabled != proceduralImage.enabled)
			{
				proceduralImage.enabled = enabled;
			}
		}

		private void SetAlpha(float a)
		{
			Color newColor = proceduralImage.color;

			newColor.a = a;

			proceduralImage.color = newColor;
		}

		private void OnEnable()
		{
			// An instant stop keeps the border hidden until something calls StartAnimation.
			StopAnimation(fade: false);
		}
	}
}
