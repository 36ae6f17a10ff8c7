// Stand-in for the missing device library: the records and helpers of ZALRELIN.Device.Base that
// the WhatsApp sources use, and no others.
using System;
using System.Collections.Generic;
using ZALRELIN.Common;

namespace ZALRELIN.Device.Base
{
    #region Records

    /// <summary>
    /// One chat. Records compare by reference, since the loaders key dictionaries by them.
    /// </summary>
    public class BaseWhatsappMsgThreadRecord
    {
        public int id;
        public int flag;
        public int groupid;
        public int lastmsgid;
        public int unreadcount;
        public bool hidden;
        public string chatName;
        public string contactuid;
        public string contactwhatsappid;
        public string snippet;
        public DateTime time;
        public SmsChatType chatType;
        public RecoveryDataItemState RecoveryState;
        public BaseThumbnailImage chatIcon;
        public MsgNumberList numberInfos = new MsgNumberList();
    }

    public class BaseWhatsappMessageRecord
    {
        public int id;
        public int docid;
        public int flag;
        public int parentmsgid;
        public int sort;
        public bool isfromme;
        public bool read;
        public string number;
        public string contactName;
        public string tonumber;
        public string toname;
        public string stanzaid;
        public string text;
        public DateTime time;
        public MsgType msgType;
        public MsgNoticeType noticeType;
        public SmsSendState sendstate;
        public RecoveryDataItemState RecoveryState;
    }

    public class BaseWhatsappMsgAttachmentRecord
    {
        public int id;
        public int msgid;
        public long fileSize;
        public double latitude;
        public double longitude;
        public string path;
        public string localpath;
        public string localthumb;
        public string thumbpath;
        public string previewPath;
        public string attachmenturl;
        public string authorname;
        public string fileName;
        public string title;
        public string extension;
        public string mimeType;
        public string vcardname;
        public DateTime createTime;
        public DateTime modifiedTime;
        public TimeSpan duration;
        public MediaType mediaType;
        public StoreMedium storeMedium;
        public RecoveryDataItemState RecoveryState;
        public BaseThumbnailImage thumbnaildata;
        public BaseAttachmentData data;

        /// <summary>
        /// Fills the file name, extension, MIME type and media type from a device path such as
        /// "Media/WhatsApp Images/IMG-1.jpg". A null or empty path leaves them unset.
        /// </summary>
        public void From(string devicePath)
        {
            if (string.IsNullOrEmpty(devicePath))
            {
                return;
            }
            this.fileName = UnixPath.GetFileName(devicePath);
            this.extension = UnixPath.GetExtensionWithoutDot(devicePath);
            this.mimeType = MimeTypes.MimeTypeByExtension(this.extension);
            this.mediaType = MediaTypeHelper.MediaTypeByMimeType(this.mimeType);
        }
    }

    public class BaseWhatsappContactRecord
    {
        public int id;
        public int sortorder;
        public string fullname;
        public string familyname;
        public string uid;
        public string whatsappid;
        public string phonenumber;
        public string statetext;
        public string sortsectiontitle;
        public DateTime createstatetime;
    }

    public class BaseWhatsappContactItem<T>
    {
    }

    /// <summary>
    /// A chat that wraps its record.
    /// </summary>
    public abstract class BaseMsgThread<T>
    {
        protected BaseMsgThread(T record)
        {
            this.Record = record;
        }

        public T Record { get; protected set; }
    }

    /// <summary>
    /// Text of an attachment that has no file, such as a vCard.
    /// </summary>
    public class BaseAttachmentData : IAttachmentData
    {
        BaseAttachmentData(string text)
        {
            this.Text = text;
        }

        public string Text { get; private set; }

        /// <summary>
        /// Null for null or empty text.
        /// </summary>
        public static BaseAttachmentData From(string text)
        {
            return string.IsNullOrEmpty(text) ? null : new BaseAttachmentData(text);
        }
    }

    #endregion

    #region Numbers

    /// <summary>
    /// A chat member or sender: its jid, its phone number and its display name.
    /// </summary>
    public class MsgNumber
    {
        /// <summary>
        /// id is the contact's row in its database; nothing here reads it back.
        /// </summary>
        public MsgNumber(int id, string contactUid, string number, string name)
        {
            this.ContactUID = contactUid;
            this.Number = number;
            this.ContactName = name;
        }

        public MsgNumber(int id, string number, string name)
            : this(id, null, number, name)
        {
        }

        public string ContactUID { get; private set; }

        public string Number { get; private set; }

        public string ContactName { get; private set; }

        public BaseThumbnailImage HeadImage { get; set; }
    }

    /// <summary>
    /// The members of a chat. A null entry is kept as given.
    /// </summary>
    public class MsgNumberList : List<MsgNumber>
    {
    }

    #endregion

    #region Helpers

    public static class StringUtils
    {
        /// <summary>
        /// The text before the first c, or the whole text when it has no c; null stays null.
        /// </summary>
        public static string TrimAfter(string text, char c)
        {
            if (text == null)
            {
                return null;
            }
            int index = text.IndexOf(c);
            return index < 0 ? text : text.Substring(0, index);
        }
    }

    public static class DateTimeUtils
    {
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Milliseconds since 1970 (UTC) as local time.
        /// </summary>
        public static DateTime DateTimeFrom1970M(double milliseconds)
        {
            return Epoch.AddMilliseconds(milliseconds).ToLocalTime();
        }
    }

    #endregion
}
