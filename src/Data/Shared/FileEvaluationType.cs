/*
 * Media kinds a file evaluation can have; values start at 1, so zero is unnamed.
 */
namespace Elrelio.Client.Data.Shared
{
    public enum FileEvaluationType
    {
        Audio = 1,
        Image = 2,
        Video = 3,
        Email = 4
    }
}
