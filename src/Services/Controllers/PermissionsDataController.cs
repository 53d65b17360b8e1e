/*
 * Re-queries notification and location permission state through two PermissionTracker objects and
 * forwards their change events to one UnityEvent. Start links each tracker to its controller and
 * fires the event once. Update starts a query when the interval has passed since the last one
 * started, 5 s with fast query and 50 s otherwise, and regaining focus forces a query. Both
 * trackers are queried one after the other in one coroutine.
 */
using UnityEngine;
using UnityEngine.Events;

using Elrelio.Client.Services.Location;
using Elrelio.Client.Window.Notifications;
using System.Collections;
using System;

namespace Elrelio.Client.Services.Controllers
{
    /// <summary>
    /// Order -1 makes Start and Update run before those of components at the default order 0.
    /// </summary>
    [DefaultExecutionOrder(-1)]
    public class PermissionsDataController : MonoBehaviour
    {
        [SerializeField] private UnityEvent onPermissionsChange;
        [SerializeField] private float queryInterval = 50f;
        [SerializeField] private float fastQueryInterval = 5f;

        public PermissionTracker NotificationPermission { get; private set; } = new("NotificationPermission");
        public PermissionTracker LocationPermission { get; private set; } = new("LocationPermission");
        /// <summary>
        /// double.MinValue makes the first Update start a query immediately.
        /// </summary>
        private double lastQueryTime = double.MinValue;
        private bool useFastQuery = false;

        public void EnableFastQuery(bool useFastQuery)
        {
            this.useFastQuery = useFastQuery;
        }

        public void RequestNotificationPermission()
        {
            StartCoroutine(NotificationPermission.RequestPermissionCrt());
        }

        public void RequestLocationPermission()
        {
            StartCoroutine(LocationPermission.RequestPermissionCrt());
        }

        private IEnumerator QueryPermissionsCrt()
        {
            if (NotificationPermission == null || LocationPermission == null)
            {
                yield break;
            }

            // Set before the queries yield, so Update does not launch another query each frame
            // while this one runs.
            lastQueryTime = Time.realtimeSinceStartupAsDouble;

            yield return NotificationPermission.QueryPermissionCrt();
            yield return LocationPermission.QueryPermissionCrt();
        }

        private void OnPermissionsChange(object sender, EventArgs args)
        {
            onPermissionsChange.Invoke();
        }

        private void Start()
        {
            NotificationPermission.Controller = SystemNotificationsManager.Instance;
            NotificationPermission.OnPermissionsChange += OnPermissionsChange;

            LocationPermission.Controller = LocationServiceManager.LocationProvider;
            LocationPermission.OnPermissionsChange += OnPermissionsChange;
            OnPermissionsChange(this, null);
        }

        private void Update()
        {
            float interval = useFastQuery ? fastQueryInterval : queryInterval;
            if (Time.realtimeSinceStartupAsDouble - lastQueryTime >= interval)
            {
                StartCoroutine(QueryPermissionsCrt());
            }
        }

        private void OnApplicationFocus(bool focus)
        {
            if (focus)
            {
                StartCoroutine(QueryPermissionsCrt());
            }
        }
    }
}
