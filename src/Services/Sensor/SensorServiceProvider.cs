/*
 * Watches whether a static sensor service can be reached and publishes the result through static
 * properties and UnityEvents. A coroutine pings every pingInterval seconds and counts the sensor
 * as connected while the last successful ping is under sensorTimeout seconds old; crossing that
 * boundary either way runs Connect or Disconnect. Connecting starts fire-and-forget fetches of the
 * environment, version info and user info. The negative execution order runs this component's
 * callbacks ahead of default-order scripts.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Data.Shared;
using UnityEngine;
using UnityEngine.Events;
using Elrelio.Client.Config;
using Elrelio.Client.Services.Sentry;

namespace Elrelio.Client.Services.Sensor
{
    [DefaultExecutionOrder(-100)]
    public class SensorServiceProvider : MonoBehaviour
    {
        /// <summary>
        /// Static so other code can reach the service and connection state without a reference to
        /// this component; the setters are private to this class.
        /// </summary>
        public static ISensorService Service { get; private set; } = new SensorService();
        public static bool IsConnected { get; private set; } = false;
        public static double DisconnectTime { get; private set; }
        public static UserInfo UserInfo { get; private set; }

        [Header("Events")]
        [SerializeField] private UnityEvent onConnect;
        [SerializeField] private UnityEvent onDisconnect;
        [SerializeField] private UnityEvent<Dictionary<string, string>> onVersionInfo;
        [SerializeField] private UnityEvent<string> onEnvironmentChange;

        [Header("Ping Settings")]
        [Tooltip("Seconds between each ping to the sensor")]
        [SerializeField] private float pingInterval = 8f;
        [Tooltip("Seconds without a successful ping before forcing a sensor disconnect")]
        [SerializeField] private float sensorTimeout = 300f;

        /// <summary>
        /// Starts far in the past so the sensor counts as disconnected until a ping succeeds: at
        /// realtime 2 the elapsed time is 10002 seconds, above the 300 second default timeout.
        /// </summary>
        private double lastSuccessfulPing = -10000d;
        private static ICustomLogger logger = new PrefixedLogger("SensorServiceProvider");
        private SemaphoreSlim fetchingUser = new SemaphoreSlim(1, 1);

        private void OnEnable()
        {
            // Listeners start from the disconnected state even before the first ping completes.
            onDisconnect.Invoke();
            DisconnectTime = Time.realtimeSinceStartupAsDouble;
            StartCoroutine(PingCrt());
        }

        private IEnumerator PingCrt()
        {
            while (true)
            {
                var pingTask = Service.PingAsync();
                // WaitUntil checks once per frame; a faulted or cancelled ping, or one returning
                // false, leaves lastSuccessfulPing unchanged.
                yield return new WaitUntil(() => pingTask.IsCompleted);

                if (pingTask.IsCompletedSuccessfully && pingTask.Result)
                {
                    // Set lastSuccessfulPing only when getting a response back from the sensor
                    lastSuccessfulPing = Time.realtimeSinceStartupAsDouble;
                }

                var pingTimeElapsed = Time.realtimeSinceStartupAsDouble - lastSuccessfulPing;
                // Example with the defaults: after a last success at 1000, the sensor stays
                // connected while elapsed is under 300, so the first check at or after 1300
                // disconnects.
                var sensorConnected = pingTimeElapsed < sensorTimeout;

                if (sensorConnected != IsConnected)
                {
                    if (sensorConnected)
                    {
                        logger.Log("Successfully connected to the sensor");
                        Connect();
                    }
                    else
                    {
                        logger.LogWarning($"Time since last successful ping: {pingTimeElapsed} seconds");
                        logger.LogError($"Failed to reach the sensor for {sensorTimeout}+ seconds. Assuming disconnected");
                        Disconnect();
                    }
                }
                
                yield return new WaitForSecondsRealtime(pingInterval);
            }
        }

        private void Disconnect()
        {
            if (!IsConnected)
                return;

            // Resetting to the startup value keeps the connected check false until a fresh ping
            // succeeds.
            lastSuccessfulPing = -10000d;
            IsConnected = false;
            DisconnectTime = Time.realtimeSinceStartupAsDouble;
            onDisconnect.Invoke();
        }

        private void Connect()
        {
            if (IsConnected)
                return;

            IsConnected = true;
            onConnect.Invoke();

            // The environment is fetched only in a player build with Sentry enabled and the
            // configured environment set to auto.
            if (global::Sentry.Unity.SentrySdk.IsEnabled && !Application.isEditor && RuntimeConfigManager.LoadedConfig.Sentry.Environment == "auto")
            {
                FetchEnvironmentAsync(); // Don't need to await when setting up
            }

            FetchVersionInfoAsync();
            FetchUserInfoAsync();
        }

        private async Awaitable FetchEnvironmentAsync()
        {
            var environment = await Service.GetEnvironmentFromUrlAsync();
            if (!String.IsNullOrEmpty(environment))
            {
                // Waiting a frame with the destroy token resumes on Unity's main thread before
                // Sentry and the event are touched, and throws instead if the component has been
                // destroyed.
                await Awaitable.NextFrameAsync(destroyCancellationToken);
                SentryConfig.UpdateEnvironment(environment);
                onEnvironmentChange.Invoke(environment);
            }
        }

        private async Awaitable FetchVersionInfoAsync()
        {
            var versionInfo = await Service.GetVersionInfoAsync();
            if (versionInfo != null)
            {
                await Awaitable.NextFrameAsync(destroyCancellationToken);
                logger.Log($"Received version info:\n{String.Join(Environment.NewLine, versionInfo.Select(kv => $"    {kv.Key}: {kv.Value}"))}");
                onVersionInfo.Invoke(versionInfo);
            }
        }

        private async Awaitable FetchUserInfoAsync()
        {
            // A zero timeout makes this a try-acquire, so overlapping Connect calls run at most
            // one fetch; the finally releases it even when a delay is cancelled.
            if (!await fetchingUser.WaitAsync(0, destroyCancellationToken))
                return; // We're already fetching the user info, don't start trying to get it again
            try
            {
                if (!MultiUserSentinel.IsRunningInInteractiveSession)
                {
                    // Clear the user info while not in an interactive session
                    SetUserInfo(null);

                    // Polls every 100 ms until an interactive session appears; destroying the
                    // component cancels the delay, which throws and exits through the finally.
                    while (!MultiUserSentinel.IsRunningInInteractiveSession)
                    {
                        // We're NOT ON a user's desktop, so we cannot call the sensor for user info (and would be wasting our time)
                        await Task.Delay(100, destroyCancellationToken);
                    }
                    await Task.Delay(1000, destroyCancellationToken); // Delay after logging in to give Outlook time to open up
                }
                var userInfo = await Service.GetUserInfoAsync();
                if (userInfo != null)
                {
                    logger.Log($"Received user info with ID {userInfo.UserID}");
                    SetUserInfo(userInfo);
                }
            }
            finally
            {
                fetchingUser.Release();
            }
        }

        /// <summary>
        /// Keeps the static UserInfo and the Sentry scope in step, and null is passed on to both.
        /// </summary>
        private void SetUserInfo(UserInfo userInfo)
        {
            UserInfo = userInfo;
            SentryUtility.ConfigureScopeForUserInfo(userInfo);
        }
    }
}
