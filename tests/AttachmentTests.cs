/*
 * Tests that attachments hand over their file content, mime type and thumbnails, on the Android
 * backup from AndroidTests.NewBackup and the iOS backup from IosTests.NewBackup. Each test loads
 * the chat list, then one chat's messages, and collects their attachments in message order.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;
using ZALRELIN.Device;

namespace JALNERO.SocialApp.WhatsApp.Tests
{
    public class AttachmentTests
    {
        /// <summary>
        /// Keeps what the attachment hands over.
        /// </summary>
        class Consumer : IFileConsumer
        {
            public byte[] Content;
            public string MimeType;

            public void Accept(Stream content, string mimeType)
            {
                // Accept copies the stream out so its bytes can still be checked after Get has
                // completed.
                MemoryStream copy = new MemoryStream();
                content.CopyTo(copy);
                this.Content = copy.ToArray();
                this.MimeType = mimeType;
            }
        }

        static Consumer Get(WhatsAppAttachment attachment)
        {
            Consumer consumer = new Consumer();
            // A null Error shows the load ended without failure; the consumer is then returned so
            // its content and mime type can be checked.
            Assert.Null(Backup.Run(c => attachment.Get(consumer, c, null)).Error);
            return consumer;
        }

        static WhatsAppAttachment[] Attachments(WhatsAppThread thread)
        {
            Backup.Run(c => thread.Items.Load(c, null));
            return Backup.Messages(thread.Items).SelectMany(m => m.Attachments.Cast<WhatsAppAttachment>()).ToArray();
        }

        [Fact]
        public void AndroidAttachmentGivesItsFileOrElseItsEmbeddedThumbnail()
        {
            string dir = AndroidTests.NewBackup();
            WhatsAppManager manager = Backup.LoadThreads(false, dir);
            WhatsAppAttachment image = Attachments((WhatsAppThread)manager.Threads.Find(1)).Single();
            // The first attachment in the group chat is AUD-1.opus, an audio file with no
            // thumbnail.
            WhatsAppAttachment audio = Attachments((WhatsAppThread)manager.Threads.Find(2)).First();
            byte[] file = File.ReadAllBytes(Path.Combine(dir, "Media", "IMG-1.jpg"));

            Consumer got = Get(image);
            Assert.Equal(file, got.Content);
            Assert.Equal("image/jpeg", got.MimeType);
            using (Stream stream = image.Open(FileStreamAccess.Read, FileOptions.None))
            {
                Assert.Equal(file.Length, stream.Length);
            }
            // The 64 by 32 image, fitted into 16 by 16, keeps its 2:1 ratio, which gives 16 by 8.
            Assert.Equal(new Size(16, 8), image.GetThumbnailImage(new Size(16, 16)).Size);
            Consumer thumbnail = new Consumer();
            Backup.Run(c => image.GetThumbnail(thumbnail, new Size(16, 16), c, null));
            Assert.Equal("image/jpeg", thumbnail.MimeType);
            Assert.Equal(new Size(16, 8), Image.FromStream(new MemoryStream(thumbnail.Content)).Size);
            // An audio attachment gives no thumbnail image, and GetThumbnail returns null instead
            // of a task.
            Assert.Null(audio.GetThumbnailImage(new Size(16, 16)));
            Assert.Null(audio.GetThumbnail(new Consumer(), new Size(16, 16), null, null));

            File.Delete(Path.Combine(dir, "Media", "IMG-1.jpg"));
            // With the media file deleted, Get still succeeds and hands over a 100 by 50 image,
            // and the thumbnail stays 16 by 8.
            Assert.Equal(new Size(100, 50), Image.FromStream(new MemoryStream(Get(image).Content)).Size);
            Assert.Equal(new Size(16, 8), image.GetThumbnailImage(new Size(16, 16)).Size);
        }

        [Fact]
        public void IosVideoThumbnailComesFromItsThumbnailFile()
        {
            WhatsAppManager manager = Backup.LoadThreads(true, IosTests.NewBackup());
            WhatsAppAttachment[] attachments = Attachments((WhatsAppThread)manager.Threads.Find(1));
            WhatsAppAttachment image = attachments[0], video = attachments[1];

            Assert.Equal(new Size(64, 32), Image.FromStream(new MemoryStream(Get(image).Content)).Size);
            // The video's thumbnail comes from its 30 by 60 .thumb file, fitted into 20 by 20 as
            // 10 by 20. No .mp4 file is written for it, and Get returns null.
            Assert.Equal(new Size(10, 20), video.GetThumbnailImage(new Size(20, 20)).Size);
            Assert.Null(video.Get(new Consumer(), null, null));
        }
    }
}
