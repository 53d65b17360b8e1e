/*
 * Verification request carried inside a notification's JSON, plus the payload and response types
 * for answering one. Merge resolves two copies of the same request so that a settled status is not
 * replaced by Pending. VerifyRequestResponse is built either around a notification or around an
 * error message.
 */
using System;

namespace Elrelio.Client.Data.Shared
{
    public class VerificationRequestNotificationData
    {
        public Guid VerificationRequestId { get; set; }
        public string InteractionType { get; set; }
        public VerificationStatus VerificationStatus { get; set; }
        public UserData RequestedByUser { get; set; }
        public DateTime? VerificationExpiresAt { get; set; }
        public string Note { get; set; } = "";
        public string StatusText { get; set; }

        /// <summary>
        /// Both copies must share VerificationRequestId or it throws. It returns one argument
        /// whole, never a field mix. If current is settled and received is still Pending, current
        /// is kept: Verified then Pending gives Verified. Every other pair returns received,
        /// including Pending then Denied.
        /// </summary>
        public static VerificationRequestNotificationData Merge(VerificationRequestNotificationData current, VerificationRequestNotificationData received)
        {
            if (current.VerificationRequestId != received.VerificationRequestId)
                throw new InvalidOperationException("VerificationRequestId must match");

            return (current.VerificationStatus, received.VerificationStatus) switch
            {
                (not VerificationStatus.Pending, VerificationStatus.Pending) => current,
                _ => received
            };
        }
    }
    
    public class VerifyRequestPayload
    {
        public Guid VerificationRequestId { get; set; }
        public bool IsThisYou { get; set; }
    }

    public class VerifyRequestResponse
    {
        public bool HasIssue { get; set; }
        public string Message { get; set; }
        public NotificationData VerificationRequestNotification { get; set; }
        
        /// <summary>
        /// Default state: no issue, an empty message and a null notification.
        /// </summary>
        public VerifyRequestResponse()
        {
            HasIssue = false;
            Message = "";
        }
        /// <summary>
        /// Chains to the default constructor, so HasIssue is false and Message is empty.
        /// </summary>
        public VerifyRequestResponse(NotificationData data)
            : this()
        {
            VerificationRequestNotification = data;
        }

        /// <summary>
        /// Does not chain, so VerificationRequestNotification stays null.
        /// </summary>
        public VerifyRequestResponse(string error)
        {
            HasIssue = true;
            Message = error;
        }
    }
}
