/*
 * Drives three independent logo effects on separate RectTransforms: a rotational shake, a vertical
 * jump and an optional one-time intro spin and grow. Shake and Jump ignore calls while the
 * component is inactive. If either is called again mid-animation, it stops and restarts its own
 * coroutine. Each effect is built from AnimationUtility.AnimateCrt with a curve reshaping the
 * progress.
 */
using System.Collections;

using UnityEngine;

namespace Elrelio.Client.UI.Animations
{
	public class LogoAnimation : MonoBehaviour
	{
		[Header("Shake")]

		[SerializeField] private RectTransform shakeTransform;
		[SerializeField] private float shakeAmount = 16;
		[SerializeField] private float subtleShakeAmount = 10;
		[SerializeField] private float shakeInterval = .2F;
		[SerializeField] private int shakeTimes = 2;
		[SerializeField] private AnimationCurve shakeCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

		[Header("Jump")]

		[SerializeField] private RectTransform jumpTransform;
		[SerializeField] private float jumpAmount = 16;
		[SerializeField] private float jumpDuration = 1;
		[SerializeField] private AnimationCurve jumpCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

		[Header("Intro")]

		[SerializeField] private bool enableIntroAnimation;
		[SerializeField] private float introDuration = 1.5F;
		[SerializeField] private Vector2 introRotation = new Vector2(-360, 0);
		[SerializeField] private Vector2 introScale = new Vector2(0, 1);
		[SerializeField] private AnimationCurve introCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
		[SerializeField] private RectTransform introTransform;
		private Coroutine shakeCrt;
		private Coroutine jumpCrt;

		private void Start()
		{
			// Start runs once per component, so the intro plays only the first time the object is
			// enabled, not on later re-enables.
			if (enableIntroAnimation)
			{
				StartCoroutine(IntroCrt());
			}
		}

		private void OnEnable()
		{
			// Resets the transforms to their rest position in case an animation was cut off by a disable.
			shakeTransform.localEulerAngles = Vector3.zero;
			introTransform.localEulerAngles = Vector3.zero;
			introTransform.localScale = Vector3.one;
			jumpTransform.anchoredPosition = new Vector2(jumpTransform.anchoredPosition.x, 0);
		}

		public void Shake(bool subtle = false)
		{
			if (!isActiveAndEnabled)
			{
				return;
			}

			if (shakeCrt != null)
			{
				StopCoroutine(shakeCrt);
			}

			shakeCrt = StartCoroutine(ShakeCrt(subtle ? subtleShakeAmount : shakeAmount));
		}

		private IEnumerator ShakeCrt(float amount)
		{
			// With the default shakeTimes of 2 the logo swings to -amount, +amount, -amount,
			// +amount and then back to 0. That is five legs of shakeInterval, 1 second in total at
			// the default 0.2.
			for (int i = 0; i < shakeTimes; i++)
			{
				yield return OneShakeCrt(-amount);
				yield return OneShakeCrt(amount);
			}

			yield return OneShakeCrt(0);
		}

		private IEnumerator OneShakeCrt(float endRot)
		{
			// Each leg starts from the current angle, so a restarted shake continues from wherever
			// the stopped one left the logo.
			float startRot = shakeTransform.localEulerAngles.z;

			yield return AnimationUtility.AnimateCrt(shakeInterval, t =>
			{
				t = shakeCurve.Evaluate(t);

				// LerpAngle takes the shortest path: a start read back as 350 degrees heading to
				// -16 turns 6 degrees rather than 354.
				float rot = Mathf.LerpAngle(startRot, endRot, t);

				shakeTransform.localEulerAngles = new Vector3(0, 0, rot);
			});
		}

		public void Jump()
		{
			if (!isActiveAndEnabled)
			{
				return;
			}

			if (jumpCrt != null)
			{
				StopCoroutine(jumpCrt);
			}

			jumpCrt = StartCoroutine(JumpCrt());
		}

		private IEnumerator JumpCrt()
		{
			yield return AnimationUtility.AnimateCrt(jumpDuration, t =>
			{
				t = jumpCurve.Evaluate(t);

				// The height is the curve value times jumpAmount, so the logo ends at curve(1) ×
				// jumpAmount and returns to rest only if the assigned curve ends at 0.
				jumpTransform.anchoredPosition = new Vector2(jumpTransform.anchoredPosition.x, t * jumpAmount);
			});
		}

		private IEnumerator IntroCrt()
		{
			yield return AnimationUtility.AnimateCrt(introDuration, t =>
			{
				t = introCurve.Evaluate(t);

				// Unclamped lerps let a curve that overshoots 1 carry rotation and scale past
				// their end values; a curve value of 1.1 with a 0→1 scale gives 1.1.
				float rot = Mathf.LerpUnclamped(introRotation.x, introRotation.y, t);
				float scale = Mathf.LerpUnclamped(introScale.x, introScale.y, t);

				introTransform.localEulerAngles = new Vector3(0, 0, rot);
				introTransform.localScale = Vector3.one * scale;
			});
		}
	}
}
