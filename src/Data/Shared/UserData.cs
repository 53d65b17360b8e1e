/*
 * Two identity shapes: UserData holds user id, name and email; UserInfo holds user, site and
 * device ids with an email and a device name.
 */
using System;

namespace Elrelio.Client.Data.Shared
{
    public class UserData
    {
        public Guid UserId { get; set; }
        public string FullName { get; set; }
        public string EmailAddress { get; set; }
    }
    
    public class UserInfo
    {
        public Guid UserID { get; set; }
        public Guid SiteID { get; set; }
        public string EmailAddress { get; set; }
        public string DeviceName { get; set; }
        public string DeviceID { get; set; }
    }
}
