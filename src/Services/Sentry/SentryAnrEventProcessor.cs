/*
 * Records that an application-not-responding exception passed through Sentry, so that another
 * component can report the recovery. Events themselves pass through unchanged.
 */
using System.Threading;
using Sentry;
using Sentry.Extensibility;
using Sentry.Unity.Integrations;

namespace Elrelio.Client.Services.Sentry
{
    public class SentryAnrEventProcessor : ISentryEventProcessor
    {
        private static int hasReportedAnr;

        public static bool ConsumeHasReportedAnr()
        {
            // Reads and clears the flag in one atomic step, so each time it is raised it is
            // consumed only once.
            return Interlocked.Exchange(ref hasReportedAnr, 0) != 0;
        }

        public SentryEvent Process(SentryEvent @event)
        {
            if (@event.Exception is ApplicationNotRespondingException)
            {
                hasReportedAnr = 1;
            }

            return @event;
        }
    }
}
