/*
 * Schedules retries with growing delays. Callers poll ShouldAttempt, call BeginAttempt before
 * trying, then EndAttempt with the outcome, and call Reset to start over. A nextAttempt of -1
 * marks an attempt in flight; otherwise it holds the realtime second from which the next try is
 * allowed.
 */
using System;
using UnityEngine;

namespace Elrelio.Client.Utility
{
    [Serializable]
    public class ExponentialBackoff
    {
        [Tooltip("Minimum seconds between retries")]
        public float MinPeriod;
        [Tooltip("Multiplication factor applied to the seconds between retries whenever an attempt fails")]
        public float Factor;
        [Tooltip("Maximum seconds between retries")]
        public float MaxPeriod;

        public bool HasSucceeded { get; private set; }
        public bool ShouldAttempt => !HasSucceeded && nextAttempt >= 0 && Time.realtimeSinceStartupAsDouble >= nextAttempt;
        public bool AttemptInProgress => !HasSucceeded && nextAttempt == -1;

        private double nextAttempt;
        private float nextPeriod;

        public void BeginAttempt()
        {
            HasSucceeded = false;
            nextAttempt = -1;
        }

        public void EndAttempt(bool successful)
        {
            if (successful)
            {
                HasSucceeded = true;
                return;
            }

            // From Reset, nextPeriod is 0, so the first failure clamps up to MinPeriod. With Min
            // 1, Factor 2 and Max 30 the waits run 1, 2, 4, 8, 16, 30.
            nextPeriod = Mathf.Clamp(nextPeriod * Factor, MinPeriod, MaxPeriod);
            nextAttempt = Time.realtimeSinceStartupAsDouble + nextPeriod;
        }

        public void Reset()
        {
            HasSucceeded = false;
            nextAttempt = 0;
            nextPeriod = 0;
        }
    }
}
