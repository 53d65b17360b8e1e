/*
 * Pairs a file name and URL with a FileEvaluationType value, each written to JSON under its
 * property name.
 */
using Newtonsoft.Json;

namespace Elrelio.Client.Data.Shared
{
    public class EvaluateFilePayload
    {
        [JsonProperty] public string FileName { get; set; }
        [JsonProperty] public string Url { get; set; }
        [JsonProperty] public FileEvaluationType FileEvaluationType { get; set; }
    }
}
