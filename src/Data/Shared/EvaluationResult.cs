/*
 * Pairs an EventData request with a response kept as a plain string.
 */
namespace Elrelio.Client.Data.Shared
{
    public class EvaluationResult 
    {
        public EventData Request { get; set; }
        public string Response { get; set; }
    }
}
