/*
 * Sends macOS notifications, plays sounds, and checks or asks for notification permission through
 * the native MacNativeTools library. Native code reports back through cdecl function pointers to
 * static callbacks, each wrapped in try/catch so no exception crosses back into native code. The
 * permission methods clear a static nullable result, start the native call, then poll every 20 ms
 * until a callback (or an immediate call failure) fills it. Click callbacks are routed to
 * whichever manager SystemNotificationsManager.Instance holds, which raises OnNotificationClick
 * with the notification's custom data.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Elrelio.Client.Data;
using Elrelio.Client.Services;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Utility;
using Elrelio.Client.Window.Tray;
using UnityEngine;
using AOT;

namespace Elrelio.Client.Window.Notifications
{
    public class MacOSNotificationManager : INotificationManager, IPermissionController
    {
        private static ICustomLogger logger = new PrefixedLogger(nameof(MacOSNotificationManager));
        
        /// <summary>
        /// Null means a result is still pending. These fields are static and shared, so two
        /// overlapping calls to the same method reset and read the same value.
        /// </summary>
        private static GrantStatus? queryingGrant = null;
        private static GrantStatus? requestingGrant = null;
        
        public event EventHandler<string> OnNotificationClick;

        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Notifications_Init(IntPtr clickCb, IntPtr completedCb);

        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Notifications_SendNotification([MarshalAs(UnmanagedType.LPUTF8Str)] string title,
                                                                            [MarshalAs(UnmanagedType.LPUTF8Str)] string message,
                                                                            [MarshalAs(UnmanagedType.LPUTF8Str)] string customData,
                                                                            [MarshalAs(UnmanagedType.LPUTF8Str)] string soundName);

        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Notifications_QueryAuthorization(IntPtr cb);

        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Notifications_RequestAuthorization(IntPtr cb);
        
        [DllImport("MacNativeTools")]
        private static extern MntStatus MNT_Sounds_PlaySound([MarshalAs(UnmanagedType.LPUTF8Str)]string soundName, double volume);
        
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void NotificationClickDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string customData);
        
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void NotificationCompletedDelegate([MarshalAs(UnmanagedType.LPUTF8Str)] string error);
        
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void NotificationGrantDelegate([MarshalAs(UnmanagedType.U1)] bool granted, long errorCode, [MarshalAs(UnmanagedType.LPUTF8Str)] string error);
        
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void NotificationGrantStatusDelegate(long grantStatus);

        /// <summary>
        /// Kept in a static field so the delegate behind the function pointer given to native code
        /// cannot be garbage collected while native code may still call it; the other handler
        /// fields do the same.
        /// </summary>
        private static NotificationClickDelegate notifClickHandler = OnNotificationClickNative;
        /// <summary>
        /// Marks the method as a target for calls from native code, which ahead-of-time builds such
        /// as IL2CPP require for static callbacks.
        /// </summary>
        [MonoPInvokeCallback(typeof(NotificationClickDelegate))]
        private static void OnNotificationClickNative(string customData)
        {
            try
            {
                logger.LogDebug($"Notification was clicked with custom data: {customData}");
                
                // A click is dropped if the active manager is some other implementation.
                if (SystemNotificationsManager.Instance is not MacOSNotificationManager macOsNotifManager)
                {
                    return;
                }
                
                macOsNotifManager.OnNotificationClick?.Invoke(macOsNotifManager, customData);
            }
            catch (Exception e)
            {
                logger.LogException(e);
            }
        }
        
        private static NotificationGrantDelegate notifGrantHandler = OnNotificationGrant;
        [MonoPInvokeCallback(typeof(NotificationGrantDelegate))]
        private static void OnNotificationGrant(bool granted, long errorCode, string error)
        {
            try
            {
                // Code 0 trusts the granted flag, code 1 means denied, and any other code is
                // logged as an error; every branch sets requestingGrant, which ends the wait in
                // RequestAuthorization.
                if (errorCode == 0)
                {
                    requestingGrant = granted ? GrantStatus.Allowed : GrantStatus.Denied;
                }
                else if (errorCode == 1) // Denied
                {
                    requestingGrant = GrantStatus.Denied;
                }
                else
                {
                    requestingGrant = GrantStatus.Error;
                    logger.LogError($"Notification authorization request failed with error {errorCode} {error}");
                }

                logger.Log($"Received response to notification grant request. New state: {requestingGrant}");
            }
            catch (Exception e)
            {
                logger.LogException(e);
            }
        }
        
        private static NotificationCompletedDelegate notifCompletedHandler = OnNotificationCompleted;
        [MonoPInvokeCallback(typeof(NotificationCompletedDelegate))]
        private static void OnNotificationCompleted(string error)
        {
            try
            {
                // A null error string means the native send succeeded.
                if (error != null)
                {
                    logger.LogError($"Error when sending notification: {error}");
                }
                else
                {
                    logger.LogDebug("Successfully sent notification");
                }
            }
            catch (Exception e)
            {
                logger.LogException(e);
            }
        }
        
        private static NotificationGrantStatusDelegate grantStatusDelegate = OnGrantStatusCallback;
        [MonoPInvokeCallback(typeof(NotificationGrantStatusDelegate))]
        private static void OnGrantStatusCallback(long grantStatus)
        {
            try
            {
                // Unknown codes map to Error so the wait in QueryAuthorization still ends; for
                // example 2 gives Allowed.
                queryingGrant = grantStatus switch
                {
                    0 => GrantStatus.NotRequested,
                    1 => GrantStatus.Denied,
                    2 => GrantStatus.Allowed,
                    _ => GrantStatus.Error,
                };
                
            }
            catch (Exception e)
            {
                logger.LogException(e);
            }
        }
        
        public MacOSNotificationManager()
        {
            // Registers the click and completion callbacks with native code; the returned status
            // is not checked.
            MNT_Notifications_Init(Marshal.GetFunctionPointerForDelegate(notifClickHandler), Marshal.GetFunctionPointerForDelegate(notifCompletedHandler));
        }
        
        public void ShowNotification(string title, string message, string data = null, NotificationSound sound = null)
        {
            // With no sound, or a blank file name, the notification is sent with a null sound
            // name.
            if (sound == null || string.IsNullOrWhiteSpace(sound.FileName))
            {
                MNT_Notifications_SendNotification(title, message, data, null);
                return;
            }

            var playedSeparately = false;
            // In the editor the clip plays through Unity's AudioSource and counts as played only
            // if it has a clip; in a build, PlaySeparately plays the file natively at full volume
            // before sending.
            if (Application.isEditor)
            {
                playedSeparately = TrayNotificationManager.Instance.PlayNotificationSound(sound);
            }
            else if (sound.PlaySeparately)
            {
                playedSeparately = true;
                var result = MNT_Sounds_PlaySound(sound.FileName, 1.0);
                logger.LogDebug($"Played sound \"{sound.FileName}\" with result {result}");
            }
            
            // If the sound was already played here, the literal "silenced" is sent in place of the
            // file name; otherwise the file name goes to the native sender.
            MNT_Notifications_SendNotification(title, message, data, playedSeparately ? "silenced" : sound.FileName);
        }

        public async Task<GrantStatus> QueryAuthorization(System.Threading.CancellationToken cancellationToken = default)
        {
            // Cleared first so a stale result from an earlier call isn't returned.
            queryingGrant = null;
            
            // If the native call fails outright, no callback is expected, so Error is set directly
            // to end the loop.
            if (!MNT_Notifications_QueryAuthorization(Marshal.GetFunctionPointerForDelegate(grantStatusDelegate)).Success())
            {
                queryingGrant = GrantStatus.Error;
            }
            
            // Only a callback result, that early failure, or cancellation (Task.Delay then throws)
            // leaves this loop.
            while (queryingGrant == null)
            {
                await Task.Delay(20, cancellationToken);
            }
            
            return queryingGrant.Value;
        }

        public async Task<GrantStatus> RequestAuthorization(System.Threading.CancellationToken cancellationToken = default)
        {
            requestingGrant = null;
            
            if (!MNT_Notifications_RequestAuthorization(Marshal.GetFunctionPointerForDelegate(notifGrantHandler)).Success())
            {
                requestingGrant = GrantStatus.Error;
            }

            while (requestingGrant == null)
            {
                await Task.Delay(20, cancellationToken);
            }
            
            return requestingGrant.Value;
        }
    }
}
