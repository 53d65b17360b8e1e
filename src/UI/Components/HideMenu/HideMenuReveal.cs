using System.Collections;

using UnityEngine;

using Elrelio.Client.UI.Animations;

namespace Elrelio.Client.UI.Components.HideMenu
{
	// Slides and fades a single element of the hide menu in and out.
	// Callers drive visibility through SetShown.
	[DisallowMultipleComponent, RequireComponent(typeof(RectTransform))]
	public class HideMenuReveal : MonoBehaviour
	{
		[Header("References"), Tooltip("RectTransform that is slid")]
		[SerializeField] private RectTransform target;

		[Tooltip("CanvasGroup used for fading and raycast gating")]
		[SerializeField] private CanvasGroup group;

		[Header("Layout"), Tooltip("Offset (in anchored-position units) that is added to the shown position while fully hidden.")]
		[SerializeField] private Vector2 hiddenOffset = new Vector2(16, 0);

		[Header("Animation")]
		[SerializeField] private float showDuration = 0.2F;
		[SerializeField] private float hideDuration = 0.15F;
		[SerializeField] private AnimationCurve showCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
		[SerializeField] private AnimationCurve hideCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

		[Tooltip("Delay applied before a show animation begins (used to stagger siblings).")]
		[SerializeField] private float showDelay;

		[Header("Fade"), Tooltip("When false the element is revealed purely by sliding (e.g. the X hides behind the Signal button).")]
		[SerializeField] private bool fade = true;

		[Header("Visibility"), Tooltip("Deactivate the element's GameObject while fully hidden")]
		[SerializeField] private bool deactivateWhenHidden = false;

		private Vector2 startPosition;
		/// <summary>
		/// 0 is fully hidden and 1 fully shown. With shown also false, a fresh element counts as
		/// hidden until SetShown(true).
		/// </summary>
		private float amount;
		private bool shown;
		private Coroutine animCrt;

		private void Awake()
		{
			// The position at Awake is taken as the shown rest position, so the target must be
			// laid out shown at that point.
			startPosition = target.anchoredPosition;
		}

		private void OnEnable()
		{
			// Resyncs the element with its current animation state.
			ApplyAnimation();
		}

		public void SetShown(bool shown, bool instant = false)
		{
			// Guards repeated calls so an in-flight animation isn't restarted every frame.
			if (this.shown == shown)
			{
				return;
			}

			this.shown = shown;

			if (shown)
			{
				// A shown row always has to be visible, so activate before the check below.
				gameObject.SetActive(true);
			}

			// A GameObject inactive in the hierarchy does not run coroutines, so skip the animation then.
			instant |= !isActiveAndEnabled;

			// Stopping first ensures only one coroutine writes amount at a time.
			if (animCrt != null)
			{
				StopCoroutine(animCrt);
				animCrt = null;
			}

			if (instant)
			{
				amount = shown ? 1 : 0;
				ApplyAnimation();
			}
			else
			{
				animCrt = StartCoroutine(AnimateCrt(shown));
			}
		}

		private IEnumerator AnimateCrt(bool shown)
		{
			// Starting from the current amount lets a reversal mid-animation continue smoothly,
			// though it still takes the full duration.
			float start = amount;
			float goal = shown ? 1 : 0;
			float duration = shown ? showDuration : hideDuration;
			AnimationCurve curve = shown ? showCurve : hideCurve;

			// The stagger delay applies only from fully hidden, so reversing a partial hide shows
			// without waiting.
			if (start == 0 && shown && showDelay > 0)
			{
				yield return new WaitForSeconds(showDelay);
			}

			yield return AnimationUtility.AnimateCrt(duration, t =>
			{
				amount = Mathf.Lerp(start, goal, curve.Evaluate(t));

				ApplyAnimation();
			});

			// Cleared so a later SetShown does not try to stop a finished coroutine.
			animCrt = null;
		}

		/// <summary>
		/// Example: hiddenOffset (16, 0) at amount 0.25 puts the row 12 units right of its rest
		/// position.
		/// </summary>
		private void ApplyAnimation()
		{
			// The row slides away from its rest position by hiddenOffset as it hides.
			target.anchoredPosition = startPosition + hiddenOffset * (1 - amount);

			if (group == null)
			{
				return;
			}

			if (fade)
			{
				group.alpha = amount;
			}
			else
			{
				// Without fading, the element stays opaque and only the slide reveals it.
				group.alpha = 1;
			}

			// Only a fully hidden row stops taking clicks and hover.
			bool interactable = amount > 0;
			// Any amount above 0 counts, so a row that is still fading in or out takes clicks.
			group.interactable = interactable;
			group.blocksRaycasts = interactable;

			// Disables rows whose GameObject shouldn't persist while hidden.
			// The !shown guard keeps a show that is just starting from being undone.
			if (deactivateWhenHidden && amount == 0 && !shown && gameObject.activeSelf)
			{
				gameObject.SetActive(false);
			}
		}
	}
}
