/*
 * Each frame, sets the Canvas scale factor to the serialized factor times the backing scale from
 * BackingScaleTracker, and sets its reference pixels per unit to the serialized value. The canvas
 * is written only when a value changes from the one last stored in the prev fields. On disable the
 * canvas is reset to a scale of 1 and 100 pixels per unit.
 */
using Elrelio.Client.Window;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Elrelio.Client.UI.Utility;

/// <summary>
/// Scales a canvas by the operating system's backing scale factor.
/// </summary>
[RequireComponent(typeof(Canvas)), ExecuteAlways, DisallowMultipleComponent, DefaultExecutionOrder(-100)]
public class OSCanvasScaler : UIBehaviour
{
	[SerializeField]
	private float scaleFactor = 1;

	[SerializeField]
	private float referencePixelsPerUnit = 100;

	[SerializeField]
	private float fallbackScreenDpi = 96;

	private Canvas canvas;

	private float prevScaleFactor = -1;
	private float prevReferencePixelsPerUnit = -1;

	protected virtual void Handle()
	{
		SetScaleFactor(scaleFactor * (float)BackingScaleTracker.BackingScaleFactor);
		SetReferencePixelsPerUnit(referencePixelsPerUnit);
	}

	protected void SetScaleFactor(float scaleFactor)
	{
		// The tolerance ignores float noise in the product, so a computed 1.5000001 against a
		// stored 1.5 writes nothing.
		if (Mathf.Abs(scaleFactor - prevScaleFactor) < 0.000005f) return;

		canvas.scaleFactor = scaleFactor;
		prevScaleFactor = scaleFactor;
	}

	protected void SetReferencePixelsPerUnit(float referencePixelsPerUnit)
	{
		if (referencePixelsPerUnit != prevReferencePixelsPerUnit)
		{
			canvas.referencePixelsPerUnit = referencePixelsPerUnit;
			prevReferencePixelsPerUnit = referencePixelsPerUnit;
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		canvas = GetComponent<Canvas>();
		Handle();
	}

	private void Update()
	{
		Handle();
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		SetScaleFactor(1);
		SetReferencePixelsPerUnit(100);
	}
}
