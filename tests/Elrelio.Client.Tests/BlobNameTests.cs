using Elrelio.Client.Services.Blobs;
using Xunit;

namespace Elrelio.Client.Tests
{
    public class BlobNameTests
    {
        [Theory]
        [InlineData("/tmp/my file-v2.png", "my file-v2.png")]
        [InlineData("/tmp/a?b.mp4", "a?b.mp4")]
        public void ConstructedBlobNameGivesBackTheFileName(string path, string expected)
        {
            // A '?' would begin the query part of a blob URL, so it must not survive in the name,
            // yet GetFileName still has to give it back.
            var blobName = AzureBlobStorage.ConstructBlobName(path);

            Assert.DoesNotContain("?", blobName);
            Assert.Equal(expected, AzureBlobStorage.GetFileName(blobName));
        }

        /// <summary>
        /// Each name differs from a constructed one in a single way: no suffix, a suffix that is
        /// not a timestamp, or no extension.
        /// </summary>
        [Theory]
        [InlineData("plain.png")]
        [InlineData("name-notadate-0123456789abcdef0123456789abcdef.png")]
        [InlineData("name-20260101120000-0123456789abcdef0123456789abcdef")]
        public void NamesOfAnotherShapeAreKept(string blobName)
        {
            Assert.Equal(blobName, AzureBlobStorage.GetFileName(blobName));
        }
    }
}
