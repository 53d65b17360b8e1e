/*
 * Stands in when no platform notifications are wanted: both permission checks complete at once
 * with Allowed, ShowNotification ignores its arguments, and OnNotificationClick is never raised.
 */
using System;
using System.Threading.Tasks;
using Elrelio.Client.Data;
using Elrelio.Client.Services;

namespace Elrelio.Client.Window.Notifications
{
    public class NoNotificationManager : INotificationManager, IPermissionController
    {
        public event EventHandler<string> OnNotificationClick;

        public Task<GrantStatus> QueryAuthorization(System.Threading.CancellationToken cancellationToken = default)
        {
            return Task.FromResult(GrantStatus.Allowed);
        }

        public Task<GrantStatus> RequestAuthorization(System.Threading.CancellationToken cancellationToken = default)
        {
            return Task.FromResult(GrantStatus.Allowed);
        }
        
        /// <summary>
        /// Any passthrough data is dropped, so no click ever comes back for it.
        /// </summary>
        public void ShowNotification(string title, string message, string data = null, NotificationSound sound = null)
        {}
    }
}
