// Stand-in for the missing device library: thumbnails and media files of ZALRELIN.Device.Base,
// decoded with System.Drawing.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ZALRELIN.Device.Base
{
    /// <summary>
    /// A thumbnail held as image bytes or as an image file.
    /// </summary>
    public class BaseThumbnailImage
    {
        byte[] data;
        string filePath;

        public BaseThumbnailImage(byte[] data)
        {
            this.data = data;
        }

        /// <summary>
        /// The image is read from the file when it is asked for; its type comes from its content,
        /// whatever mimeType says.
        /// </summary>
        public BaseThumbnailImage(string filePath, string mimeType)
        {
            this.filePath = filePath;
        }

        public BaseThumbnailImage(BaseThumbnailImage copy)
        {
            this.data = copy.data;
            this.filePath = copy.filePath;
        }

        /// <summary>
        /// The image scaled to fit in size, keeping its proportions; null when it can't be decoded.
        /// </summary>
        public Image GetThumbnailImage(Size size)
        {
            try
            {
                byte[] bytes = this.data ?? File.ReadAllBytes(this.filePath);
                using (MemoryStream stream = new MemoryStream(bytes))
                using (Image image = Image.FromStream(stream))
                {
                    double scale = Math.Min((double)size.Width / image.Width, (double)size.Height / image.Height);
                    int width = Math.Max(1, (int)(image.Width * scale));
                    int height = Math.Max(1, (int)(image.Height * scale));
                    return new Bitmap(image, width, height);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message, "GetThumbnailImage");
                return null;
            }
        }

        /// <summary>
        /// Hands the thumbnail to the consumer as a JPEG in a task; the task fails when the image
        /// can't be decoded.
        /// </summary>
        public IAsyncTask GetThumbnail(IFileConsumer consumer, Size size, SyncCompletedHandler completed, object userState)
        {
            return ActionTask.Run(delegate
            {
                using (Image image = this.GetThumbnailImage(size))
                {
                    if (image == null)
                    {
                        throw new InvalidDataException("No image to make a thumbnail of.");
                    }
                    using (MemoryStream stream = new MemoryStream())
                    {
                        image.Save(stream, ImageFormat.Jpeg);
                        stream.Position = 0;
                        consumer.Accept(stream, "image/jpeg");
                    }
                }
            }, completed, userState);
        }
    }

    /// <summary>
    /// A media file in the backup with its MIME type.
    /// </summary>
    public class FileMediaHelper
    {
        string path;
        string mimeType;

        public FileMediaHelper(string path, string mimeType)
        {
            this.path = path;
            this.mimeType = mimeType;
        }

        /// <summary>
        /// Hands the file to the consumer in a task.
        /// </summary>
        public IAsyncTask Get(IFileConsumer consumer, SyncCompletedHandler completed, object userState)
        {
            return ActionTask.Run(delegate
            {
                using (Stream stream = this.Open(FileStreamAccess.Read, FileOptions.None))
                {
                    consumer.Accept(stream, this.mimeType);
                }
            }, completed, userState);
        }

        public Stream Open(FileStreamAccess mode, FileOptions options)
        {
            return new FileStream(this.path, FileMode.Open, (FileAccess)mode, FileShare.Read, 4096, options);
        }

        /// <summary>
        /// Only image files give a thumbnail here: null for other types.
        /// </summary>
        public IAsyncTask GetThumbnail(IFileConsumer consumer, Size size, SyncCompletedHandler completed, object userState)
        {
            return this.IsImage ? new BaseThumbnailImage(this.path, this.mimeType).GetThumbnail(consumer, size, completed, userState) : null;
        }

        public Image GetThumbnailImage(Size size)
        {
            return this.IsImage ? new BaseThumbnailImage(this.path, this.mimeType).GetThumbnailImage(size) : null;
        }

        bool IsImage
        {
            get { return this.mimeType != null && this.mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase); }
        }
    }
}
