/*
 * Manages the stripe children that mark unread notifications. Each accepted request spawns a
 * tracked stripe from the prefab and starts its slide. Stripes untrack themselves through
 * UntrackStripe when they fade out. When every generic notification is viewed, all stripes are
 * destroyed; on enable, one stripe is placed at its end position if any are unread.
 */
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Controllers;

namespace Elrelio.Client.UI.Animations
{
	public class NotificationSignalAnimations : MonoBehaviour
	{
		[SerializeField] private NotificationDataController dataController;

		[SerializeField] private NotificationStripeAnimation stripePrefab;

		[SerializeField] private float stripeWidth = 12;

		public bool HasMultipleStripes => stripes.Count > 1;

		private int lastAnimatedFrame = -1;

		private List<NotificationStripeAnimation> stripes = new List<NotificationStripeAnimation>();

		public void AnimateStripe()
		{
			if (!isActiveAndEnabled)
			{
				return;
			}

			// Several requests within the same frame spawn only one stripe.
			if (Time.frameCount == lastAnimatedFrame)
			{
				return;
			}

			lastAnimatedFrame = Time.frameCount;

			InstantiateStripe().Animate();
		}

		public void UntrackStripe(NotificationStripeAnimation stripe)
		{
			stripes.Remove(stripe);
		}

		public void ClearStripes()
		{
			foreach (var stripe in stripes)
			{
				// Unity's overloaded == treats destroyed objects as null, so stripes already
				// destroyed are skipped.
				if (stripe != null && stripe.gameObject != null)
				{
					Destroy(stripe.gameObject);
				}
			}

			stripes.Clear();
		}

		public void OnNotifications()
		{
			if (dataController.GenericNotifications.All(n => n.Viewed))
			{
				ClearStripes();
			}
		}

		private void OnEnable()
		{
			// The list is only emptied here because each stripe destroys itself in its own
			// OnDisable when this root is disabled.
			stripes.Clear();

			if (dataController.GenericNotifications.Any(n => !n.Viewed))
			{
				// Static stripe, shown instantly.
				InstantiateStripe().UpdateAnimation(1);
			}
		}

		private NotificationStripeAnimation InstantiateStripe()
		{
			NotificationStripeAnimation stripe = Instantiate(stripePrefab, transform, false);

			stripe.Init(this, stripeWidth);

			stripes.Add(stripe);

			return stripe;
		}
	}
}
