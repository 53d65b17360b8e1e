/*
 * Notification model and its helpers. Setting the raw NotificationData JSON also tries to parse it
 * into VerifyData. Equality, hashing and Merge treat two copies of one notification as the same
 * item, while keeping its viewed state and the most settled verification status. The extension
 * methods derive a source and a category, first from NotificationType and VerifyData, then from
 * keywords in the title. The small payload classes shape paged listing requests and responses.
 */
using Newtonsoft.Json;
using System;

namespace Elrelio.Client.Data.Shared
{
    /// <summary>
    /// Fixed Guids compared against NotificationData.NotificationType in GetCategory; they differ
    /// only in the last digit.
    /// </summary>
    public static class NotificationType
    {
        public static Guid Generic               = new("00000012-0000-0000-0000-000000000001");
        public static Guid VerificationRequest   = new("00000012-0000-0000-0000-000000000002");
        public static Guid VerificationResponse  = new("00000012-0000-0000-0000-000000000003");
        public static Guid VerificationExpired  = new("00000012-0000-0000-0000-000000000004");
    }

    public class NotificationData : IEquatable<NotificationData>
    {
        public Guid NotificationId { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public DateTime CreateDate { get; set; }
        
        public Guid NotificationType { get; set; }

        /// <summary>
        /// The raw string is always kept. If parsing throws, for example on null or malformed text,
        /// the exception is swallowed and VerifyData keeps its previous value. Newtonsoft ignores
        /// unknown members by default, so JSON of another shape may still yield a non-null
        /// VerifyData with default fields.
        /// </summary>
        [JsonProperty("NotificationData")]
        public string NotificationDataJson
        {
            get => notificationData;
            set
            {
                notificationData = value;
                // Attempt to deserialize
                try
                {
                    VerifyData = JsonConvert.DeserializeObject<VerificationRequestNotificationData>(value);
                }
                catch
                {
                }
                
            }
        }
        
        /// <summary>
        /// Not written to JSON; it is rebuilt from NotificationDataJson whenever that is set.
        /// </summary>
        [JsonIgnore]
        public VerificationRequestNotificationData VerifyData { get; set; }

        public bool Viewed { get; set; }
        
        private string notificationData;
        
        /// <summary>
        /// Moves the expiry by the same delta as CreateDate. With CreateDate 10:00, expiry 10:15
        /// and a new date of 10:05, the shift is 5 minutes and the expiry becomes 10:20. A missing
        /// expiry is left unset.
        /// </summary>
        public void ShiftTimes(DateTime newCreateDate) {
            var shift = newCreateDate - CreateDate;
            
            CreateDate = newCreateDate;
            if (VerifyData?.VerificationExpiresAt.HasValue == true) {
                VerifyData.VerificationExpiresAt = VerifyData.VerificationExpiresAt + shift;
            }
        }
        
        /// <summary>
        /// Hashes the same five fields that Equals compares, so the two stay consistent.
        /// NotificationType and the payload are excluded, so copies differing only in those are
        /// equal.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(NotificationId, Title, Message, CreateDate, Viewed);
        }

        public override bool Equals(object obj)
        {
            if (obj is NotificationData ntfData)
                return Equals(ntfData);
            return false;
        }

        public bool Equals(NotificationData other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            return NotificationId == other.NotificationId && Title == other.Title && Message == other.Message && CreateDate == other.CreateDate && Viewed == other.Viewed;
        }

        /// <summary>
        /// Null on the left is handled here: two nulls are equal, and null against an instance is
        /// unequal.
        /// </summary>
        public static bool operator ==(NotificationData a, NotificationData b)
        {
            if (a is not null)
                return a.Equals(b);
            else
                return b is null;
        }
        
        public static bool operator !=(NotificationData a, NotificationData b)
        {
            return !(a==b);
        }
        
        /// <summary>
        /// Both arguments must be non-null with the same id, or it throws. It returns the received
        /// object, mutated: Viewed is ORed, so once viewed it stays viewed. VerifyData is merged
        /// only when both sides have it; otherwise received keeps its own.
        /// </summary>
        public static NotificationData Merge(NotificationData current, NotificationData received)
        {
            if (current.NotificationId != received.NotificationId)
                throw new InvalidOperationException("NotificationId must match");
            
            received.Viewed |= current.Viewed;
            
            if (current.VerifyData is not null && received.VerifyData is not null)
            {
                received.VerifyData = VerificationRequestNotificationData.Merge(current.VerifyData, received.VerifyData);
            }

            return received;
        }
    }

    public static class NotificationDataExtensions
    {
        /// <summary>
        /// Keywords are tested in a fixed order and the first match wins, so "Meeting verification"
        /// gives Meeting. A null notification or title falls through to System.
        /// </summary>
        public static NotificationSource GetSource(this NotificationData data)
        {
            string title = string.IsNullOrEmpty(data?.Title) ? "" : data.Title;
            
            if (title.Contains("meeting", StringComparison.OrdinalIgnoreCase))
            {
                return NotificationSource.Meeting;
            }
            else if (title.Contains("email", StringComparison.OrdinalIgnoreCase))
            {
                return NotificationSource.Email;
            }
            else if (title.Contains("device", StringComparison.OrdinalIgnoreCase))
            {
                return NotificationSource.Device;
            }
            else if (title.Contains("account", StringComparison.OrdinalIgnoreCase))
            {
                return NotificationSource.Account;
            }
            else if (title.Contains("verification", StringComparison.OrdinalIgnoreCase))
            {
                return NotificationSource.Verification;
            }
            return NotificationSource.System;
        }

        /// <summary>
        /// data is dereferenced before any null-conditional check, so it must not be null. Response
        /// and Expired types map a Verified, Denied or Expired status; any other status, or a
        /// missing VerifyData, falls through to title matching.
        /// </summary>
        public static NotificationCategory GetCategory(this NotificationData data)
        {
            if (data.NotificationType == NotificationType.VerificationResponse || data.NotificationType == NotificationType.VerificationExpired)
            {
                NotificationCategory? category = data.VerifyData?.VerificationStatus switch
                {
                    VerificationStatus.Verified => NotificationCategory.Success,
                    VerificationStatus.Denied => NotificationCategory.Red,
                    VerificationStatus.Expired => NotificationCategory.Amber,
                    _ => null
                };
                if (category.HasValue)
                {
                    return category.Value;
                }
            }
            else if (data.NotificationType == NotificationType.VerificationRequest)
            {
                return NotificationCategory.Info;
            }
            
            // legacy stuff from here down
            string content = string.IsNullOrEmpty(data?.Title) ? "" : data.Title;

            // Matching is by substring, so a title containing "Expired" already contains "red" and
            // yields Red. Order matters: red/critical beats amber/warning, which beats
            // success/verified.
            if (content.Contains("red", StringComparison.OrdinalIgnoreCase) || content.Contains("critical", StringComparison.OrdinalIgnoreCase))
            {
                return NotificationCategory.Red;
            }
            
            if (content.Contains("amber", StringComparison.OrdinalIgnoreCase) || content.Contains("warning", StringComparison.OrdinalIgnoreCase))
            {
                return NotificationCategory.Amber;
            }
            
            if (content.Contains("success", StringComparison.OrdinalIgnoreCase) || content.Contains("verified", StringComparison.OrdinalIgnoreCase))
            {
                return NotificationCategory.Success;
            }

            return NotificationCategory.Info;
        }
    }

    /// <summary>
    /// Null properties are left out of the JSON, so setting only Page = 2 sends {"Page":2}.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class NotificationsGetMinePayload {
        public bool? IncludeViewed { get; set; } = null;
        public int? Page { get; set; } = null;
        public int? PageSize { get; set; } = null;
    }
    
    public class NotificationsGetMineResponse {
        /// <summary>
        /// Stays null unless the response supplies items.
        /// </summary>
        public NotificationData[] Items { get; set; } = null;
        public int TotalCount { get; set; } = 0;
    }
}
