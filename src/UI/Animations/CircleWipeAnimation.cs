/*
 * Shows a signal state as a background colour plus a logo alpha, and animates a change by growing
 * a circle in the new colour over the old background. Animate records the target state, then
 * either applies it instantly (when moving only between Undefined and Loading) or stops any
 * running wipe and starts CircleCrt. During the wipe the old background darkens toward black, and
 * once the circle is hidden the background takes the new colour. OnEnable applies the recorded
 * state instantly and OnDisable stops any wipe.
 */
using System.Collections;

using UnityEngine;
using UnityEngine.UI;

using Elrelio.Client.Data;

namespace Elrelio.Client.UI.Animations
{
	public class CircleWipeAnimation : MonoBehaviour
	{
		[Header("Animation Parameters")]

		[SerializeField] private float duration = .5F;
		[SerializeField] private Vector2 circleScale = new Vector2(0, 1);
		[SerializeField] private float backgroundFade = .5F;

		[SerializeField] private float logoLoadingAlpha = .25F;
		[SerializeField] private float logoLoadedAlpha = 1;
		[SerializeField] private float logoNoneAlpha = 0.5F;

		[SerializeField] private AnimationCurve circleAnimationCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

		[Header("References")]

		[SerializeField] private Graphic backgroundImage;
		[SerializeField] private RectTransform circleTransform;
		[SerializeField] private Graphic circleImage;
		[SerializeField] private Graphic logoImage;

		[Header("Colors")]

		[SerializeField] private Color defaultColor;
		[SerializeField] private Color greenColor;
		[SerializeField] private Color amberColor;
		[SerializeField] private Color redColor;
		[SerializeField] private Color purpleColor;

		private Coroutine circleCrt;

		private SignalState lastState = SignalState.Undefined;

		public void Animate(SignalState from, SignalState to)
		{
			lastState = to;

			// OnEnable replays lastState, so bail out here rather than animating from the previous state.
			if (!isActiveAndEnabled)
			{
				return;
			}

			// These are edge case for startup flow where the states go from Undefined->Loading,
			// and since states barely differ, an animation here is pretty pointless.
			if ((from == SignalState.Undefined || from == SignalState.Loading) && (to == SignalState.Undefined || to == SignalState.Loading))
			{
				AnimateInstant(to);
				return;
			}

			Color previousColor = GetSignalColor(from);
			Color newColor = GetSignalColor(to);
			float newLogoAlpha = GetLogoAlpha(to);

			StopCircleCrt();

			// CircleCrt reads the background colour as its start value, so the old state's colour
			// must be set before the coroutine starts.
			backgroundImage.color = previousColor;
			circleImage.color = newColor;

			circleCrt = StartCoroutine(CircleCrt(newColor, newLogoAlpha));
		}

		private IEnumerator CircleCrt(Color endColor, float endLogoAlpha)
		{
			Color startColor = backgroundImage.color;
			float startLogoAlpha = logoImage.color.a;

			circleTransform.gameObject.SetActive(true);

			yield return AnimationUtility.AnimateCrt(duration, t =>
			{
				// The curve reshapes progress; with the default ease-in-out, t = 0.5 stays 0.5
				// while frames near the start and end move more slowly.
				t = circleAnimationCurve.Evaluate(t);

				circleTransform.localScale = Vector3.one * Mathf.Lerp(circleScale.x, circleScale.y, t);

				// backgroundFade sets how far the old colour darkens: with the default 0.5 it is
				// halfway to black when t reaches 1.
				backgroundImage.color = Color.Lerp(startColor, Color.black, t * backgroundFade);

				SetLogoAlpha(Mathf.Lerp(startLogoAlpha, endLogoAlpha, t));
			});

			circleTransform.gameObject.SetActive(false);

			// Once the circle is hidden, the background takes the circle's colour, so the final
			// frame looks like the circle that covered it.
			backgroundImage.color = endColor;
		}

		private void AnimateInstant(SignalState state)
		{
			StopCircleCrt();

			backgroundImage.color = GetSignalColor(state);

			SetLogoAlpha(GetLogoAlpha(state));
		}

		private void StopCircleCrt()
		{
			if (circleCrt != null)
			{
				StopCoroutine(circleCrt);
				circleCrt = null;
			}

			// Keeps the wipe circle hidden so a stop mid-animation doesn't leave it on screen.
			circleTransform.gameObject.SetActive(false);
		}

		private void SetLogoAlpha(float alpha)
		{
			Color logoColor = logoImage.color;

			logoColor.a = alpha;

			logoImage.color = logoColor;
		}

		private Color GetSignalColor(SignalState state)
		{
			return state switch
			{
				SignalState.Green => greenColor,
				SignalState.Amber => amberColor,
				SignalState.Red => redColor,
				SignalState.Purple => purpleColor,
				_ => defaultColor,
			};
		}

		private float GetLogoAlpha(SignalState state)
		{
			if (!state.HasData())
			{
				// Among states without data, the enum's default value gets logoNoneAlpha and every
				// other one gets logoLoadingAlpha; HasData decides which states count as having
				// data.
				return state != default(SignalState) ? logoLoadingAlpha : logoNoneAlpha;
			}
			else
			{
				return logoLoadedAlpha;
			}
		}

		private void OnEnable()
		{
			AnimateInstant(lastState);
		}

		private void OnDisable()
		{
			// Stopping hides the circle, but the background keeps any mid-wipe colour until
			// OnEnable reapplies lastState.
			StopCircleCrt();
		}
	}
}
