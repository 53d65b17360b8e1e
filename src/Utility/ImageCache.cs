/*
 * Downloads images, or single video frames, by URI into texture-and-sprite pairs and keeps them in
 * a static dictionary shared by all callers. RequestImageAsync rewrites the URI and may wait on a
 * semaphore sized in Awake. It then awaits an existing entry's task, or stores a new
 * DownloadImageAsync task before awaiting it, so callers for one URI share one download. Finished
 * entries expire after twenty minutes, and lookups drop them. Every two seconds Update runs
 * ValidateCache, which evicts unreferenced images once their estimated size passes the byte limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace Elrelio.Client.Utility
{
    /// <summary>
    /// Handles image downloading and caching.
    /// </summary>
    public class ImageCache : MonoBehaviour
    {
        /// <summary>
        /// Request is the shared download task. Result stays null until that task completes, and
        /// also when the download failed, so Successful means a finished, non-null pair.
        /// </summary>
        private class CacheItem
        {
            public Uri Uri;
            public DateTime ExpirationTime;
            public Task<Texture2DSpritePair> Request;
            public Texture2DSpritePair Result => Completed ? Request.Result : null;

            public bool Completed => Request.IsCompleted;
            public bool Successful => Result != null;
        }
        
        /// <summary>
        /// Counted from when a download finishes, not from when it was requested. While an entry is
        /// still downloading its ExpirationTime is default, and it does not expire.
        /// </summary>
        private static readonly TimeSpan TTL = TimeSpan.FromMinutes(20.0);

        private static SemaphoreSlim concurrentRequestsSemaphore;
        private static ImageCache instance;        

        [Tooltip("Approximate size (bytes) of all images in the cache before older images are removed")]
        [SerializeField] private int maximumCacheSizeBytes = 128 * 1024 * 1024;
        [Tooltip("Maximum number of concurrent image requests")]
        [SerializeField] private int maxConcurrentRequests = 5;
        [Tooltip("Mipmap bias applied to downloaded images")]
        [SerializeField] private float mipmapBias = 0;

        private static Dictionary<Uri, CacheItem> cache = new();
        private static ICustomLogger logger = new PrefixedLogger(nameof(ImageCache));
        private float lastValidateTime = -100;

        private void Awake()
        {
            concurrentRequestsSemaphore = new SemaphoreSlim(maxConcurrentRequests);
            instance = this;
        }

        private void Update()
        {
            // Time.time is scaled game time, so validation slows or stops with the time scale.
            // lastValidateTime starts at -100, so the first Update validates at once.
            if (Time.time - lastValidateTime > 2f)
            {
                lastValidateTime = Time.time;
                ValidateCache();
            }
        }

        private void OnDestroy()
        {
            // The values are copied first because RemoveCacheItem removes from the dictionary
            // being enumerated. The dictionary is static, so this empties the cache for every
            // caller.
            foreach (var item in cache.Values.ToArray())
            {
                RemoveCacheItem(item);
            }
                
            concurrentRequestsSemaphore.Dispose();
            concurrentRequestsSemaphore = null;
        }

        /// <summary>
        /// Only completed, successful entries whose texture and sprite each have a tracked
        /// reference count of at most 1 are summed or evicted; entries with higher counts are left
        /// alone. The first pass's TryGetCacheItem calls also drop expired entries, failed ones
        /// included.
        /// </summary>
        private void ValidateCache()
        {
            // Check total image size, and release the oldest, unused textures if they exceed the maximum cache size
            var totalImageSize = 0;
            foreach (var uriInCache in cache.Keys.ToArray()) // ToArray copies the key array to avoid changing the kvp count while iterating
            {
                // TryGetCacheItem also handles expiring the result if necessary, avoiding a double check of the expiration below
                if (TryGetCacheItem(uriInCache, out var cacheItem))
                {
                    if (cacheItem.Completed
                        && cacheItem.Successful
                        && ObjectMemoryTracker.GetReferenceCount(cacheItem.Result.Texture2D) <= 1
                        && ObjectMemoryTracker.GetReferenceCount(cacheItem.Result.Sprite) <= 1)
                    {
                        totalImageSize += ApproximateImageSize(cacheItem.Result.Texture2D);
                    }
                }
            }

            if (totalImageSize > maximumCacheSizeBytes)
            {
                // Every entry gets the same TTL, so ordering by ExpirationTime evicts the
                // earliest-finished downloads first.
                foreach (var cacheItem in cache.Values
                             .Where(c => c.Completed
                                         && c.Successful
                                         && ObjectMemoryTracker.GetReferenceCount(c.Result.Texture2D) <= 1
                                         && ObjectMemoryTracker.GetReferenceCount(c.Result.Sprite) <= 1)
                             .OrderBy(c => c.ExpirationTime))
                {
                    totalImageSize -= ApproximateImageSize(cacheItem.Result.Texture2D);
                    RemoveCacheItem(cacheItem);

                    if (totalImageSize <= maximumCacheSizeBytes)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Assumes four bytes per pixel plus a third for mipmaps. A 512x512 texture with mips has
        /// 262,144 pixels, which rounds to 349,525 and times 4 is 1,398,100 bytes. Compression and
        /// the real format are ignored.
        /// </summary>
        private static int ApproximateImageSize(Texture2D tex)
        {
            const int bytesPerPixel = 4;

            var rawSize = tex.width * tex.height;
            if (tex.mipmapCount > 0)
            {
                rawSize = Mathf.RoundToInt(rawSize * 4f / 3f);
            }

            return bytesPerPixel * rawSize;
        }

        /// <summary>
        /// Finds the given uri from cache if it's present. Otherwise, downloads the image and caches it.
        /// </summary>
        /// <param name="uri">The uri is used as the cache key.</param>
        /// <param name="options">Various options for configuring the image request.</param>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel the image request.</param>
        public static async Task<Texture2DSpritePair> RequestImageAsync(Uri uri, ImageRequestOptions options = null, CancellationToken cancellationToken = default)
        {
            if (uri == null)
            {
                return null;
            }

            options ??= new ImageRequestOptions();
            
            uri = PreprocessUri(uri);

            // Without a cache component (before Awake or after OnDestroy) there is no semaphore to limit with.
            var limitConcurrent = options.LimitMaxConcurrentRequests && concurrentRequestsSemaphore != null;
            if (limitConcurrent)
            {
                // The slot is held for the whole request, including cache hits and the wait on
                // another caller's in-flight download.
                await concurrentRequestsSemaphore?.WaitAsync();
            }

            try
            {
                // The caller's token is checked only here, after any wait for a slot. Past this
                // point the request runs to completion.
                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                if (TryGetCacheItem(uri, out var cacheItem))
                {
                    // A hit returns the shared task's result. A failed entry keeps returning null
                    // until its TTL ends, and hits do not register the objects again.
                    return await cacheItem.Request;
                }
                
                // The download uses QuitCancellationToken, not the caller's token. One caller
                // cancelling therefore cannot cancel a task that other callers for the same URI
                // may be awaiting.
                cacheItem = new CacheItem
                {
                    Uri = uri,
                    Request = DownloadImageAsync(uri, options, QuitCancellationToken.CancellationToken)
                };
                
                // Stored before awaiting, so concurrent requests for this URI find the entry and
                // share the task.
                cache[uri] = cacheItem;

                Texture2DSpritePair result;
                
                try
                {
                    result = await cacheItem.Request;
                }
                finally
                {
                    // Set in finally so failed downloads also get an expiry. Without it their
                    // default time would keep them cached indefinitely.
                    cacheItem.ExpirationTime = (DateTime.UtcNow + TTL);
                }

                if (result != null)
                {
                    // Only the caller that created the entry registers the objects, once per
                    // download; RemoveCacheItem releases the same two objects.
                    ObjectMemoryTracker.RegisterObject(result.Texture2D);
                    ObjectMemoryTracker.RegisterObject(result.Sprite);
                }
                
                return result;
            }
            catch (Exception e)
            {
                logger.LogException(e);
                return null;
            }
            finally
            {
                if (limitConcurrent)
                {
                    concurrentRequestsSemaphore?.Release();
                }
            }
        }

        private static async Task<Texture2DSpritePair> DownloadImageAsync(Uri uri, ImageRequestOptions options, CancellationToken cancellationToken = default)
        {
            try
            {
                if (!FileUtility.TryGetFileType(uri.LocalPath, out var fileType))
                {
                    fileType = null;
                }
                
                // When the extension is unknown and ExtraImageChecks is set, a HEAD request's
                // Content-Type decides the type. A missing or unmatched header leaves the type
                // null, so nothing is downloaded. Without that option the URI is assumed to be an
                // image.
                if (fileType == null && options.ExtraImageChecks)
                {
                    using var headRequest = UnityWebRequest.Head(uri);
                    headRequest.timeout = 10;
                    await headRequest.SendWebRequest();
                    var contentType = headRequest.GetResponseHeader("Content-Type");

                    if (contentType != null && !FileUtility.TryGetFileType(contentType, null, out fileType))
                    {
                        fileType = null;
                    }
                }
                else if (fileType == null)
                {
                    fileType = new FileType("", "", FileEvaluationType.Image);
                }
                
                // Audio and unresolved types stop here. Email types pass this check but match
                // neither branch below, so they reach the null-texture log.
                if (fileType == null || fileType.EvaluationType == FileEvaluationType.Audio)
                {
                    return null;
                }

                var downloadParams = default(DownloadedTextureParams);
                downloadParams.mipmapChain = true;
                // PadTexture needs CPU-side pixels, so padding forces a readable download even
                // when IsReadable is false.
                downloadParams.readable = options.IsReadable || options.PadBorder;

                Texture2D texture = null;
                if (fileType.EvaluationType == FileEvaluationType.Image)
                {
                    using var request = UnityWebRequestTexture.GetTexture(uri, downloadParams);

                    request.timeout = 10;
                    await request.SendWebRequest();
                    var contentType = request.GetResponseHeader("Content-Type");

                    // DataProcessingError is let through, and then no texture is taken from the
                    // handler. The received bytes are decoded by ImageDecodingUtility instead.
                    if (request.result != UnityWebRequest.Result.Success
                        && request.result != UnityWebRequest.Result.DataProcessingError)
                    {
                        logger.Log($"Error retrieving image from {request.url}: Result {request.result}, Code {request.responseCode}, Response Type {contentType}", options.ReportErrors ? LogType.Error : LogType.Warning);
                        return null;
                    }

                    texture = request.result == UnityWebRequest.Result.Success ? DownloadHandlerTexture.GetContent(request) : null;

                    if (texture == null)
                    {
                        texture = await ImageDecodingUtility.NativeDecodeAsync(request.downloadHandler.nativeData, downloadParams);
                    }
                }
                else if (fileType.EvaluationType == FileEvaluationType.Video)
                {        
                    try
                    {
                        // Cancellation is swallowed and other failures are logged. Either way
                        // texture stays null and the failure is logged below.
                        texture = await VideoFrameFetch.FetchVideoFrame(uri.ToString(), downloadParams, 20d, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception e)
                    {
                        logger.LogException(e);
                    }
                }

                if (texture == null)
                {
                    logger.Log($"Failed to convert the resulting data from {uri} to a texture", options.ReportErrors ? LogType.Error : LogType.Warning);
                    return null;
                }

                var uriString = uri.ToString();
                
                texture.name = "Texture2D " + uriString;
                texture.wrapMode = TextureWrapMode.Clamp;
                // This relies on Awake having set instance. If no ImageCache has woken, the line
                // throws, and the outer catch logs it and returns null.
                texture.mipMapBias = instance.mipmapBias;

                if (options.PadBorder)
                {
                    // Adds a zero-filled one-pixel border and, unless the caller asked for a
                    // readable texture, drops the CPU copy afterwards.
                    PadTexture(texture, !options.IsReadable);
                }

                // With padding, the sprite rect skips the border: a 100x80 image padded to 102x82
                // gets the rect (1, 1, 100, 80).
                var sprite = Sprite.Create(
                    texture,
                    options.PadBorder ? new Rect(1, 1, texture.width - 2, texture.height - 2) : new Rect(0, 0, texture.width, texture.height),
                    Vector2.one / 2,
                    100 /* the more common pixels per unit in unity */);
                sprite.name = "Sprite " + uriString;

                return new Texture2DSpritePair(texture, sprite);
            }
            catch (Exception e)
            {
                logger.LogException(e);
                return null;
            }
        }

        private static Uri PreprocessUri(Uri uri)
        {
            // ui-avatars sometimes responds with jpg if an extension isn't provided. Fixed by adding &format=png.
            if (uri.Host.EndsWith("ui-avatars.com") && !uri.Query.Contains("&format=png"))
            {
                return new UriBuilder(uri) { Query = uri.Query + "&format=png" }.Uri;
            }

            return uri;
        }

        private static bool TryGetCacheItem(Uri uri, out CacheItem cacheItem)
        {
            cacheItem = null;
            
            if (!cache.TryGetValue(uri, out var result))
            {
                return false;
            }

            // A default ExpirationTime marks a download still in progress, which never expires
            // here. Expired entries are removed and released before a miss is reported.
            if (result.ExpirationTime != default && DateTime.UtcNow >= result.ExpirationTime)
            {
                RemoveCacheItem(result);
                return false;
            }

            cacheItem = result;
            return true;
        }

        private static void RemoveCacheItem(CacheItem cacheItem)
        {
            cache.Remove(cacheItem.Uri);

            // Result is null for in-flight or failed entries, so only finished downloads release
            // their texture and sprite.
            if (cacheItem.Result != null)
            {
                ObjectMemoryTracker.ReleaseObject(cacheItem.Result.Texture2D);
                ObjectMemoryTracker.ReleaseObject(cacheItem.Result.Sprite);
            }
        }

        /// <summary>
        /// Copies the level-0 bytes before Reinitialize resizes the texture by two pixels each way.
        /// Bytes per pixel come from total size over pixel count: a 4x3 RGBA32 image has 48 bytes
        /// over 12 pixels, giving 4.
        /// </summary>
        private static void PadTexture(Texture2D tex, bool makeNoLongerReadable)
        {
            if (!tex.isReadable)
            {
                logger.LogWarning(tex.name + " is not readable, so the border cannot be padded");
                return;
            }

            var rawData = tex.GetPixelData<byte>(0).ToArray();
            
            var sourcePixelDataSpan = new Span<byte>(rawData);
            var perPixelCount = sourcePixelDataSpan.Length / (tex.width * tex.height);
            var rowStride = tex.width * perPixelCount;

            tex.Reinitialize(tex.width + 2, tex.height + 2);
            var targetPixelData = tex.GetPixelData<byte>(0);
            Span<byte> targetPixelDataSpan = targetPixelData;
            // tex.width now reports the padded size, so this stride is two pixels longer than
            // rowStride: 24 bytes against 16 for the 4x3 example.
            var targetRowStride = tex.width * perPixelCount;

            // Clear the top and bottom
            var rowSpan = targetPixelDataSpan.Slice(0, targetRowStride);
            rowSpan.Fill(0);
            rowSpan = targetPixelDataSpan.Slice(targetRowStride * (tex.height - 1), targetRowStride);
            rowSpan.Fill(0);
            
            // Then go through each row
            for (var row = 1; row < tex.height - 1; row++)
            {
                // Clear out the left and right
                rowSpan = targetPixelDataSpan.Slice(targetRowStride * row, perPixelCount);
                rowSpan.Fill(0);
                rowSpan = targetPixelDataSpan.Slice(targetRowStride * (row + 1) - perPixelCount, perPixelCount);
                rowSpan.Fill(0);
                
                // Copy the row from the source
                var sourceRowSpan = sourcePixelDataSpan.Slice(rowStride * (row - 1), rowStride);
                // Padded row r holds source row r - 1, written after the first border pixel. In
                // the example, padded row 1 receives source bytes 0 to 15 at offset 28.
                sourceRowSpan.CopyTo(targetPixelDataSpan.Slice(targetRowStride * row + perPixelCount, rowStride));
            }

            tex.Apply(true, makeNoLongerReadable);
        }
    }

    /// <summary>
    /// Immutable holder pairing a downloaded texture with the sprite built over it; ImageCache
    /// registers and releases the two together.
    /// </summary>
    public class Texture2DSpritePair
    {
        public Texture2D Texture2D { get; private set; }
        public Sprite Sprite { get; private set; }

        public Texture2DSpritePair(Texture2D texture2D, Sprite sprite)
        {
            Texture2D = texture2D;
            Sprite = sprite;
        }
    }
}
