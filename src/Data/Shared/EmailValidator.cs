/*
 * Serializable record of a meeting: identifier, address, link, type id, title, participants and
 * start and end times. These are the same fields that EventData and EvaluateDataPayload carry, and
 * each JSON name equals its property name.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System;

namespace Elrelio.Client.Data.Shared
{

    public class EmailValidator
    {
        [JsonProperty("Identifier")]
        public string Identifier { get; set; }
        [JsonProperty("EmailAddress")]
        public string EmailAddress { get; set; } = "";
        [JsonProperty("FullUrl")]
        public string FullUrl { get; set; } = "";

        [JsonProperty("ExternalTypeId")]
        public string ExternalTypeId { get; set; } = "";
        [JsonProperty("Title")]
        public string Title { get; set; } = "";
        [JsonProperty("Participants")]
        public List<string> Participants { get; set; }
        [JsonProperty("ParticipantCount")]
        public int ParticipantCount { get; set; }

        /// <summary>
        /// These two times have no attribute, but Newtonsoft still writes public properties by
        /// default, so they serialize under their own names.
        /// </summary>
        public DateTime MeetingStartTime { get; set; }
        public DateTime MeetingEndTime { get; set; }
    }

}
