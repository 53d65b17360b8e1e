/*
 * Identifies one notification by its NotificationId Guid.
 */
using System;

namespace Elrelio.Client.Data.Shared
{
    public class SingleNotificationPayload
    {
        public Guid NotificationId { get; set; }
    }
}
