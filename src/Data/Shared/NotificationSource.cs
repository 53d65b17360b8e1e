/*
 * Origins a notification can come from, with System as the zero default value.
 */
namespace Elrelio.Client.Data.Shared
{
    public enum NotificationSource
    {
        System = 0,
        Meeting = 1,
        Email = 2,
        Device = 3,
        Account = 4,
        Verification = 5
    }
}
