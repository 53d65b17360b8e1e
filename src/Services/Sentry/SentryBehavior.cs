/*
 * Per-frame housekeeping for Sentry reporting: refreshes the rate limiter's cached clock, sends
 * one info message after an ANR event was seen, and logs frames whose unscaled delta time reaches
 * 30 seconds, plus each pause state change.
 */
using Elrelio.Client.Services.Logging;
using Sentry.Unity;
using UnityEngine;
using SentryLevel = Sentry.SentryLevel;

namespace Elrelio.Client.Services.Sentry
{
    public class SentryBehavior : MonoBehaviour
    {
        private static ICustomLogger logger = new PrefixedLogger("SentryBehavior");

        private void Update()
        {
            RateLimitEventProcessor.UpdateTime();

            if (SentryAnrEventProcessor.ConsumeHasReportedAnr())
            {
                SentrySdk.CaptureMessage("Application recovered from an ANR", SentryLevel.Info);
            }

            if (Time.unscaledDeltaTime >= 30f)
            {
                logger.Log($"Application reported an unusually high delta time of {Time.unscaledDeltaTime}s");
            }
        }

        private void OnApplicationPause(bool pause)
        {
            logger.Log($"New app paused state: {pause}");
        }
    }
}
