/*
 * Coroutine that passes elapsed/duration progress to a callback once per frame, then a final exact
 * 1; a duration of zero or less gives only the 1.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Elrelio.Client.UI.Animations
{
	public static class AnimationUtility
	{
		public static IEnumerator AnimateCrt(float duration, Action<float> evaluate)
		{
			float startTime = Time.time;

			while (Time.time - startTime < duration)
			{
				float t = (Time.time - startTime) / duration;

				evaluate(t);

				yield return null;
			}

			evaluate(1);
		}
	}
}
