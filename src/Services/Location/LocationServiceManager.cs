using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Elrelio.Client.Config;
using Elrelio.Client.Data;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Services.Pipes;
using Elrelio.Client.Services.Sensor;
using Elrelio.Client.Utility;
using Sentry.Unity;
using UnityEngine;
using UnityEngine.Networking;

namespace Elrelio.Client.Services.Location
{
    public class LocationServiceManager : MonoBehaviour
    {
        private static ICustomLogger logger = new PrefixedLogger("LocationServiceManager");
        /// <summary>
        /// Stays UnknownLocationProvider until Init replaces it.
        /// </summary>
        public static ILocationProvider LocationProvider { get; private set; } = new UnknownLocationProvider();
        
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void Init()
        {
            // Requires RuntimeConfigManager.LoadedConfig to be non-null by BeforeSplashScreen.
            // Opted-out users get a provider that never locates.
            if (!RuntimeConfigManager.LoadedConfig.QueryLocation)
            {
                LocationProvider = new DisabledLocationProvider();
                return;
            }
            
            LocationProvider = new MacOSLocationProvider();
        }
        
        #region Serialized Fields

        [Tooltip("Seconds between location/IP checks")]
        [SerializeField] private float checkInterval = 5 * 60;
        
        [Tooltip("Time (seconds) to wait for a location to be received before giving up")]
        [SerializeField] private float locationTimeout = 40;
        
        [Tooltip("Distance (meters) that the user must travel before the GPS location is updated again")]
        [SerializeField] private float updateDistanceMeters = 1000;

        [SerializeField] private PermissionsDataController permissionsDataController;

        [Tooltip("Public IP endpoint retry settings")]
        [SerializeField] private ExponentialBackoff publicIpEndpointBackoff;

        #endregion

        #region Private Fields
        
        /// <summary>
        /// Compared against realtime since startup, so the first check runs no earlier than 2 s in.
        /// </summary>
        private double nextUpdateTime = 2; //< Allow state and screen data controllers to sync first
        /// <summary>
        /// Null means settings are not fetched yet. Empty means they were fetched with no endpoint,
        /// and checks then run without an IP.
        /// </summary>
        private string publicIpEndpoint = null;

        private string lastIp = "";
        private LocationResult lastLoc = LocationResult.Unknown;
        private CancellationTokenSource locationCts;
        
        #endregion

        #region Lifecycle Methods

        private void OnEnable()
        {
            // Re-enabling fetches the endpoint again from scratch.
            this.publicIpEndpoint = null;
            this.publicIpEndpointBackoff.Reset();
        }

        private void Update()
        {
            if (this.publicIpEndpointBackoff.ShouldAttempt)
            {
                // StartCoroutine runs the body up to its first yield immediately, so BeginAttempt
                // happens in this same frame.
                StartCoroutine(this.FetchPublicIpEndpointCrt());
            }

            if (Time.realtimeSinceStartupAsDouble >= this.nextUpdateTime && this.publicIpEndpoint != null)
            {
                // Scheduled before the routine starts. The interval is therefore measured from its
                // start, and a check slower than the interval overlaps the next one.
                this.nextUpdateTime = Time.realtimeSinceStartupAsDouble + this.checkInterval;
                StartCoroutine(this.SendLocationRoutine());
            }
        }

        private IEnumerator FetchPublicIpEndpointCrt()
        {
            this.publicIpEndpointBackoff.BeginAttempt();
            
            var settingsTask = SensorServiceProvider.Service.GetSettingsAsync(this.destroyCancellationToken);
            while (!settingsTask.IsCompleted)
            {
                yield return null;
            }
            
            // A faulted or cancelled task counts as a failed attempt and leaves the endpoint null,
            // so no checks run yet.
            Dictionary<string, string> settings = settingsTask.IsCompletedSuccessfully ? settingsTask.Result : null;
            if (settings != null)
            {
                // A missing key stores "" rather than null, which still lets checks start.
                this.publicIpEndpoint = settings.GetValueOrDefault("PublicIpEndpoint", "");
                if (string.IsNullOrWhiteSpace(this.publicIpEndpoint))
                {
                    logger.Log("No public IP endpoint was found, so IP will be omitted from location updates");
                }
                else
                {
                    logger.Log("Fetched public IP endpoint: " + this.publicIpEndpoint);
                }
            }
            
            this.publicIpEndpointBackoff.EndAttempt(settings != null);
        }

        /// <summary>
        /// Both lookups start before either is awaited, so they run concurrently.
        /// </summary>
        IEnumerator SendLocationRoutine()
        {
            // Stays "" when there is no endpoint, because that path never calls back. It becomes
            // null only when the request fails.
            string ipToSend = "";
            // Stays Unknown when permission is not Allowed, because that path never calls back.
            LocationResult locToSend = LocationResult.Unknown;
            
            var ipCrt = StartCoroutine(this.GetPublicIPv4(addr => { ipToSend = addr; }));
            var locCrt = StartCoroutine(this.RetrieveLocation(loc => { locToSend = loc; }));
            
            yield return ipCrt;
            yield return locCrt;

            // The last values are left untouched, so the next interval compares against the same
            // baseline.
            if (ipToSend == null)
            {
                yield break; //< Skip update if the IP fetch failed
            }
            
            bool ipDifferent = this.lastIp != ipToSend;
            double locDist = locToSend.GetDistanceMeters(this.lastLoc);
            // A change in validity counts on its own, because the -1 from an invalid pair never
            // reaches the threshold. For example, a move of 1200 m against 1000 m resends.
            bool locDifferent = locToSend.Valid != this.lastLoc.Valid || locDist >= this.updateDistanceMeters;

            bool somethingChanged = ipDifferent || locDifferent;
            if (somethingChanged)
            {
                var ipAddress = locToSend != null && locToSend.Valid
                    ? new IpAddress(ipToSend, locToSend.Latitude, locToSend.Longitude)
                    : new IpAddress(ipToSend);

                // Recorded whatever the send's outcome, so an identical payload is not sent again.
                this.lastIp = ipToSend;
                this.lastLoc = locToSend;

                // Not awaited; this routine does not wait for the send to finish.
                SensorServiceProvider.Service.UpdateLocationAsync(ipAddress);

                // When this check has no IP, Sentry keeps the previous one.
                if (!string.IsNullOrEmpty(ipToSend))
                {
                    SentrySdk.ConfigureScope(s => s.User.IpAddress = ipToSend);
                }
            }
            else
            {
                logger.LogDebug($"Payload didn't change enough to justify sending\nIP: {lastIp} -> {ipToSend}\nLocation: {lastLoc} -> {locToSend}" +
                                $" ({locDist}m)");
            }
        }

        IEnumerator RetrieveLocation(Action<LocationResult> callback)
        {
            // Returns without calling back, so the caller keeps its Unknown default.
            if (this.permissionsDataController.LocationPermission.GrantStatus != GrantStatus.Allowed)
            {
                yield break;
            }
            
            // Only one provider request runs at a time; any earlier one is cancelled first.
            CancelLocationRequest();
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(this.locationTimeout));
            this.locationCts =  cts;
            var task = LocationProvider.RetrieveLocation(cts.Token);
            
            yield return new WaitUntil(() => task.IsCompleted);
            
            if (task.IsCompletedSuccessfully)
            {
                callback(task.Result);
            }
            else
            {
                // This is true on timeout and also when OnDisable cancels, so both cases log the
                // timeout warning.
                if (cts.IsCancellationRequested)
                {
                    logger.LogWarning($"Failed to fetch location after {this.locationTimeout} seconds");
                }
                else
                {
                    logger.LogException(task.Exception);
                }
                callback(LocationResult.Unknown);
            }

            // A newer request may own the field by now, so only our own source is cancelled and
            // disposed.
            if (this.locationCts == cts)
            {
                CancelLocationRequest();
            }
        }

        /// <summary>
        /// Calls back with the raw response body as the IP, or with null on failure. It never calls
        /// back when there is no endpoint.
        /// </summary>
        IEnumerator GetPublicIPv4(Action<string> callback)
        {
            // No endpoint configured, or we haven't received one yet
            if (string.IsNullOrWhiteSpace(this.publicIpEndpoint))
            {
                yield break;
            }
            
            using UnityWebRequest www = UnityWebRequest.Get(this.publicIpEndpoint);
            yield return www.SendWebRequest();
            if (www.result == UnityWebRequest.Result.Success)
            {
                callback(www.downloadHandler.text);
            }
            else
            {
                // HTTP error statuses log as errors; connection and other failures log as
                // warnings.
                logger.Log($"Public IP fetch failed: {www.error}",
                    www.result == UnityWebRequest.Result.ProtocolError
                        ? LogType.Error
                        : LogType.Warning);
                callback(null);
            }
        }

        private void CancelLocationRequest()
        {
            if (this.locationCts != null)
            {
                this.locationCts.Cancel();
                this.locationCts.Dispose();
                this.locationCts = null;
            }
        }
        
        private void OnDisable()
        {
            CancelLocationRequest();
        }

        #endregion
    }
}
