/*
 * Plain carrier for a meeting's fields plus a ViewOnly flag and an integer Source. It has no JSON
 * attributes, so Newtonsoft writes each public property under its own name.
 */
using System;
using System.Collections.Generic;

namespace Elrelio.Client.Data.Shared
{
    public class EvaluateDataPayload
    {
        /// <summary>
        /// The event ID
        /// </summary>
        public string Identifier { get; set; }

        public string EmailAddress { get; set; } = "";
        public string FullUrl { get; set; } = "";
        public string ExternalTypeId { get; set; } = "";
        public string Title { get; set; } = "";
        /// <summary>
        /// Stays null unless assigned, while the string fields start empty.
        /// </summary>
        public List<string> Participants { get; set; }
        public int ParticipantCount { get; set; }

        public DateTime MeetingStartTime { get; set; }
        public DateTime MeetingEndTime { get; set; }

        public bool ViewOnly { get; set; }

        public int Source { get; set; }
    }
}
