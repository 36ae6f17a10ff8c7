/*
 * Carries one WhatsApp attachment row as public fields and copies part of it into a
 * BaseWhatsappMsgAttachmentRecord through Fill. A negative create time marks the record invalid,
 * but the time is still converted from its absolute value.
 */
using System;
using System.Reflection;

using ZALRELIN.Device;
using ZALRELIN.Device.Base;

namespace JALNERO.SocialApp.WhatsApp.Android
{
    class WhatsappAttachment
    {
        [Obfuscation]
        public int id;
        [Obfuscation]
        public long filesize;
        [Obfuscation]
        public int origin;
        [Obfuscation]
        public int duration;
        [Obfuscation]
        public long createtime;
        [Obfuscation]
        public string authorname;
        [Obfuscation]
        public string attachmentpath;
        [Obfuscation]
        public string attachmenturl;
        [Obfuscation]
        public string title;
        [Obfuscation]
        public string thumb_image;
        [Obfuscation]
        public byte[] raw_data;
        [Obfuscation]
        public string path2;
        [Obfuscation]
        public byte[] thumbnail;
        [Obfuscation]
        public double latitude;
        [Obfuscation]
        public double longitude;
        [Obfuscation]
        public int msgtype;
        [Obfuscation]
        public string chat_id;

        public void Fill(BaseWhatsappMsgAttachmentRecord record)
        {
            record.id = this.id;
            record.msgid = id;
            record.fileSize = filesize;
            record.path = StringUtils.TrimAfter(this.attachmentpath, '\0');
            record.attachmenturl = this.attachmenturl;
            record.authorname = this.authorname;

            // Example: a createtime of -5000 sets the state to Invalid, and the next conversion
            // still uses 5000, so the item keeps a readable time.
            if (this.createtime < 0)
            {
                record.RecoveryState = RecoveryDataItemState.Invalid;
            }

            record.createTime = DateTimeUtils.DateTimeFrom1970M(Math.Abs(this.createtime));
            // duration counts whole seconds, so 90 gives a span of one minute thirty.
            record.duration = TimeSpan.FromSeconds(this.duration);

            // A thumbnail object is built only for non-empty bytes; null or zero-length data
            // leaves thumbnaildata as it was.
            if (this.raw_data != null && this.raw_data.Length > 0)
                record.thumbnaildata = new BaseThumbnailImage(this.raw_data);
        }
    }//class
}//namespace
