using System;
using System.Collections;

using UnityEngine;
using UnityEngine.UI;

using Elrelio.Client.UI.Animations;

namespace Elrelio.Client.UI.Components.HideMenu
{
	// Lerps the colours of a fixed set of Graphics between an idle and a highlighted palette.
	[DisallowMultipleComponent]
	public class HideMenuTint : MonoBehaviour
	{
		[Serializable]
		public struct Entry
		{
			public Graphic graphic;
			public Color normal;
			public Color highlighted;
		}

		[Header("Palette")]
		[SerializeField] private Entry[] entries;

		[Header("Animation")]
		[SerializeField] private float duration = 0.15F;
		[SerializeField] private AnimationCurve curve = AnimationCurve.EaseInOut(0, 0, 1, 1);

		/// <summary>
		/// Both fields are reset to idle on every enable.
		/// </summary>
		private bool highlighted;
		private float amount;
		private Coroutine animCrt;

		private void OnEnable()
		{
			// Every enable starts from the idle palette rather than a stale in-flight state.
			highlighted = false;
			amount = 0;
			ApplyAnimation();
		}

		public void SetHighlighted(bool highlighted, bool instant = false)
		{
			// A repeated hover does not restart the lerp.
			if (this.highlighted == highlighted)
			{
				return;
			}

			this.highlighted = highlighted;

			// A GameObject inactive in the hierarchy does not run coroutines, so skip the animation then.
			instant |= !isActiveAndEnabled;

			if (animCrt != null)
			{
				StopCoroutine(animCrt);
				animCrt = null;
			}

			float goal = highlighted ? 1 : 0;

			if (instant)
			{
				amount = goal;
				ApplyAnimation();
			}
			else
			{
				animCrt = StartCoroutine(AnimateCrt(goal));
			}
		}

		private IEnumerator AnimateCrt(float goal)
		{
			// Starting from the current amount makes a reversal mid-fade continuous.
			float start = amount;

			yield return AnimationUtility.AnimateCrt(duration, t =>
			{
				amount = Mathf.Lerp(start, goal, curve.Evaluate(t));

				ApplyAnimation();
			});

			animCrt = null;
		}

		private void ApplyAnimation()
		{
			// With no entries there is nothing to tint.
			if (entries == null)
			{
				return;
			}

			// Null entries are skipped rather than erroring so unused slots can be left empty.
			for (int i = 0; i < entries.Length; i++)
			{
				Graphic graphic = entries[i].graphic;

				if (graphic == null)
				{
					continue;
				}

				// Example: amount 0.5 gives each channel halfway between the normal and
				// highlighted colour.
				graphic.color = Color.Lerp(entries[i].normal, entries[i].highlighted, amount);
			}
		}
	}
}
