/*
 * Helpers over EventData. GetTag places an event in time relative to a given moment.
 * PreprocessMeetings reduces a collection to today's meetings in display order, putting the
 * signed-in address first among duplicates. Two link checks split FullUrl into either an absolute
 * URL or free text that reads as a location. GetCompositeKey builds a string key that separates
 * copies of one meeting seen under different addresses.
 */
using Elrelio.Client.Services.Sensor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elrelio.Client.Data.Shared
{
    public static class EventDataUtility
    {
        /// <summary>
        /// All three times go to UTC before comparing. The end is tested first, so an event with a
        /// default, unset MeetingEndTime is always Past; otherwise start &lt;= now &lt; end gives
        /// Present.
        /// </summary>
        public static EventDataTimeTag GetTag(this DateTime now, EventData eventData)
        {
            var currentTimeUtc = now.ToUniversalTime();
            var startTimeUtc = eventData.MeetingStartTime.ToUniversalTime();
            var endTimeUtc = eventData.MeetingEndTime.ToUniversalTime();

            if (currentTimeUtc >= endTimeUtc)
            {
                return EventDataTimeTag.Past;
            }
            if (currentTimeUtc >= startTimeUtc)
            {
                return EventDataTimeTag.Present;
            }
            return EventDataTimeTag.Future;
        }

        /// <summary>
        /// A null input returns null rather than an empty list.
        /// </summary>
        public static List<EventData> PreprocessMeetings(IEnumerable<EventData> meetings) {
            if(meetings is null) return null;

            string primaryEmailAddress = SensorServiceProvider.UserInfo?.EmailAddress;
            var today = DateTime.Today;
            // Entries sharing identifier, start and title form one group. Groups are ordered by
            // start and then by title, and the groups are flattened back into one list.
            return meetings
                // filter out today only
                .Where(e => e.MeetingStartTime.ToLocalTime().Date == today)
                // order by ascending start time, then alphabetically by meeting name
                .GroupBy(e => (e.Identifier, e.MeetingStartTime, e.Title))
                .OrderBy(g => g.Key.MeetingStartTime).ThenBy(g=> g.Key.Title)
                .SelectMany(g => {
                    // OrderByDescending on a bool puts true first and is stable, so copies whose
                    // address matches the primary one, ignoring case, lead their group. If no
                    // primary address is known, every key is false and the original order is kept.
                    return g.OrderByDescending(e=> primaryEmailAddress is not null && string.Equals(e.EmailAddress, primaryEmailAddress, StringComparison.OrdinalIgnoreCase));
                }).ToList();
        }

        /// <summary>
        /// Returns true only for a non-empty absolute URI that is not the teams.microsoft.com link
        /// whose path is exactly "/v2/".
        /// </summary>
        public static bool HasValidMeetingLink(this EventData eventData) {
            if (string.IsNullOrEmpty(eventData.FullUrl)) {
                return false;
            }

            // Try to create a Uri from the string
            if (!Uri.TryCreate(eventData.FullUrl, UriKind.Absolute, out Uri uri)) {
                return false;
            }

            // Exclude the placeholder Teams link that leads to nowhere
            if (uri.Host == "teams.microsoft.com" && uri.PathAndQuery == "/v2/") {
                return false;
            }

            return true;
        }
        
        public static bool TryGetMeetingLocation(this EventData eventData, out string location)
        {
            location = eventData.FullUrl;

            if (string.IsNullOrEmpty(eventData.FullUrl)) {
                return false;
            }

            // If it's a URL, appears irrelevant OR misleading as  a 'location'
            if (Uri.TryCreate(eventData.FullUrl, UriKind.Absolute, out _)) {
                return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// The start time is formatted with the current culture, so the key text depends on culture
        /// settings; a null part becomes empty.
        /// </summary>
        public static string GetCompositeKey(this EventData eventData) => $"{eventData.Identifier}_{eventData.EmailAddress}_{eventData.MeetingStartTime}";
    }
}
