/*
 * JSON model of one meeting that accepts several alternative field names and funnels them into one
 * set of public properties. Each alternative is a private, write-only property whose setter
 * assigns the public one, so it is read on deserialization but never written out; serialized
 * output uses only the public names. Newtonsoft assigns members in the order they appear in the
 * input, so when two aliases of one field are both present, the one read last wins. Times from
 * every alias end up as local time.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Elrelio.Client.Data.Shared
{
    [Serializable]
    public class EventData
    {
        [JsonProperty("Title")]
        public string Title { get; set; }

        [JsonProperty("FullUrl")]
        public string FullUrl { get; set; }

        /// <summary>
        /// A value of 14:00 UTC read on a machine at UTC+2 lands in MeetingStartTime as 16:00; a
        /// DateTime of unspecified kind is treated as UTC by ToLocalTime.
        /// </summary>
        [JsonProperty("StartTimeUtc",NullValueHandling = NullValueHandling.Ignore)]
        private DateTime _startTimeUtc { set { MeetingStartTime = value.ToLocalTime(); }}

        [JsonProperty("EndTimeUtc",NullValueHandling = NullValueHandling.Ignore)]
        private DateTime _endTimeUtc { set { MeetingEndTime = value.ToLocalTime(); }}

        [JsonProperty("MeetingStartTime", NullValueHandling= NullValueHandling.Ignore)]
        public DateTime MeetingStartTime { get; set; }

        [JsonProperty("MeetingEndTime", NullValueHandling= NullValueHandling.Ignore)]
        public DateTime MeetingEndTime { get; set; }

        /// <summary>
        /// Null or empty strings are skipped, so the start time keeps any value set before. A
        /// string carrying an offset is first shifted to UTC: 10:00+02:00 becomes 08:00 UTC, then
        /// local. Text that DateTime.Parse cannot read throws out of deserialization.
        /// </summary>
        [JsonProperty("Start", NullValueHandling= NullValueHandling.Ignore)]
        private string _startISO
        {
            set
            {
                if (!string.IsNullOrEmpty(value))
                    MeetingStartTime = DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal).ToLocalTime();
            }
        }

        [JsonProperty("End", NullValueHandling= NullValueHandling.Ignore)]
        private string _endISO
        {
            set
            {
                if (!string.IsNullOrEmpty(value))
                    MeetingEndTime = DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal).ToLocalTime();
            }
        }

        [JsonProperty("EmailAddress")]
        public string EmailAddress { get; set; }
        [JsonProperty("ExternalTypeId")]
        public string ExternalTypeId { get; set; }

        /// <summary>
        /// An input "ExternalType" fills ExternalTypeId, and "MeetingLink" below fills FullUrl, so
        /// either spelling populates the same property.
        /// </summary>
        [JsonProperty("ExternalType", NullValueHandling = NullValueHandling.Ignore)]
        private string _extType
        {
            set
            {
                ExternalTypeId = value;
            }
        }

        [JsonProperty("MeetingLink", NullValueHandling= NullValueHandling.Ignore)]
        private string _meetingLink
        {
            set
            {
                FullUrl = value;
            }
        }
        // Unique identifier for this event
        [JsonProperty("Identifier")]
        public string Identifier { get; set; }
        [JsonProperty("ParticipantCount")]
        public int ParticipantCount { get; set; }

        /// <summary>
        /// Four names feed Participants: "participants", "Attendees", "InvitedAttendees" and
        /// "Participants" itself. A null value for any of them is skipped, so it cannot clear a
        /// list set earlier.
        /// </summary>
        [JsonProperty("participants", NullValueHandling= NullValueHandling.Ignore)]
        private List<string> _participantsLower { set { if (value != null) Participants = value; } }

        [JsonProperty("Attendees", NullValueHandling= NullValueHandling.Ignore)]
        private List<string> _attendees { set { if (value != null) Participants = value; } }

        [JsonProperty("InvitedAttendees", NullValueHandling= NullValueHandling.Ignore)]
        private List<string> _invitedAttendees { set { if (value != null) Participants = value; } }

        // JSON object for meeting-specific data
        [JsonProperty("Data")]
        public string Data { get; set; }

        /// <summary>
        /// Starts as an empty list, and JSON nulls are ignored, so after deserialization it is
        /// non-null unless code assigns null.
        /// </summary>
        [JsonProperty("Participants", NullValueHandling= NullValueHandling.Ignore)]
        public List<string> Participants { get; set; } = new();
    }
}
