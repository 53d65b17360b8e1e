/*
 * Flat, serializable snapshot of one person's status for an event or file evaluation. It holds
 * display fields, location, VPN/Tor flags, a numeric WarningLevel, nullable flag fields and ids.
 * SignalStateUtility turns WarningLevel into a signal state, preferring entries with InAttendance
 * set. Every string starts empty rather than null, so readers may concatenate or compare without
 * null checks unless a value is set to null.
 */
using System;

namespace Elrelio.Client.Data.Shared
{
    [Serializable]
    public class TinyUserConfidence
    {
        public string Name { get; set; } = string.Empty;
        public string EmailAddress { get; set; } = string.Empty;
        public string ProfileImageUrl { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string StatusColor { get; set; } = string.Empty;
        public string StatusIconUrl { get; set; } = string.Empty;
        public string LongStatus { get; set; } = string.Empty;
        public bool Vpn { get; set; }
        public bool Tor { get; set; }
        public long? StatusFlags { get; set; }
        /// <summary>
        /// 1 maps to Green, 2 to Amber, 3 or more to Red, and anything else to None in
        /// SignalStateUtility.
        /// </summary>
        public int WarningLevel { get; set; }
        public string City { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
        /// <summary>
        /// SignalStateUtility.GetOverriddenState reads 1 as Green and 2 as Red; other values,
        /// including null, give None.
        /// </summary>
        public long? UserFlags { get; set; }

        public string JsonObjects { get; set; } = string.Empty;
        public string EventId { get; set; } = string.Empty;
        public string EventName { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string UserConfidenceId { get; set; } = string.Empty;

        public bool InAttendance { get; set; }
        public bool IsSocial { get; set; }
        public bool IsPellaNo { get; set; }

        public string FileEvaluationId { get; set; } = string.Empty;

        /// <summary>
        /// Gives "Name (Status)"; with both fields empty the result is " ()".
        /// </summary>
        public override string ToString()
        {
            return Name + " (" + Status + ")";
        }
    }
}
