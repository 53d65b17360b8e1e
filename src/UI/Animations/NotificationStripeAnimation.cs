/*
 * Handles one stripe, which slides horizontally by setting both anchors to the same x taken from a
 * curve of progress. After the slide, if its root tracks other stripes, it untracks itself, fades
 * out and destroys itself. Init must run first, since the root reference is used after the slide
 * and in OnDisable.
 */
using System.Collections;

using UnityEngine;

namespace Elrelio.Client.UI.Animations
{
	public class NotificationStripeAnimation : MonoBehaviour
	{
		[SerializeField] private RectTransform rectTransform;
		[SerializeField] private CanvasGroup canvasGroup;

		[SerializeField] private float duration = .5F;
		[SerializeField] private AnimationCurve curve = AnimationCurve.EaseInOut(0, 0, 1, 1);

		[SerializeField] private float fadeDuration = .5F;

		private NotificationSignalAnimations root;

		public void Init(NotificationSignalAnimations root, float width)
		{
			this.root = root;

			rectTransform.sizeDelta = new Vector2(width, rectTransform.sizeDelta.y);
		}

		public void Animate()
		{
			StartCoroutine(AnimateCrt());
		}

		public void UpdateAnimation(float t)
		{
			float x = curve.Evaluate(t);

			rectTransform.anchorMin = new Vector2(x, rectTransform.anchorMin.y);
			rectTransform.anchorMax = new Vector2(x, rectTransform.anchorMax.y);
		}

		private void OnDisable()
		{
			// A stripe that belongs to a root does not survive being disabled.
			if (root != null && gameObject != null)
			{
				Destroy(gameObject);
			}
		}

		private IEnumerator AnimateCrt()
		{
			// UpdateAnimation serves as the per-frame callback, so the slide and the static
			// placement done in the root's OnEnable share one mapping.
			yield return AnimationUtility.AnimateCrt(duration, UpdateAnimation);

			// This is checked only after the slide, so a stripe that finishes while another is
			// tracked removes itself and leaves the earlier one in place.
			if (root.HasMultipleStripes)
			{
				root.UntrackStripe(this);

				// Only one stripe stays; an extra one fades out and is removed.
				yield return AnimationUtility.AnimateCrt(fadeDuration, t => canvasGroup.alpha = (1 - t));

				Destroy(gameObject);
			}
		}
	}
}
