/*
 * Processing states for a file evaluation; values start at 1, so zero is unnamed.
 */
namespace Elrelio.Client.Data.Shared
{
    public enum FileEvaluationStatus
    {
        Unprocessed = 1,
        TimeoutFailure = 2,
        Processed = 3
    }

}
