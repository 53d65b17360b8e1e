/*
 * Exposes a read-only list of meetings and, for a given meeting, a read-only list of its
 * participant records.
 */
using Elrelio.Client.Data.Shared;
using System.Collections.Generic;

namespace Elrelio.Client.Services.Contexts
{
    public interface IMeetingDataProvider
    {
        public IReadOnlyList<EventData> Meetings { get; }

        public IReadOnlyList<TinyUserConfidence> GetParticipants(EventData meeting);
    }
}
