// Stand-in for the Sensor's blob storage: hands uploads on to Azurite (its well-known dev account).
using System;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;

namespace Elrelio.Sensor
{
    public sealed class BlobStore
    {
        private readonly BlobContainerClient container;

        public BlobStore(string containerName)
        {
            container = new BlobServiceClient("UseDevelopmentStorage=true").GetBlobContainerClient(containerName);
        }

        /// <summary>The account URL ending in '/', as the client joins it with the container name.</summary>
        public string BaseUrl => container.Uri.AbsoluteUri.Substring(0, container.Uri.AbsoluteUri.Length - container.Name.Length);

        public string ContainerName => container.Name;

        /// <summary>A SAS token (without '?') that lets the client create and write blobs, and read them back.</summary>
        public string SasToken()
        {
            var permissions = BlobContainerSasPermissions.Create | BlobContainerSasPermissions.Write | BlobContainerSasPermissions.Read;
            return container.GenerateSasUri(permissions, DateTimeOffset.UtcNow.AddDays(1)).Query.TrimStart('?');
        }

        /// <summary>Creates the container once Azurite answers.</summary>
        public void Start()
        {
            Task.Run(async () =>
            {
                for (;;)
                {
                    try
                    {
                        await container.CreateIfNotExistsAsync();
                        Console.WriteLine($"blobs: container {container.Uri} ready");
                        return;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("blobs: Azurite not ready (" + e.Message.Split('\n')[0] + "), retrying");
                        Thread.Sleep(2000);
                    }
                }
            });
        }

        /// <summary>Reads an uploaded blob back through the SAS URL the client used.</summary>
        public async Task<byte[]> ReadAsync(string sasUrl)
        {
            var result = await new BlobClient(new Uri(sasUrl)).DownloadContentAsync();
            return result.Value.Content.ToArray();
        }
    }
}
