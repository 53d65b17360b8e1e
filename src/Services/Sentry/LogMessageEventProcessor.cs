/*
 * Sentry event processor that passes an event's raw Message and its Formatted text through
 * DefaultLogHandler.ExtractLogMessage, each only when that text is non-blank. The event is
 * modified in place and always returned, so this processor never drops anything.
 */
using Elrelio.Client.Services.Logging;
using Sentry;
using Sentry.Extensibility;

namespace Elrelio.Client.Services.Sentry
{
    public class LogMessageEventProcessor : ISentryEventProcessor
    {
        public SentryEvent Process(SentryEvent @event)
        {
            if (!string.IsNullOrWhiteSpace(@event.Message?.Message))
            {
                @event.Message.Message = DefaultLogHandler.ExtractLogMessage(@event.Message.Message);
            }

            if (!string.IsNullOrWhiteSpace(@event.Message?.Formatted))
            {
                @event.Message.Formatted = DefaultLogHandler.ExtractLogMessage(@event.Message.Formatted);
            }

            return @event;
        }
    }
}
