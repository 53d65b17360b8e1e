using System;
using System.Threading;
using System.Threading.Tasks;
using Elrelio.Client.Services.Sensor;
using Sentry;
using UnityEngine;

namespace Elrelio.Client.Services.Blobs
{
    /// <summary>
    /// Describes a service that manages uploads to, downloads from, and deletions
    /// within a defined blob storage container.
    /// </summary>
    public interface IBlobStorage
    {
        /// <summary>
        /// Upload a file from a path on disk as a blob.
        /// </summary>
        /// <param name="info">The <see cref="BlobContainerInfo"/> with access to the storage container.</param>
        /// <param name="filePath">The full file path on local disk to the file to upload.</param>
        /// <param name="blobName">The name to upload as. Defaults to the filename on local disk.</param>
        /// <param name="progress">An <see cref="IProgress{T}">IProgress</see> to report upload progress back.</param>
        Task<string> UploadBlobAsync(
            BlobContainerInfo info,
            string filePath,
            string blobName,
            IProgress<float> progress,
            ISpan parentSpan = null,
            CancellationToken cancellationToken = default);
    }
}
