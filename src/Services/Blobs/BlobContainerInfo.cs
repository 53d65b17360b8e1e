using System;
using Newtonsoft.Json;

namespace Elrelio.Client.Services.Blobs
{
  /// <summary>
  /// Info about a blob container created on demand for the purposes of handling an upload
  /// </summary>
  public class BlobContainerInfo
  {
    [JsonProperty] public string BaseUrl { get; set; }
    [JsonProperty] public string ContainerName { get; set; }
    [JsonProperty] public string SasToken { get; set; }

    /// <summary>
    /// Only checks that the values are present, not that the token is well-formed.
    /// </summary>
    public bool IsValid => Uri.TryCreate(BaseUrl, UriKind.Absolute, out _) &&
         !string.IsNullOrEmpty(ContainerName) && !string.IsNullOrEmpty(SasToken);

    /// <summary>
    /// Joined without a separator, so BaseUrl must end with '/'; e.g. ".../" plus "uploads" gives
    /// ".../uploads".
    /// </summary>
    public string ContainerUrl => BaseUrl + ContainerName;

    /// <summary>
    /// The token is appended after '?' as is, so it must not start with '?'.
    /// </summary>
    public string GetUrl(string blobName) =>
      ContainerUrl + "/" + blobName + "?" + SasToken;
  }
}
