/*
 * Tracks the macOS window's backing scale factor through the MacNativeTools plugin and passes
 * changes on to managed code. Before the splash screen, the plugin is asked to find the active
 * window and is given a function pointer to OnNativeBackingScaleChanged. Later reports are
 * filtered, stored in BackingScaleFactor and raised through BackingScaleFactorChanged. The factor
 * reads 1.0 until a valid report arrives.
 */
using System;
using System.Runtime.InteropServices;
using AOT;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Utility;
using UnityEngine;

namespace Elrelio.Client.Window
{
    public static class BackingScaleTracker
    {
        public static double BackingScaleFactor { get; private set; } = 1.0;

        private static ICustomLogger logger = new PrefixedLogger(nameof(BackingScaleTracker));
        /// <summary>
        /// The delegate is held in a static readonly field so it stays reachable for as long as
        /// native code keeps the function pointer made from it.
        /// </summary>
        private static readonly BackingScaleChangedDelegate backingScaleChangedCallback = OnNativeBackingScaleChanged;

        public static event Action<double> BackingScaleFactorChanged;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void BackingScaleChangedDelegate(double scale);

        [DllImport("MacNativeTools", EntryPoint = "MNT_WindowTools_FindActiveWindow")]
        static extern MntStatus MNT_WindowTools_FindActiveWindow();
        [DllImport("MacNativeTools", EntryPoint = "MNT_WindowTools_ClearActiveWindow")]
        static extern void MNT_WindowTools_ClearActiveWindow();
        [DllImport("MacNativeTools", EntryPoint = "MNT_WindowTools_SetBackingScaleCallback")]
        static extern MntStatus MNT_WindowTools_SetBackingScaleCallback(IntPtr callback);
        [DllImport("MacNativeTools", EntryPoint = "MNT_WindowTools_ClearBackingScaleCallback")]
        static extern MntStatus MNT_WindowTools_ClearBackingScaleCallback();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        static void OnAppInit()
        {
            InitNative();
        }

        private static void InitNative()
        {
            // Populate field with window
            MNT_WindowTools_FindActiveWindow();

            // Set callback
            MNT_WindowTools_SetBackingScaleCallback(Marshal.GetFunctionPointerForDelegate(backingScaleChangedCallback));
        }

        [MonoPInvokeCallback(typeof(BackingScaleChangedDelegate))]
        static void OnNativeBackingScaleChanged(double scale)
        {
            // Exceptions are caught and logged here so none propagates back into the native
            // caller.
            try
            {
                // Zero, negative or repeated values are dropped, so a report of 2.0 while the
                // factor is already 2.0 raises no event.
                if (scale <= 0 || scale == BackingScaleFactor)
                    return;
                logger.Log($"Backing scale factor changed to {scale}");
                BackingScaleFactor = scale;
                BackingScaleFactorChanged?.Invoke(scale);
            }
            catch (Exception e)
            {
                logger.LogException(e);
            }
        }
    }
}
