// Stand-in for the missing device library: the path, hash and media-type helpers of
// ZALRELIN.Common that the WhatsApp sources use.
using System;
using System.Security.Cryptography;
using System.Text;
using ZALRELIN.Device;

namespace ZALRELIN.Common
{
    /// <summary>
    /// Paths as the phone writes them, with '/' between parts.
    /// </summary>
    public static class UnixPath
    {
        public static string Combine(string path1, string path2)
        {
            return path1.TrimEnd('/') + "/" + path2.TrimStart('/');
        }

        public static string GetFileName(string path)
        {
            return path == null ? null : path.Substring(path.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// "a/b.jpg" gives "jpg"; a name without '.' gives "".
        /// </summary>
        public static string GetExtensionWithoutDot(string path)
        {
            string name = GetFileName(path);
            if (name == null)
            {
                return null;
            }
            int index = name.LastIndexOf('.');
            return index < 0 ? string.Empty : name.Substring(index + 1);
        }
    }

    public static class HashHelper
    {
        /// <summary>
        /// Lowercase hex SHA-1 of the encoded text, as iOS backups name their files.
        /// </summary>
        public static string ComputeSHA1(string text, Encoding encoding)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in sha1.ComputeHash(encoding.GetBytes(text)))
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }

    public static class MimeTypes
    {
        /// <summary>
        /// The MIME type of an extension without its dot; null for none.
        /// </summary>
        public static string MimeTypeByExtension(string extension)
        {
            return string.IsNullOrEmpty(extension) ? null : System.Web.MimeMapping.GetMimeMapping("file." + extension);
        }
    }

    public static class MediaTypeHelper
    {
        public static MediaType MediaTypeByMimeType(string mimeType)
        {
            if (string.IsNullOrEmpty(mimeType))
            {
                return MediaType.None;
            }
            string mime = mimeType.ToLowerInvariant();
            if (mime.StartsWith("image/"))
            {
                return MediaType.Image;
            }
            if (mime.StartsWith("audio/"))
            {
                return MediaType.Audio;
            }
            if (mime.StartsWith("video/"))
            {
                return MediaType.Video;
            }
            if (mime.Contains("vcard"))
            {
                return MediaType.Contact;
            }
            if (mime == "application/pdf" || mime == "application/msword" || mime.StartsWith("application/vnd.ms-")
                || mime.StartsWith("application/vnd.openxmlformats-officedocument."))
            {
                return MediaType.Document;
            }
            return MediaType.None;
        }

        public static MediaType MediaTypeByExtension(string extension)
        {
            if (string.Equals(extension, "apk", StringComparison.OrdinalIgnoreCase))
            {
                return MediaType.APK;
            }
            return MediaTypeByMimeType(MimeTypes.MimeTypeByExtension(extension));
        }

        public static MediaType MediaTypeByFileName(string fileName)
        {
            return MediaTypeByExtension(UnixPath.GetExtensionWithoutDot(fileName));
        }
    }
}
