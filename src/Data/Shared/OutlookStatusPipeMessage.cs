/*
 * Wraps a single Status string as a message object.
 */
namespace Elrelio.Client.Data.Shared
{
    public class OutlookStatusPipeMessage
    {
        public string Status { get; set; }
    }
}
