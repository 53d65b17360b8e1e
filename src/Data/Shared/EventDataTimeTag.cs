/*
 * Labels an event as lying in the past, present or future.
 */
namespace Elrelio.Client.Data.Shared
{
    public enum EventDataTimeTag
    {
        Past,
        Present,
        Future
    }
}
