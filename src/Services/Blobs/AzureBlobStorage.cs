/*
 * Uploads a local file to Azure Blob Storage with a single PUT, and names blobs so that the
 * original file name can be recovered. ConstructBlobName joins the escaped name, a UTC timestamp
 * and a GUID with hyphens, then adds the extension. GetFileName reverses that shape and falls back
 * to the raw blob name. UploadBlobAsync sends the file through a traced UnityWebRequest, reports
 * progress each frame, and returns the blob's URL on success or null on failure.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elrelio.Client.Services.Logging;
using Elrelio.Client.Services.Sentry;
using Elrelio.Client.Utility;
using UnityEngine;
using UnityEngine.Networking;
using static Elrelio.Client.Services.Sentry.SentryUtility;

namespace Elrelio.Client.Services.Blobs
{
  public class AzureBlobStorage : IBlobStorage
  {
    private static ICustomLogger logger = new PrefixedLogger(nameof(AzureBlobStorage));

    private const string BLOB_DATE_FORMAT = "yyyyMMddHHmmss";

    public static string ConstructBlobName(string filePath)
    {
      var name = Path.GetFileNameWithoutExtension(filePath);
      // Escaping keeps spaces and reserved characters out of the URL path, but '-' is left as is,
      // which is why GetFileName rejoins all the leading parts.
      name = Uri.EscapeDataString(name);
      var extension = Path.GetExtension(filePath);
      var guid = Guid.NewGuid();
      // For "my file.pdf" this yields my%20file, a 14-digit UTC stamp and 32 hex GUID digits
      // joined by '-', followed by .pdf.
      return $"{name}-{DateTime.UtcNow.ToString(BLOB_DATE_FORMAT)}-{guid:N}{extension}";
    }

    /// <summary>
    /// Extract the original filename from a blob name created via <see cref="ConstructBlobName"/>.
    /// Returns the blob name unchanged if it is not in the expected shape.
    /// </summary>
    public static string GetFileName(string blobName)
    {
      var parts = blobName.Split('-');
      if (parts.Length < 3) return blobName;
      if (!DateTime.TryParseExact(parts[^2], BLOB_DATE_FORMAT, CultureInfo.InvariantCulture,
        DateTimeStyles.None, out _)) return blobName;

      var lastPart = parts[^1].Split('.');
      // A blob whose source file had no extension has no dot here, so it comes back unchanged.
      if (lastPart.Length != 2) return blobName;
      if (!Guid.TryParseExact(lastPart[0], "N", out _)) return blobName;

      var name = Uri.UnescapeDataString(string.Join('-', parts.Take(parts.Length - 2)));
      var extension = lastPart[1];
      return $"{name}.{extension}";
    }

    public async Task<string> UploadBlobAsync(BlobContainerInfo info, string filePath,
      string blobName, IProgress<float> progress, global::Sentry.ISpan parentSpan = null,
      CancellationToken cancellationToken = default)
    {
      var blobUrl = info.GetUrl(blobName);

      logger.Log($"Uploading {blobName} to blob storage");
      logger.LogDebug($"Blob URL is {info.ContainerUrl}/{blobName}");

      progress?.Report(0);

      using var req = new UnityWebRequest(blobUrl, UnityWebRequest.kHttpVerbPUT);

      req.uploadHandler = new UploadHandlerFile(filePath);

      if (FileUtility.TryGetFileType(filePath, out var type))
      {
        req.SetRequestHeader("Content-Type", type.ContentType);
      }
      // Azure's Put Blob operation requires this header to create the blob.
      req.SetRequestHeader("x-ms-blob-type", "BlockBlob");

      await SentryUtility.SendWebRequestInTrace(req, async () =>
      {
        var op = req.SendWebRequest();
        while (!op.isDone)
        {
          // Checked once per frame; aborting the request and throwing ends the upload loop early.
          if (cancellationToken.IsCancellationRequested)
          {
            logger.Log("Blob upload canceled");
            req.Abort();
            throw new OperationCanceledException(cancellationToken);
          }
          progress?.Report(req.uploadProgress);
          await Task.Yield();
        }
      }, parentSpan);

      if (req.result == UnityWebRequest.Result.Success)
      {
        progress?.Report(1);
        logger.Log("Blob upload succeeded");
        return blobUrl;
      }
      else
      {
        // A failure returns null instead of throwing, so callers must test the result.
        logger.LogError($"Blob upload failed: {req.error}");
        return null;
      }
    }
  }
}
