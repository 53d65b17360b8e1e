using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Utility;

/// <summary>
/// A smooth, momentum-aware ScrollRect.
/// This replaces the standard implementation's lack of fluidity by using exponential easing when scrolling.
/// </summary>
public class SmoothScrollRect : ScrollRect
{
	/// <summary>
	/// Used to control the speed of the animation.
	/// </summary>
	[SerializeField]
	private float lerpA = 20.0f;

	/// <summary>
	/// Used to control the speed of the animation.
	/// </summary>
	[SerializeField]
	private float lerpB = 14.0f;

	/// <summary>
	/// targetPosition is the final content position. targetLerped chases it at lerpA, and the
	/// content chases targetLerped at lerpB, which gives an eased start.
	/// </summary>
	private bool animating = false;
	private bool animationInterruptible = true;
	private Vector2 targetPosition;
	private Vector2 targetLerped;
	private float forcedAnimation = 0;

	public override void OnScroll(PointerEventData data)
	{
		// Wheel scrolling cancels any forced duration, so the bounds check can stop the animation
		// again.
		forcedAnimation = 0;
		DoSmoothScrollAction(() => base.OnScroll(data));
	}

	public void SmoothScrollTo(Vector2 normalizedPosition)
	{
		DoSmoothScrollAction(() =>
		{
			this.normalizedPosition = normalizedPosition;
		});
	}

	public void SmoothScrollTo(RectTransform element, float forceDuration = 0.5f, bool anchorAtTop = true)
	{
		Rect elementRect = UIUtility.GetWorldRect(element);
		Rect contentRect = UIUtility.GetWorldRect(content);

		// Force the animation to continue for `forceDuration` longer, bypassing velocity checks
		forcedAnimation = forceDuration;

		// This is the element top's world offset below the content top. With anchorAtTop false it
		// aligns the element bottom with the viewport bottom; for example, a 50-tall element in a
		// 400-tall viewport lowers the offset by 350.
		float worldOffsetY = contentRect.yMax - elementRect.yMax;
		if (!anchorAtTop)
		{
			worldOffsetY += elementRect.height - UIUtility.GetWorldRect(viewport).height;
		}

		DoSmoothScrollAction(() =>
		{
			// Dividing by lossyScale.y turns the world offset into anchoredPosition units. x is
			// always reset to 0.
			SetContentAnchoredPositionAnimated(new Vector2(0, worldOffsetY / content.lossyScale.y));
		});
	}

	/// <summary>
	/// The action runs instantly to learn where the content would land. The content is then put
	/// back and animated there.
	/// </summary>
	private void DoSmoothScrollAction(System.Action action)
	{
		if (!IsActive()) return;

		// This clears inertia velocity so it does not fight the animation.
		StopMovement();

		// Since events can occur in which we want to update the target from, save our old target position
		Vector2 oldPosition = content.anchoredPosition;

		// If the previous animation is in progress, set our position directly to the target
		// before running the scroll action and recomputing the target position
		if (animating)
		{
			SetContentAnchoredPositionAnimated(targetPosition);
		}

		// Run our scroll action; its own move doesn't interrupt the animation
		animationInterruptible = false;
		action();
		animationInterruptible = true;

		// Save the new target position
		targetPosition = content.anchoredPosition;

		// Revert back to the old position, indicating a motion to the target
		SetContentAnchoredPositionAnimated(oldPosition);

		// Do not jump the lerped target if already animating
		if (!animating)
			targetLerped = oldPosition;

		animating = true;
	}


	protected void Update()
	{
		if (!IsActive()) return;

		if (animating)
		{
			// The factor 1 - exp(-k·dt) keeps speed frame-rate independent. For example, lerpA 20
			// at 1/60 s moves about 28% of the gap per frame, and lerpB 14 about 21%.
			Vector2 positionInterpolated;

			// Only y is checked. Within half a unit the content snaps to the target.
			bool close = Mathf.Abs(content.anchoredPosition.y - targetPosition.y) < 0.5f;
			if (close)
			{
				positionInterpolated = targetPosition;
				// End our lerp animation
				StopAnimation();
			}
			else
			{
				// Compute the next target lerp, used to control the aggressiveness of the inital lerp
				targetLerped = Vector2.Lerp(targetLerped, targetPosition, 1 - Mathf.Exp(-lerpA * Time.deltaTime));

				// Interpolate towards the computed target lerp
				positionInterpolated = Vector2.Lerp(
					content.anchoredPosition, targetLerped, 1 - Mathf.Exp(-lerpB * Time.deltaTime));
			}

			Vector2 positionClamped = new(
				Mathf.Clamp(positionInterpolated.x, 0, content.rect.width - viewport.rect.width),
				Mathf.Clamp(positionInterpolated.y, 0, content.rect.height - viewport.rect.height));

			// Writes smaller than 0.1 units are skipped.
			if (Mathf.Abs(positionClamped.x - content.anchoredPosition.x) > 0.1f ||
				Mathf.Abs(positionClamped.y - content.anchoredPosition.y) > 0.1f)
			{
				SetContentAnchoredPositionAnimated(positionClamped);
			}

			// While forced time remains, the bounds-based stop below is skipped. The countdown
			// uses unscaled time.
			if (forcedAnimation > 0)
			{
				forcedAnimation -= Time.unscaledDeltaTime;
				return;
			}

			// The animation stops once clamping cuts the motion by more than 0.1, which means the
			// target lies past the content bounds.
			if (Mathf.Abs(positionInterpolated.x - positionClamped.x) > 0.1f ||
				Mathf.Abs(positionInterpolated.y - positionClamped.y) > 0.1f)
			{
				StopAnimation();
			}
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		StopAnimation();
	}

	protected override void SetContentAnchoredPosition(Vector2 position)
	{
		Vector2 oldPosition = content.anchoredPosition;
		base.SetContentAnchoredPosition(position);
		// Any outside move of more than one unit in y, such as a drag or scrollbar, cancels the
		// animation.
		InterruptAnimation(oldPosition);
	}

	protected override void SetNormalizedPosition(float value, int axis)
	{
		Vector2 oldPosition = content.anchoredPosition;
		base.SetNormalizedPosition(value, axis);
		InterruptAnimation(oldPosition);
	}

	private void SetContentAnchoredPositionAnimated(Vector2 position)
	{
		// The flag is lowered so the animation's own writes do not cancel it.
		animationInterruptible = false;
		SetContentAnchoredPosition(position);
		animationInterruptible = true;
	}

	private void InterruptAnimation(Vector2 before)
	{
		if (animationInterruptible && Mathf.Abs(content.anchoredPosition.y - before.y) > 1.0f)
		{
			StopAnimation();
		}
	}

	private void StopAnimation()
	{
		forcedAnimation = 0;
		animating = false;
		targetLerped = default;
		targetPosition = default;
	}
}
