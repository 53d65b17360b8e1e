/*
 * Watches for GPU faults by repeatedly allocating a tiny compute buffer and checking that it gets
 * a native pointer. A coroutine started in Start runs one check every checkGpuPeriod real-time
 * seconds and counts how many checks in a row gave the same result. Once a check has succeeded,
 * three failures in a row end the loop and request an app restart, which happens only when the
 * loaded runtime config enables GpuFaultRecovery. If no check ever succeeded, three failures only
 * end the loop, so the check is no longer used on this device.
 */
using System;
using System.Collections;
using Elrelio.Client.Config;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Utility;
using UnityEngine;

namespace Elrelio.Client.Services
{
    public class GpuSentinel : MonoBehaviour
    {
        private static ICustomLogger logger = new PrefixedLogger("GpuSentinel");

        [SerializeField]
        private float checkGpuPeriod = 1f;

        private void Start()
        {
            StartCoroutine(CheckGpuLoopCrt());
        }

        private IEnumerator CheckGpuLoopCrt()
        {
            bool hadFirstSuccess = false;
            bool lastSuccess = false;
            // Length of the current run of equal results. Since lastSuccess starts false, failures
            // from the very first check count 1, 2, 3 and end the loop without a restart.
            int consecutiveSimilar = 0;

            while (true)
            {
                bool success;
                try
                {
                    success = CheckGpu();
                }
                catch (Exception e)
                {
                    // A check that throws counts as a failure, so exceptions on three checks in a
                    // row can also lead to the restart path.
                    success = false;
                    logger.LogException(e);
                }

                if (success != lastSuccess)
                {
                    consecutiveSimilar = 1;

                    if (success)
                    {
                        if (!hadFirstSuccess)
                        {
                            logger.Log("GPU check succeeded! Using it to detect GPU faults from now on.");
                        }
                        else
                        {
                            logger.LogError("GPU check succeeded after a failure. Fault detection may be unreliable.");
                        }

                        hadFirstSuccess = true;
                    }

                    lastSuccess = success;
                }
                else
                {
                    consecutiveSimilar++;
                }

                if (!success && consecutiveSimilar >= 3)
                {
                    if (hadFirstSuccess)
                    {
                        logger.LogError($"GPU check failed {consecutiveSimilar} times! The app is very likely in an unrecoverable state.");
                        RestartApp();
                    }
                    else
                    {
                        logger.LogError($"GPU check failed without any success {consecutiveSimilar} times. It will no longer be used to detect GPU faults.");
                    }

                    // The loop ends after either outcome, so no further checks run, even when
                    // config prevents the restart.
                    yield break;
                }

                yield return new WaitForSecondsRealtime(checkGpuPeriod);
            }
        }

        private bool CheckGpu()
        {
            // One element with a 4-byte stride; the using block releases the buffer at once, so
            // each check leaves no allocation behind.
            using (ComputeBuffer buffer = new ComputeBuffer(1, 4))
            {
                return buffer.GetNativeBufferPtr() != IntPtr.Zero;
            }
        }

        private void RestartApp()
        {
            if (RuntimeConfigManager.LoadedConfig?.GpuFaultRecovery != true)
            {
                logger.LogWarning("GpuFaultRecovery is not enabled, so the app will not restart.");
                return;
            }

            AppRestart.RestartApp();
        }
    }
}
