using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using AOT;
using Elrelio.Client.Data;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Utility;
using UnityEngine;

namespace Elrelio.Client.Services.Location
{
    /// <summary>
    /// Location provider that uses the macOS' location API via CoreLocation.
    /// </summary>
    public class MacOSLocationProvider : ILocationProvider, IPermissionController
    {
        /// <summary>
        /// Cdecl must match how the native library invokes these callbacks.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void AuthorizationChangedDelegate(int status);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LocationChangedDelegate(double latitude, double longitude);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LocationFailedDelegate(long errorCode, [MarshalAs(UnmanagedType.LPUTF8Str)] string message);

        #region Fields
        private static ICustomLogger logger = new PrefixedLogger("MacOSLocationProvider");

        /// <summary>
        /// The static fields keep the delegates alive while native code holds their function
        /// pointers. A collected delegate would leave the native side calling a dangling pointer.
        /// </summary>
        private static AuthorizationChangedDelegate authorizationChanged = OnAuthorizationChanged;
        private static LocationChangedDelegate locationChanged = OnLocationChanged;
        private static LocationFailedDelegate locationFailed = OnLocationFailed;
        
        // Authorization request
        private static GrantStatus authorizationStatus = GrantStatus.Unspecified;
        /// <summary>
        /// Set before the native request and cleared only by ProcessGrantStatus.
        /// RequestAuthorization polls it.
        /// </summary>
        private static bool requestingAuthStatus = false;
        
        // Location fetching
        private static LocationResult pendingLocation = null;
        
        // Wi-Fi positioning is a bit odd, in that it requires a scanning for nearby SSIDs before it can retrieve a location fix
        // This is blatantly ignored in the documentation, choosing to focus much more on GPS devices
        private static double lastWifiScanTime = double.NegativeInfinity;
        /// <summary>
        /// lastWifiScanTime starts at negative infinity, so the first code-0 failure always scans.
        /// After that the gap is finite and never reaches double.MaxValue, so at most one scan runs
        /// per process.
        /// </summary>
        private const double WifiScanCooldownSeconds = double.MaxValue;

        #endregion
        
        #region Methods And Delegates
        
        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Location_Init(
            System.IntPtr authorizationChanged,
            System.IntPtr locationChanged,
            System.IntPtr locationFailed
        );
        
        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Location_RequestAuthorization();
        
        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Location_StartLocation();
        
        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Location_StopLocation();
        
        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Location_TriggerWifiScan();

        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Location_AreLocationServicesEnabled([MarshalAs(UnmanagedType.U1)] out bool enabled);

        /// <summary>
        /// Marks the method as callable from native code under AOT. Each callback catches
        /// everything so that no exception crosses into native code.
        /// </summary>
        [MonoPInvokeCallback(typeof(AuthorizationChangedDelegate))]
        private static void OnAuthorizationChanged(int status)
        {
            try
            {
                // Any status not listed maps to Error.
                GrantStatus newGs = status switch
                {
                    0 => GrantStatus.NotRequested, //< ".notDetermined"
                    1 => GrantStatus.Disabled,     //< ".restricted"
                    2 => GrantStatus.Denied,       //< ".denied"
                    3 => GrantStatus.Allowed,      //< ".authorizedAlways"
                    _ => GrantStatus.Error
                };

                // Not awaited; ProcessGrantStatus catches its own exceptions.
                _ = ProcessGrantStatus(newGs);
            }
            catch (System.Exception e)
            {
                logger.LogException(e);
            }
        }
        
        [MonoPInvokeCallback(typeof(LocationChangedDelegate))]
        private static void OnLocationChanged(double latitude, double longitude)
        {
            try
            {
                // Logs only the first fix of a request, because RetrieveLocation clears this field
                // before starting.
                if (pendingLocation == null)
                {
                    logger.Log("Successfully fetched location");
                }
                
                pendingLocation = LocationResult.FromCoordinates(latitude, longitude);
                // One fix is enough; the waiting RetrieveLocation picks it up on its next poll.
                MNT_Location_StopLocation();
            }
            catch (System.Exception e)
            {
                logger.LogException(e);
            }
        }
        
        [MonoPInvokeCallback(typeof(LocationFailedDelegate))]
        private static void OnLocationFailed(long errorCode, string message)
        {
            try
            {
                // Message 0 is "locationUnknown", which happens when we haven't performed a Wi-Fi scan yet and don't
                // have any cached locations
                if (errorCode == 0)
                {
                    var time = Time.realtimeSinceStartupAsDouble;
                    // We scan on a cooldown to prevent flooding the backend with requests for nearby SSIDs
                    if (time - lastWifiScanTime >= WifiScanCooldownSeconds)
                    {
                        lastWifiScanTime = time;

                        logger.Log("Location cache is empty; triggering a Wi-Fi scan to populate it");
                        MNT_Location_TriggerWifiScan();
                    }

                    // pendingLocation stays null, so the waiting request continues until another
                    // callback arrives or it is cancelled.
                    return; //< Don't mark this as an error
                }

                logger.LogError($"Location request failed with code {errorCode} ({message})");

                // Completes the waiting request with an invalid result instead of leaving it to
                // time out.
                pendingLocation = LocationResult.Unknown;
                MNT_Location_StopLocation();
            }
            catch (System.Exception e)
            {
                logger.LogException(e);
            }
        }

        private static async Task ProcessGrantStatus(GrantStatus status, bool endsRequest = true)
        {
            try
            {
                // Denial is re-checked so that a system-wide switch-off reports DeniedGlobally. If
                // the native query fails, plain Denied is kept.
                if (status == GrantStatus.Denied || status == GrantStatus.DeniedGlobally)
                {
                    // Verify if the user has actually disabled the global location services
                    await Task.Run(() =>
                    {
                        var mntSuccess = MNT_Location_AreLocationServicesEnabled(out bool isEnabled);
                        authorizationStatus = mntSuccess.Success() && !isEnabled ? GrantStatus.DeniedGlobally : GrantStatus.Denied;
                    });
                }
                else
                {
                    authorizationStatus = status;
                }
            }
            catch (System.Exception e)
            {
                logger.LogException(e);
            }
            finally
            {
                // Cleared in finally so the polling in RequestAuthorization ends even when an
                // exception occurs; a query's re-check leaves a request waiting for its answer.
                if (endsRequest)
                {
                    requestingAuthStatus = false;
                }
            }
        }
        
        #endregion
        
        public MacOSLocationProvider()
        {
            // Registers the shared static callbacks; each new instance registers the same ones
            // again.
            MNT_Location_Init(
                Marshal.GetFunctionPointerForDelegate(authorizationChanged),
                Marshal.GetFunctionPointerForDelegate(locationChanged),
                Marshal.GetFunctionPointerForDelegate(locationFailed)
            );
        }
        
        public async Task<GrantStatus> RequestAuthorization(CancellationToken cancellationToken = default)
        {
            requestingAuthStatus = true;
            MNT_Location_RequestAuthorization();
            
            // Polls every 50 ms. If no callback ever arrives, only the token ends the wait,
            // through the cancellation exception from Task.Delay.
            while (requestingAuthStatus)
            {
                await Task.Delay(50, cancellationToken);
            }
            
            return authorizationStatus;
        }

        /// <summary>
        /// Only denied statuses are re-checked; any other cached status is returned as it was.
        /// </summary>
        public async Task<GrantStatus> QueryAuthorization(CancellationToken cancellationToken = default)
        {
            await ProcessGrantStatus(authorizationStatus, false);   //< We don't get a delegate when a permission status is implicitly changed
            return authorizationStatus;
        }

        /// <summary>
        /// pendingLocation is static, so concurrent calls would share results.
        /// LocationServiceManager cancels an earlier request before starting a new one.
        /// </summary>
        public async Task<LocationResult> RetrieveLocation(CancellationToken cancellationToken = default)
        {
            // Cleared first so a result from an earlier request is never returned.
            pendingLocation = null;
            MNT_Location_StartLocation();
            try
            {
                while (pendingLocation == null)
                {
                    // Cancellation throws here, and the finally block still stops location
                    // updates.
                    await Task.Delay(50, cancellationToken);
                }

                return pendingLocation;
            }
            finally
            {
                MNT_Location_StopLocation();
            }
        }
    }
}
