/*
 * Drives the notification bell. UpdateState counts unviewed notifications, shows either the unread
 * marker or the missing-permissions marker, and picks the tooltip text; it has to be called from
 * outside when data changes, does nothing while inactive, and runs again on enable. Update
 * animates the bell as a damped pendulum, giving it a kick every shakePeriod seconds while there
 * are unread notifications and the panel animation value is below 1. The count from UpdateState is
 * cached in newNotifications for Update to read.
 */
using System;
using System.Linq;
using Elrelio.Client.Data;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.UI.Animations;
using Elrelio.Client.UI.Components.Tooltips;
using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Components
{
    public class NotificationsIcon : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        private NotificationDataController dataController;
        [SerializeField]
        private PermissionsDataController permissionsDataController;
        [SerializeField]
        private PanelAnimations notificationPanelAnimations;
        [SerializeField]
        private GameObject newNotificationsMarker;
        [SerializeField]
        private GameObject missingPermissionsMarker;
        [SerializeField]
        private RectTransform bellIcon;
        [SerializeField]
        private Tooltip tooltip;

        [Header("Shake animation")]
        [SerializeField]
        private float shakePeriod;
        [SerializeField]
        private float shakeImpulse;
        [SerializeField]
        private float shakeDamping;
        [SerializeField]
        private float shakeGravity;
        [SerializeField]
        private float shakeLerp;

        private float shakeVelocity;
        private float shakeRotation;

        private int newNotifications;
        /// <summary>
        /// Starting 100 s in the past lets the first shake fire straight away for any period up to
        /// 100 s.
        /// </summary>
        private double lastShake = -100;

        public void UpdateState()
        {
            if (!isActiveAndEnabled) return;
            newNotifications = dataController.GenericNotifications.Count(n => !n.Viewed);
            newNotificationsMarker.gameObject.SetActive(newNotifications > 0);
            var hasMissingPermissions = permissionsDataController.NotificationPermission.GrantStatus.IsMissing() ? 1 : 0;
            // Unread notifications take precedence: the permissions marker and its message appear
            // only when the unread count is 0.
            missingPermissionsMarker.SetActive(hasMissingPermissions > 0 && newNotifications == 0);
            if (hasMissingPermissions > 0 && newNotifications == 0)
            {
                tooltip.SetText("We found an issue with your setup. Click for details.");
            }
            else if (dataController.HasLoadedNotifications || newNotifications > 0)
            {
                // e.g. 0 gives "No unread notifications", 1 gives "1 unread notification", and 50
                // with MaxNotifications 50 gives "50+ unread notifications".
                var notificationStr = newNotifications == 0 ? "No"
                    : newNotifications >= dataController.MaxNotifications ? $"{newNotifications}+"
                    : $"{newNotifications}";
                tooltip.SetText($"{notificationStr} unread notification{(newNotifications != 1 ? "s" : "")}");
            }
            else
            {
                tooltip.SetText("Loading notifications");
            }
        }

        private void OnEnable()
        {
            UpdateState();
            shakeVelocity = 0;
            shakeRotation = 0;
            bellIcon.localEulerAngles = Vector3.zero;
        }

        private void Update()
        {
            if (notificationPanelAnimations.AnimationT < 1 &&
                newNotifications > 0 && Time.unscaledTimeAsDouble - lastShake >= shakePeriod)
            {
                shakeVelocity = shakeImpulse;
                lastShake = Time.unscaledTimeAsDouble;
            }

            // Snapping small motion to rest stops the pendulum from drifting with tiny values
            // forever.
            if (Mathf.Abs(shakeVelocity) < 1 && Mathf.Abs(shakeRotation) < .25f)
            {
                shakeVelocity = 0;
                shakeRotation = 0;
            }

            // Capping the step at 0.2 s keeps one long frame from launching the bell far off its
            // rest angle.
            var dt = Mathf.Min(Time.unscaledDeltaTime, .2f);
            // A restoring force proportional to the sine of the angle, as for a pendulum, pulls
            // the bell back toward 0.
            shakeVelocity -= Mathf.Sin(shakeRotation * Mathf.Deg2Rad) * shakeGravity * dt;
            // The factor is clamped to 0 to 1, e.g. shakeDamping 5 and dt 0.02 keep 90% of the
            // velocity.
            var damping = Mathf.Clamp01(1 - shakeDamping * dt);
            shakeVelocity *= damping;
            shakeRotation += shakeVelocity * dt;
            // The exponential blend factor keeps the smoothing independent of frame rate, and
            // LerpAngle handles the 0 to 360 wrap of localEulerAngles.
            var currentRotation = Mathf.LerpAngle(bellIcon.localEulerAngles.z, shakeRotation, 1 - Mathf.Exp(-shakeLerp * dt));
            if (!Mathf.Approximately(currentRotation, bellIcon.localEulerAngles.z))
            {
                bellIcon.localEulerAngles = new Vector3(0, 0, currentRotation);
            }
        }
    }
}
