/*
 * Maps media file extensions and MIME content types to FileType records that also carry an audio,
 * image, video or email category. Every record sits in one fixed array, and both lookups scan it
 * in declaration order with case-insensitive comparison, returning the first match. Callers can
 * look up by path, or by content type with an extension fallback, and can build a numbered file
 * path that does not collide with an existing file.
 */
using System;
using System.IO;
using System.Linq;
using Elrelio.Client.Data.Shared;

namespace Elrelio.Client.Utility
{
    /// <summary>
    /// Immutable description of one supported file kind: the extension without its leading dot, its
    /// content type, and the category that decides how it is processed.
    /// </summary>
    public class FileType
    {
        public string Extension { get; private set; }
        public string ContentType { get; private set; }
        public FileEvaluationType EvaluationType { get; private set; }

        public FileType(string extension, string contentType, FileEvaluationType evaluationType)
        {
            Extension = extension;
            ContentType = contentType;
            EvaluationType = evaluationType;
        }
    }

    /// <summary>
    /// Describes various supported extension types.
    /// 
    /// Documentation urls for the various extensions supported by Twilio can be found
    /// at these locations:
    /// Image: https://www.twilio.com/docs/sms/accepted-mime-types#image-mime-types
    /// Video: https://www.twilio.com/docs/sms/accepted-mime-types#video-mime-types
    /// Audio: https://www.twilio.com/docs/sms/accepted-mime-types#audio-mime-types
    /// </summary>
    public static class FileUtility
    {
        public static readonly FileType AudioAac = new("aac", "audio/aac", FileEvaluationType.Audio);
        public static readonly FileType AudioAif = new("aif", "audio/aiff", FileEvaluationType.Audio);
        public static readonly FileType AudioAiff = new("aiff", "audio/aiff", FileEvaluationType.Audio);
        public static readonly FileType AudioAmr = new("amr", "audio/amr", FileEvaluationType.Audio);
        public static readonly FileType AudioCaf = new("caf", "audio/x-caf", FileEvaluationType.Audio);
        public static readonly FileType AudioFlac = new("flac", "audio/flac", FileEvaluationType.Audio);
        public static readonly FileType AudioM4b = new("m4b", "audio/mp4", FileEvaluationType.Audio);
        public static readonly FileType AudioMka = new("mka", "audio/x-matroska", FileEvaluationType.Audio);
        public static readonly FileType AudioMpeg = new("mp3", "audio/mpeg", FileEvaluationType.Audio);
        public static readonly FileType AudioMp4 = new("m4a", "audio/mp4", FileEvaluationType.Audio);
        public static readonly FileType AudioOga = new("oga", "audio/ogg", FileEvaluationType.Audio);
        public static readonly FileType AudioOgg = new("ogg", "audio/ogg", FileEvaluationType.Audio);
        public static readonly FileType AudioOpus = new("opus", "audio/ogg", FileEvaluationType.Audio);
        public static readonly FileType AudioPcm = new("pcm", "application/octet-stream", FileEvaluationType.Audio);
        public static readonly FileType AudioWav = new("wav", "audio/wav", FileEvaluationType.Audio);
        public static readonly FileType AudioWeba = new("weba", "audio/webm", FileEvaluationType.Audio);
        public static readonly FileType AudioWma = new("wma", "audio/x-ms-wma", FileEvaluationType.Audio);

        public static readonly FileType ImageApng = new("apng", "image/apng", FileEvaluationType.Image);
        public static readonly FileType ImageAvif = new("avif", "image/avif", FileEvaluationType.Image);
        public static readonly FileType ImageBmp = new("bmp", "image/bmp", FileEvaluationType.Image);
        public static readonly FileType ImageIco = new("ico", "image/vnd.microsoft.icon", FileEvaluationType.Image);
        public static readonly FileType ImageJfif = new("jfif", "image/jpeg", FileEvaluationType.Image);
        public static readonly FileType ImageJpg = new("jpg", "image/jpeg", FileEvaluationType.Image);
        public static readonly FileType ImageJpeg = new("jpeg", "image/jpeg", FileEvaluationType.Image);
        public static readonly FileType ImageJxl = new("jxl", "image/jxl", FileEvaluationType.Image);
        public static readonly FileType ImagePng = new("png", "image/png", FileEvaluationType.Image);
        public static readonly FileType ImageGif = new("gif", "image/gif", FileEvaluationType.Image);
        public static readonly FileType ImageHeic = new("heic", "image/heic", FileEvaluationType.Image);
        public static readonly FileType ImageHeif = new("heif", "image/heif", FileEvaluationType.Image);
        public static readonly FileType ImageSvg = new("svg", "image/svg+xml", FileEvaluationType.Image);
        public static readonly FileType ImageTif = new("tif", "image/tiff", FileEvaluationType.Image);
        public static readonly FileType ImageTiff = new("tiff", "image/tiff", FileEvaluationType.Image);
        public static readonly FileType ImageWebp = new("webp", "image/webp", FileEvaluationType.Image);

        public static readonly FileType Video3g2 = new("3g2", "video/3gpp2", FileEvaluationType.Video);
        public static readonly FileType Video3gp = new("3gp", "video/3gpp", FileEvaluationType.Video);
        public static readonly FileType VideoAvi = new("avi", "video/x-msvideo", FileEvaluationType.Video);
        public static readonly FileType VideoFlv = new("flv", "video/x-flv", FileEvaluationType.Video);
        public static readonly FileType VideoM2ts = new("m2ts", "video/mp2t", FileEvaluationType.Video);
        public static readonly FileType VideoMkv = new("mkv", "video/x-matroska", FileEvaluationType.Video);
        public static readonly FileType VideoMts = new("mts", "video/mp2t", FileEvaluationType.Video);
        public static readonly FileType VideoM4v = new("m4v", "video/x-m4v", FileEvaluationType.Video);
        public static readonly FileType VideoMp4 = new("mp4", "video/mp4", FileEvaluationType.Video);
        public static readonly FileType VideoMpeg = new("mpeg", "video/mpeg", FileEvaluationType.Video);
        public static readonly FileType VideoMpg = new("mpg", "video/mpeg", FileEvaluationType.Video);
        public static readonly FileType VideoOgv = new("ogv", "video/ogg", FileEvaluationType.Video);
        public static readonly FileType VideoQuicktime = new("mov", "video/quicktime", FileEvaluationType.Video);
        public static readonly FileType VideoWebm = new("webm", "video/webm", FileEvaluationType.Video);
        public static readonly FileType VideoWmv = new("wmv", "video/x-ms-wmv", FileEvaluationType.Video);
        
        /// <summary>
        /// ImageCache handles only the image and video categories, so an email type yields no
        /// texture there.
        /// </summary>
        public static readonly FileType MessageEml = new("eml", "message/rfc822", FileEvaluationType.Email);

        /// <summary>
        /// Order matters because lookups return the first match. For audio/aiff the result is
        /// AudioAif, for image/jpeg it is ImageJfif, and for audio/mp4 it is AudioM4b.
        /// </summary>
        private static readonly FileType[] ALL_MEDIA_FILES =
        {
            AudioAac, AudioAif, AudioAiff, AudioAmr, AudioCaf, AudioFlac, AudioM4b, AudioMka, AudioMpeg, AudioMp4,
            AudioOga, AudioOgg, AudioOpus, AudioPcm, AudioWav, AudioWeba, AudioWma,
            ImageApng, ImageAvif, ImageBmp, ImageIco, ImageJfif, ImageJpg, ImageJpeg, ImageJxl, ImagePng, ImageGif,
            ImageHeic, ImageHeif, ImageSvg, ImageTif, ImageTiff, ImageWebp,
            Video3g2, Video3gp, VideoAvi, VideoFlv, VideoM2ts, VideoMkv, VideoMts, VideoM4v, VideoMp4, VideoMpeg,
            VideoMpg, VideoOgv, VideoQuicktime, VideoWebm, VideoWmv,
            MessageEml
        };

        /// <summary>
        /// Public reference to the same array instance that both lookups search.
        /// </summary>
        public static readonly FileType[] MEDIA_FILES = ALL_MEDIA_FILES;
        
        /// <summary>
        /// True when the path's extension is in the table; content type is not considered.
        /// </summary>
        public static bool IsMediaFile(string path)
        {
            return TryGetFileType(path, out _);
        }

        /// <summary>
        /// A null path yields false with a null type. Only the last dot-suffix counts:
        /// "clips/Intro.MP4" gives ".MP4", which is trimmed to "mp4" and matches VideoMp4, while
        /// "archive.tar.gz" gives "gz" and matches nothing.
        /// </summary>
        public static bool TryGetFileType(string path, out FileType type)
        {
            if (path is null)
            {
                type = null;
                return false;
            }
            var ext = GetTrimmedExtension(Path.GetExtension(path));
            type = MEDIA_FILES.FirstOrDefault(f => f.Extension.Equals(ext, StringComparison.OrdinalIgnoreCase));
            return type != null;
        }

        /// <summary>
        /// Content type is tried first, and the extension only when no content type matches, so
        /// "video/mp4" with extension "png" returns VideoMp4. A null content type or extension just
        /// fails its own comparison, so passing null for one checks only the other.
        /// </summary>
        public static bool TryGetFileType(string contentType, string extension, out FileType type)
        {
            extension = GetTrimmedExtension(extension);
            type = null;
            if (type == null)
            {
                type = MEDIA_FILES.FirstOrDefault(f => f.ContentType.Equals(contentType, StringComparison.OrdinalIgnoreCase));
            }
            if (type == null)
            {
                type = MEDIA_FILES.FirstOrDefault(f => f.Extension.Equals(extension, StringComparison.OrdinalIgnoreCase));
            }
            return type != null;
        }

        /// <summary>
        /// Returns basePath unchanged if no file exists there. Otherwise it inserts -2, -3 and so
        /// on before the extension until a name is unused: "out/photo.png" becomes
        /// "out/photo-2.png", then "out/photo-3.png". Each candidate is built from basePath, so
        /// suffixes never stack, and nothing is created.
        /// </summary>
        public static string GetDeduplicatedPath(string basePath)
        {
            var ext = Path.GetExtension(basePath);
            var result = basePath;

            // Numbering starts at 2, so the unsuffixed path counts as the first copy.
            var count = 2;
            while (File.Exists(result))
            {
                // Cuts ext's length off the end of basePath and places the counter between the
                // stem and the extension.
                result = $"{basePath.Substring(0, basePath.Length - ext.Length)}-{count}{ext}";
                count++;
            }

            return result;
        }

        /// <summary>
        /// Lowercases the input and strips every leading dot, so ".PNG" and "png" both become
        /// "png". Null stays null and then matches no entry.
        /// </summary>
        private static string GetTrimmedExtension(string extension)
        {
            return extension?.ToLowerInvariant().TrimStart('.');
        }
    }
}
