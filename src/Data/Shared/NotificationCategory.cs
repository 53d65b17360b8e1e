/*
 * Notification categories, with Info as the zero default value.
 */
namespace Elrelio.Client.Data.Shared
{
    public enum NotificationCategory
    {
        Info = 0,
        Red = 1,
        Amber = 2,
        Success = 3
    }
}
