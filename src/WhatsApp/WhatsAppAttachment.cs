/*
 * Wraps message attachment records for the device-data interfaces. WhatsAppAttachmentList is an
 * unlocked list of WhatsAppAttachment objects, owned by either a message item or a manager, that
 * never holds the same object twice. Each WhatsAppAttachment exposes its
 * BaseWhatsappMsgAttachmentRecord read-only except for Title, and serves content from the local
 * file or, failing that, from the record's thumbnail data. For thumbnails, pictures try the full
 * image first and other media try the embedded thumbnail first, with GetMimeType choosing the MIME
 * type. Editing, saving and recovery members throw NotSupportedException.
 */
namespace JALNERO.SocialApp.WhatsApp
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;
    using ZALRELIN.Common.Data;
    using ZALRELIN.Device;
    using ZALRELIN.Device.Base;
    using JALNERO.SocialApp.WhatsApp.IOS;

    public class WhatsAppAttachmentList : IWhatsappAttachmentList, IAttachmentList, IMobileList<IAttachment>, ICollection, IEnumerable, IDataItemList, IDisposable
    {
        /// <summary>
        /// Set only by the message-item constructor; null when the list was built for a manager.
        /// </summary>
        private WhatsAppMsgItem msgItem;
        List<WhatsAppAttachment> list;
        /// <summary>
        /// Set only by the manager constructor; null otherwise.
        /// </summary>
        private WhatsAppManager manager;
        public WhatsAppAttachmentList(WhatsAppMsgItem msgItem)
        {
            this.msgItem = msgItem;
            this.list = new List<WhatsAppAttachment>();
        }

        public WhatsAppAttachmentList(WhatsAppManager owner)
        {
            manager = owner;
            this.list = new List<WhatsAppAttachment>();
        }

        /// <summary>
        /// Clears and drops the backing list. Clear is the only member that checks for a null list,
        /// so Count, Find, Add and the indexer throw NullReferenceException after Dispose, and
        /// SyncRoot returns null.
        /// </summary>
        public void Dispose()
        {
            this.Disposing(true);
        }

        void Disposing(bool dispose)
        {
            if (this.list != null)
            {
                this.list.Clear();
                this.list = null;
            }
        }

        internal WhatsAppMsgItem Owner
        {
            get
            {
                return this.msgItem;
            }
        }

        internal WhatsAppManager Manager
        {
            get
            {
                return manager;
            }
        }

        /// <summary>
        /// Skips an item already held. WhatsAppAttachment does not override Equals, so the check
        /// compares references and scans the whole list.
        /// </summary>
        public void Add(WhatsAppAttachment item)
        {
            if (!this.list.Contains(item))
            {
                this.list.Add(item);
            }
        }

        public IAttachment Add(string title, string fileName, string mimeType, MediaType mediaType)
        {
            return null;
        }

        /// <summary>
        /// Linear search that returns the first attachment whose record id matches, or null. The
        /// unboxing cast needs id to be a boxed int: a null id throws NullReferenceException and
        /// any other type throws InvalidCastException.
        /// </summary>
        public IAttachment Find(object id)
        {
            foreach (WhatsAppAttachment attachment in this.list)
            {
                if (attachment.Id == (int)id)
                {
                    return attachment;
                }
            }
            return null;
        }

        public void Clear()
        {
            if (this.list != null)
            {
                this.list.Clear();
            }
        }

        /// <summary>
        /// Returns false, without touching the list, for null or for any IAttachment that is not a
        /// WhatsAppAttachment.
        /// </summary>
        public bool Remove(IAttachment item)
        {
            WhatsAppAttachment attachment = item as WhatsAppAttachment;
            return attachment != null && this.list.Remove(attachment);
        }

        public void RemoveAt(int index)
        {
            this.list.RemoveAt(index);
        }

        public IAttachment this[int index]
        {
            get
            {
                return this.list[index];
            }
        }

        #region ICollection Member
        public void CopyTo(Array array, int index)
        {
            (this.list as ICollection).CopyTo(array, index);
        }

        public int Count
        {
            get
            {
                return this.list.Count;
            }
        }

        /// <summary>
        /// No method here locks, so callers sharing the list across threads must lock SyncRoot
        /// themselves.
        /// </summary>
        public bool IsSynchronized
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the backing list object itself, which is null after Dispose.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                return this.list;
            }
        }
        #endregion

        public IEnumerator GetEnumerator()
        {
            return this.list.GetEnumerator();
        }

        public event DataItemChangeEventHandler ItemChanged;
        public event DataItemChangeEventHandler ItemChanging;
        public event DataItemCommitEventHandler ItemCommited;
        public event DataItemCommitEventHandler ItemCommiting;

        public bool Modified
        {
            get { throw new NotSupportedException(); }
        }

        public void RejectChanges()
        {
            throw new NotSupportedException();
        }
    }

    public class WhatsAppAttachment : IWhatsappAttachment, IAttachment2, IAttachment, IFileMedia, IBaseMedia, IRenamableTitledObject, ITitledObject, ITimeObject, IDataItem, IRecoveryDataItem, IMobileItemSync, IThumbnailMedia, IObjectIdKeyDataItem, IThumbnailImage, IDisposable
    {
        private WhatsAppMsgItem owner;
        private BaseWhatsappMsgAttachmentRecord record;
        private int chatId;
        /// <summary>
        /// Takes the chat id from owner.Owner, so neither owner nor its Owner may be null.
        /// </summary>
        public WhatsAppAttachment(WhatsAppMsgItem owner, BaseWhatsappMsgAttachmentRecord record)
        {
            this.owner = owner;
            this.record = record;
            this.StoreMedium = StoreMedium.File;
            this.chatId = owner.Owner.Id;
        }

        /// <summary>
        /// For attachments not tied to a message item: Owner stays null and the chat id comes from
        /// threadId.
        /// </summary>
        public WhatsAppAttachment(int threadId, BaseWhatsappMsgAttachmentRecord record)
        {
            this.chatId = threadId;
            this.record = record;
            this.StoreMedium = StoreMedium.File;
        }

        internal WhatsAppMsgItem Owner
        {
            get
            {
                return this.owner;
            }
        }

        public BaseWhatsappMsgAttachmentRecord Record
        {
            get
            {
                return this.record;
            }
        }
        #region IWhatsappAttachment Member
        /// <summary>
        /// The record id, which Find compares against.
        /// </summary>
        public int Id
        {
            get
            {
                return this.record.id;
            }
        }

        public int MsgId
        {
            get
            {
                return this.record.msgid;
            }
        }

        /// <summary>
        /// Only code in this assembly can set it; null until then.
        /// </summary>
        public MsgNumber Sender { get; internal set; }

        public int ThreadId
        {
            get
            {
                return this.chatId;
            }
        }

        internal string Caption { get; set; }

        public CheckState CheckState
        {
            get;
            set;
        }

        /// <summary>
        /// Always File, because only the constructors call the private setter.
        /// </summary>
        public StoreMedium StoreMedium
        {
            get;
            private set;
        }

        public MediaType MediaType
        {
            get
            {
                return record.mediaType;
            }
        }

        public string PreviewPath
        {
            get
            {
                return record.previewPath;
            }
        }

        public IAttachmentData Data
        {
            get
            {
                return record.data;
            }
        }

        public TimeSpan Duration
        {
            get
            {
                return record.duration;
            }
        }

        public MediaAttributes Attributes
        {
            get
            {
                return MediaAttributes.None;
            }
        }

        public string Extension
        {
            get
            {
                return this.record.extension;
            }
        }

        public string FileName
        {
            get
            {
                return this.record.fileName;
            }
        }

        public string Path
        {
            get
            {
                return this.record.path;
            }
        }

        public string MimeType
        {
            get
            {
                return this.record.mimeType;
            }
        }

        public long Size
        {
            get
            {
                return this.record.fileSize;
            }
        }

        /// <summary>
        /// The only writable property; the setter writes straight into the record.
        /// </summary>
        public string Title
        {
            get
            {
                return this.record.title;
            }
            set
            {
                this.record.title = value;
            }
        }

        public DateTime AddedTime
        {
            get
            {
                return this.record.createTime;
            }
        }

        public DateTime ModifiedTime
        {
            get
            {
                return this.record.modifiedTime;
            }
        }

        /// <summary>
        /// The same record id boxed as object, matching the int cast that Find performs.
        /// </summary>
        object IObjectIdKeyDataItem.Id
        {
            get
            {
                return this.record.id;
            }
        }
        #endregion

        /// <summary>
        /// Prefers the file at localpath and passes the record's own MIME type. Without that file
        /// it falls back to the record's thumbnail data at 100 by 100. With neither, it traces a
        /// message and returns null, so callers must handle a null task.
        /// </summary>
        public IAsyncTask Get(IFileConsumer storage, SyncCompletedHandler completed, object userState)
        {
            if (File.Exists(Record.localpath))
            {
                return new FileMediaHelper(Record.localpath, this.Record.mimeType).Get(storage, completed, userState);
            }
            if (record.thumbnaildata != null)
                return record.thumbnaildata.GetThumbnail(storage, new Size(100,100), completed, userState);
            if (!string.IsNullOrEmpty(record.title))
                Trace.WriteLine(record.title + " no file.");
            else
                Trace.WriteLine("one file get failed, no file found.");
            return null;
        }

        /// <summary>
        /// Always opens localpath, with no existence check and no fallback to thumbnail data,
        /// unlike Get.
        /// </summary>
        public Stream Open(FileStreamAccess mode, FileOptions options)
        {
            return new FileMediaHelper(Record.localpath, this.Record.mimeType).Open(mode, options);
        }
        #region IDataItem Member
        /// <summary>
        /// OriginalRecord and Record return the same object, so there is no separate unchanged copy
        /// to compare against.
        /// </summary>
        object IDataItem.OriginalRecord
        {
            get { return this.record; }
        }

        object IDataItem.Record
        {
            get { return this.record; }
        }
        #endregion

        /// <summary>
        /// Returns a task from the first source that exists, without checking whether that source
        /// can yield an image. Images try the original file, then the thumbnail file, then the
        /// embedded thumbnail data. Other media try the embedded data, then the thumbnail file,
        /// then the media file itself. Thumbnail files are always read as image/jpg; the media
        /// file's type comes from GetMimeType. Null means no source was found.
        /// </summary>
        public IAsyncTask GetThumbnail(IFileConsumer storage, Size resolution, SyncCompletedHandler completed, object userState)
        {
            if (this.record.mediaType == MediaType.Image)
            {
                if (File.Exists(Record.localpath))
                {
                    return new FileMediaHelper(this.record.localpath, GetMimeType(this.record.mediaType, this.record.mimeType, this.record.path)).GetThumbnail(storage, resolution, completed, userState);
                }
                if (File.Exists(Record.localthumb))
                {
                    return new FileMediaHelper(this.record.localthumb, GetMimeType(MediaType.Image)).GetThumbnail(storage, resolution, completed, userState);
                }
                if (record.thumbnaildata != null)
                    return record.thumbnaildata.GetThumbnail(storage, resolution, completed, userState);
            }
            else
            {
                if (record.thumbnaildata != null)
                    return record.thumbnaildata.GetThumbnail(storage, resolution, completed, userState);
                if (File.Exists(Record.localthumb))
                {
                    return new FileMediaHelper(this.record.localthumb, GetMimeType(MediaType.Image)).GetThumbnail(storage, resolution, completed, userState);
                }
                if (File.Exists(Record.localpath))
                {
                    // Files with extension opus or webp are never handed to FileMediaHelper here.
                    // The test is case-sensitive and expects no leading dot, so "OPUS" would not
                    // match.
                    if (this.record.extension == "opus" || this.record.extension == "webp")
                        return null;
                    return new FileMediaHelper(this.record.localpath, GetMimeType(this.record.mediaType, this.record.mimeType, this.record.path)).GetThumbnail(storage, resolution, completed, userState);
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same source order as GetThumbnail, but runs synchronously and moves on to the
        /// next source whenever one yields a null image. Any exception is traced, and the image
        /// found so far, usually null, is returned.
        /// </summary>
        public Image GetThumbnailImage(Size resolution)
        {
            Image image = null;
            try
            {
                if (record.mediaType == MediaType.Image)
                {
                    if (File.Exists(record.localpath))
                    {
                        image = new FileMediaHelper(record.localpath, GetMimeType(MediaType.Image)).GetThumbnailImage(resolution);
                    }
                    if (image == null && File.Exists(record.localthumb))
                    {
                        image = new FileMediaHelper(record.localthumb, GetMimeType(MediaType.Image)).GetThumbnailImage(resolution);
                    }
                    if (image == null && record.thumbnaildata != null)
                        image = record.thumbnaildata.GetThumbnailImage(resolution);
                }
                else
                {
                    if (record.thumbnaildata != null)
                        image = record.thumbnaildata.GetThumbnailImage(resolution);
                    if (image == null && File.Exists(record.localthumb))
                    {
                        image = new FileMediaHelper(record.localthumb, GetMimeType(MediaType.Image)).GetThumbnailImage(resolution);
                    }
                    if (image == null && File.Exists(record.localpath))
                    {
                        if (record.extension != "opus" && record.extension != "webp")
                            image = new FileMediaHelper(record.localpath, GetMimeType(record.mediaType, record.mimeType, record.path)).GetThumbnailImage(resolution);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
            return image;
        }

        /// <summary>
        /// Image always gives "image/jpg" and Audio "audio/mp3", ignoring mimeType. Any other
        /// non-video type is traced and then returns mimeType if set, else "video/mp4". For Video,
        /// a set mimeType wins. Otherwise the path's extension without its dot is used, defaulting
        /// to mp4: "clip.MOV" gives "video/quicktime", "clip.mkv" gives "video/mkv", "clip.MP4"
        /// keeps its case as "video/MP4", and no path gives "video/mp4".
        /// </summary>
        private string GetMimeType(MediaType type, string mimeType = "", string path = "")
        {
            if (type == MediaType.Image)
            {
                return "image/jpg";
            }
            if (type == MediaType.Audio)
            {
                return "audio/mp3";
            }
            if (type != MediaType.Video)
            {
                Trace.WriteLine("invalid file type: " + mimeType + "_" + path);
            }
            try
            {
                if (!string.IsNullOrEmpty(mimeType))
                {
                    return mimeType;
                }
                string ext = string.Empty;
                if (!string.IsNullOrEmpty(path))
                {
                    ext = System.IO.Path.GetExtension(path).TrimStart('.');
                }
                if (type == MediaType.Video)
                {
                    if (string.IsNullOrEmpty(ext) || ext == ".")
                    {
                        ext = "mp4";
                    }
                    if (ext.ToLower() == "mov")
                    {
                        return "video/quicktime";
                    }
                    return "video/" + ext;
                }
            }
            catch (Exception exception)
            {
                // A failure while reading the extension falls through to the "video/mp4" default.
                Trace.WriteLine(exception.Message, "GetMimeType-wamr");
            }
            return "video/mp4";
        }

        public IAsyncTask SetThumbnail(IFileProvider source, SyncCompletedHandler completed, object userState)
        {
            throw new NotSupportedException();
        }

        public IAsyncTask Save(SyncItemCompletedHandler completed, object userState)
        {
            throw new NotSupportedException();
        }

        public void RejectChanges()
        {
            throw new NotSupportedException();
        }

        public void SetModified()
        {
            throw new NotSupportedException();
        }

        public void Recover()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// One of the few data-item members that works; it reads straight from the record.
        /// </summary>
        public RecoveryDataItemState RecoveryState
        {
            get { return this.record.RecoveryState; }
        }

        public IAsyncTask Put(IFileProvider source, SyncCompletedHandler completed, object userState)
        {
            throw new NotSupportedException();
        }

        public void AcceptChanges()
        {
            throw new NotSupportedException();
        }

        public void Attach(IDataItemListInternal owner)
        {
            throw new NotSupportedException();
        }

        public void BeginEdit()
        {
            throw new NotSupportedException();
        }

        public void CancelEdit()
        {
            throw new NotSupportedException();
        }

        public void Delete()
        {
            throw new NotSupportedException();
        }

        public void Detach()
        {
            throw new NotSupportedException();
        }

        public void EndEdit()
        {
            throw new NotSupportedException();
        }

        public DataItemState ItemState
        {
            get { throw new NotSupportedException(); }
        }

        public bool Modified
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Clears localpath and thumbnaildata on the record before dropping it, so anyone else
        /// holding the same record sees those fields cleared. Most properties of this object throw
        /// NullReferenceException afterwards.
        /// </summary>
        public void Dispose()
        {
            this.Disposing(true);
        }

        void Disposing(bool dispose)
        {
            if (this.record != null)
            {
                this.record.localpath = null;
                this.record.thumbnaildata = null;
                this.record = null;
            }
        }
    }
}
