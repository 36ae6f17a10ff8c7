using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Data.SQLite;
using System.Globalization;
using System.Threading;

using System.IO;
using System.Reflection;

using System.Windows.Forms;
using System.Drawing;

using ZALRELIN.Common;
using ZALRELIN.Device;
using ZALRELIN.Device.Base;

namespace JALNERO.SocialApp.WhatsApp.IOS
{
    /// <summary>
    /// 后台异步任务用于从iOS备份中加载WhatsApp联系人列表
    /// </summary>
    internal sealed class LoadiOSWhatsAppThreadListTask : AsyncTask
    {
        private WhatsAppThreadList owner;
        private WhatsAppDAL whatsAppDAL;

        public LoadiOSWhatsAppThreadListTask(WhatsAppThreadList owner, SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.owner = owner;
        }

        protected override bool OnWork(object workUserState)
        {
            return LoadWhatsapp();
        }

        private bool LoadWhatsapp()
        {
            owner.Owner.MsgCount = 0;

            owner.Owner.ListClear();

            owner.SyncState = SyncState.Loading;
            using (WhatsAppDAL dal = new WhatsAppDAL(owner.Owner.BackupDirWithUDID, owner.Owner.IsWABusiness))
            {
                if (!dal.Exists)
                {
                    owner.SyncState = SyncState.Failed;
                    return false;
                }
                whatsAppDAL = dal;
                try
                {
                    dal.LoadContacts(owner.Owner.CurrentAccount);
                    OnProgress(5);
                    if (IsCancelled)
                    {
                        owner.SyncState = SyncState.Failed;
                        return false;
                    }
                    List<BaseWhatsappMsgThreadRecord> chatList = dal.GetThreads();
                    int total = chatList.Count;
                    int k = 0;
                    foreach (BaseWhatsappMsgThreadRecord record in chatList)
                    {
                        ++k;
                        if (IsCancelled)
                        {
                            owner.SyncState = SyncState.Failed;
                            return false;
                        }
                        try
                        {
                            WhatsAppThread thread = new WhatsAppThread(owner.Owner, record);
                            int itemCount = dal.GetMsgCount(thread.Id);
                            thread.Items.Count = itemCount;
                            owner.Owner.MsgCount += itemCount;
                            owner.Add(thread);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(string.Format("iOS ChatName: {0}, Id: {1} ", record.chatName, record.id));
                            Trace.WriteLine("iOSThread GetMsgCount error: " + ex.Message);
                        }
                        OnProgress(5 + k * 80 / total);
                    }
                    if (!IsCancelled && owner.Count > 0)
                    {
                        owner.Owner.StarredMsgList.Count = dal.GetStarredMsgCount();
                        OnProgress(88);
                        owner.Owner.Attachments.Count = dal.GetAttachmentTotalCountByKind(AttachmentKind.All);
                        OnProgress(90);
                        owner.Owner.PhotoAttachments.Count = dal.GetAttachmentTotalCountByKind(AttachmentKind.Photo);
                        OnProgress(92);
                        owner.Owner.AudioAttachments.Count = dal.GetAttachmentTotalCountByKind(AttachmentKind.Audio);
                        OnProgress(94);
                        owner.Owner.VideoAttachments.Count = dal.GetAttachmentTotalCountByKind(AttachmentKind.Video);
                        OnProgress(96);
                        if (IsCancelled)
                        {
                            owner.SyncState = SyncState.Failed;
                            return false;
                        }
                        owner.Owner.OthersAttachments.Count = dal.GetAttachmentTotalCountByKind(AttachmentKind.Others);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.StackTrace, "LoadiOSWAB");
                    owner.SyncState = SyncState.Failed;
                    return false;
                }
                owner.SyncState = SyncState.Sucess;
            }
            whatsAppDAL = null;
            return true;
        }

        public override void Cancel()
        {
            try
            {
                base.Cancel();
                if (whatsAppDAL != null)
                {
                    whatsAppDAL.Cancel();
                }
            }
            catch
            {

            }
        }
    }

    /// <summary>
    /// 后台异步任务用于从iOS备份中加载WhatsApp联系人消息列表
    /// </summary>
    internal class LoadiOSWhatsAppMsgListTask : AsyncTask
    {
        private WhatsAppThread thread;

        public LoadiOSWhatsAppMsgListTask(WhatsAppThread thread, SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.thread = thread;
        }

        protected override bool OnWork(object workUserState)
        {
            LoadMsgList();

            return !IsCancelled && this.thread.Items.SyncState != SyncState.Failed;
        }

        private void LoadMsgList()
        {
            if (this.thread.Items.SyncState == SyncState.Loading && this.thread.LoadTask != null)
            {
                ISyncTaskEvents loadTask = this.thread.LoadTask;
                loadTask.ProgressChanged += new ProgressChangedEventHandler(LoadTask_ProgressChanged);
                while (this.thread.Items.SyncState == SyncState.Loading && !IsCancelled)
                {
                    Thread.Sleep(1000);
                }
                loadTask.ProgressChanged -= new ProgressChangedEventHandler(LoadTask_ProgressChanged);
                return;
            }

            this.thread.Items.SyncState = SyncState.Loading;

            this.thread.LoadTask = this;

            this.thread.Items.Clear();

            using (WhatsAppDAL dal = new WhatsAppDAL(this.thread.Owner.BackupDirWithUDID, this.thread.Owner.IsWABusiness))
            {
                if (!dal.Exists)
                {
                    this.thread.Items.SyncState = SyncState.Failed;
                    this.thread.LoadTask = null;
                    return;
                }
                try
                {

                    Dictionary<BaseWhatsappMessageRecord, int> records = dal.GetItems(this.thread);
                    int total = records.Count;
                    int k = 0;
                    foreach (KeyValuePair<BaseWhatsappMessageRecord, int> kpair in records)
                    {
                        k++;
                        if (IsCancelled)
                            break;

                        WhatsAppMsgItem item = new WhatsAppMsgItem(this.thread, kpair.Key);
                        if (kpair.Value != 0)
                        {
                            foreach (int attachId in dal.GetAttachmentIdList(item))
                            {
                                if (IsCancelled)
                                    break;

                                string caption = string.Empty;
                                WhatsAppAttachment attach = GetAttachment(attachId, kpair.Key.msgType, dal, ref caption);
                                if (attach != null)
                                {
                                    item.Attachments.Add(attach);
                                    item.Body += caption;
                                }
                                else
                                {
                                    Trace.WriteLine("find ios attach is null: " + attachId);
                                }
                            }
                        }
                        this.thread.Items.Add(item);
                        OnProgress((k * 100) / total);
                    }
                
                this.thread.Items.SyncState = IsCancelled ? SyncState.Failed : SyncState.Sucess;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.StackTrace, "LoadiOSWAB");
                    this.thread.Items.SyncState = SyncState.Failed;
                }
                this.thread.LoadTask = null;
            }
        }

        private WhatsAppAttachment GetAttachment(int id, MsgType msgType, WhatsAppDAL dal, ref string caption)
        {
            Dictionary<int, WhatsAppAttachmentList>.ValueCollection values = thread.Owner.Attachments.GetAttachmentList();
            WhatsAppAttachment attach = GetAttachment(values, id);
            if (!IsCancelled && attach == null)
            {
                switch (msgType)
                {
                    case MsgType.Image:
                        values = thread.Owner.PhotoAttachments.GetAttachmentList();
                        break;
                    case MsgType.Audio:
                        values = thread.Owner.AudioAttachments.GetAttachmentList();
                        break;
                    case MsgType.Video:
                        values = thread.Owner.VideoAttachments.GetAttachmentList();
                        break;
                    default:
                        values = thread.Owner.OthersAttachments.GetAttachmentList();
                        break;
                }
                attach = GetAttachment(values, id);
            }

            if (IsCancelled)
                return null;

            if (attach != null)
            {
                caption = attach.Caption;
                return attach;
            }

            BaseWhatsappMsgAttachmentRecord record = dal.GetAttachmentByAttachId(id, ref caption);
            if (record != null)
            {
                WhatsAppAttachment item = new WhatsAppAttachment(thread.Id, record);
                thread.Owner.attachmentList.Add(item);
                return item;
            }

            return null;
        }

        private WhatsAppAttachment GetAttachment(Dictionary<int, WhatsAppAttachmentList>.ValueCollection dicValues, int id)
        {
            foreach (WhatsAppAttachmentList attachs in dicValues)
            {
                foreach (WhatsAppAttachment attach in attachs)
                {
                    if (IsCancelled)
                        return null;

                    if (attach.Id == id)
                        return attach;
                }
            }
            return null;
        }

        private void LoadTask_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            OnProgress(e.ProgressPercentage);
        }
    }

    internal class LoadiOSStarredMsgListTask : AsyncTask
    {
        private WhatsAppManager manager;

        public LoadiOSStarredMsgListTask(WhatsAppManager manager, SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.manager = manager;
        }

        protected override bool OnWork(object workUserState)
        {
            LoadMsgList();

            return !IsCancelled && manager.StarredMsgList.SyncState != SyncState.Failed;
        }

        private void LoadMsgList()
        {
            if (manager.StarredMsgList.SyncState == SyncState.Loading)
            {
                while (manager.StarredMsgList.SyncState == SyncState.Loading && !IsCancelled)
                {
                    Thread.Sleep(1000);
                }
                return;
            }

            manager.StarredMsgList.SyncState = SyncState.Loading;

            manager.StarredMsgList.Clear();

            using (WhatsAppDAL dal = new WhatsAppDAL(manager.BackupDirWithUDID, manager.IsWABusiness))
            {
                if (!dal.Exists)
                {
                    manager.StarredMsgList.SyncState = SyncState.Failed;
                    return;
                }

                try
                {
                    Dictionary<BaseWhatsappMessageRecord, int> records = dal.GetStarredMsgList();
                    int total = records.Count;
                    int k = 0;
                    foreach (KeyValuePair<BaseWhatsappMessageRecord, int> kpair in records)
                    {
                        k++;
                        if (IsCancelled)
                            break;

                        int threadId = kpair.Value;

                        WhatsAppMsgItem item = new WhatsAppMsgItem(threadId, kpair.Key);

                        if (item.MsgType != MsgType.Text)
                        {
                            string caption = string.Empty;
                            BaseWhatsappMsgAttachmentRecord record = dal.GetAttachmentByMsgId(item.Id, ref caption);
                            if (record != null)
                            {
                                WhatsAppAttachment itemAttach = new WhatsAppAttachment(threadId, record);

                                item.Attachments.Add(itemAttach);

                                item.Body += caption;
                            }
                        }

                        OnProgress((k * 100) / total);

                        if (string.IsNullOrEmpty(item.Body) && item.Attachments.Count == 0)
                            continue;

                        manager.StarredMsgList.Add(item);
                    }
                    manager.StarredMsgList.SyncState = SyncState.Sucess;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.StackTrace, "LoadiOSStarredMsg");
                    manager.StarredMsgList.SyncState = SyncState.Failed;
                }
            }
        }
    }
     
    internal class LoadiOSAttachmentPageListTask : AsyncTask
    {
        private WhatsAppAttachmentPageList owner;
        private int pageId;

        public LoadiOSAttachmentPageListTask(WhatsAppAttachmentPageList owner, int pageId, SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.owner = owner;
            this.pageId = pageId;
        }

        protected override bool OnWork(object workUserState)
        {
            if (owner.IsPageLoaded(pageId))
            {
                return true;
            }

            LoadData();

            return base.OnWork(workUserState) && owner.IsPageLoaded(pageId);
        }

        private void LoadData()
        {
            try
            {
                using (WhatsAppDAL dal = new WhatsAppDAL(owner.Manager.BackupDirWithUDID, owner.Manager.IsWABusiness))
                {
                    if (!dal.Exists)
                        return;

                    WhatsAppAttachmentList list = new WhatsAppAttachmentList(owner.Manager);
                    List<iOSMsgAttchmentRecord> items = dal.GetKindAttachmentsRangeList(owner.Kind, (pageId - 1) * owner.PerPageCount, owner.PerPageCount);
                    foreach (iOSMsgAttchmentRecord item in items)
                    {
                        WhatsAppAttachment attach = FindItem(item.record.id);
                        if (attach == null)
                        {
                            attach = new WhatsAppAttachment(item.chatid, item.record);
                        }
                        if (owner.Kind != AttachmentKind.Photo && owner.Kind != AttachmentKind.Video)
                        {
                            attach.Sender = dal.GetSender(attach.MsgId, owner.Manager.CurrentAccount);
                        }
                        attach.Caption = item.caption;
                        list.Add(attach);
                    }

                    owner.Add(pageId, list);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.StackTrace, "LoadRangeAttachList");
            }
        }

        private WhatsAppAttachment FindItem(int attachId)
        {
            WhatsAppAttachment item = null;
            try
            {
                int iCount = owner.Manager.attachmentList.Count;
                for (int n = 0; n < iCount; ++n)
                {
                    var a = owner.Manager.attachmentList[n];
                    if (a.Id == attachId)
                    {
                        item = a;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.StackTrace, "FindItem: " + ex.Message);
            }
            return item;
        }
    }

    internal class iOSMsgAttchmentRecord
    {
        public BaseWhatsappMsgAttachmentRecord record;
        public int chatid;
        public string caption;
    }

    internal class WhatsappChat
    {
        [Obfuscation]
        public int id;

        [Obfuscation]
        public int flag;

        [Obfuscation]
        public int groupid;

        [Obfuscation]
        public int lastmsgid;

        [Obfuscation]
        public string time;

        [Obfuscation]
        public string contactId;

        [Obfuscation]
        public string contactJID;

        [Obfuscation]
        public SmsChatType chattype;

        [Obfuscation]
        public string chatname;

        [Obfuscation]
        public string snippet;

        [Obfuscation]
        public int hidden;
        
        public void Fill(BaseWhatsappMsgThreadRecord record)
        {
            record.id = id;
            record.chatName = chatname;
            record.chatType = GetChatType(contactJID);
            record.contactuid = contactId;
            record.contactwhatsappid = contactJID;
            record.flag = flag;
            record.groupid = groupid;
            record.lastmsgid = lastmsgid;
            record.time = DateTimeHelper.Convert2DT(time);
            record.snippet = snippet;
            record.hidden = hidden != 0;
        }  

        private SmsChatType GetChatType(string contactJID)
        {
            SmsChatType t = SmsChatType.Friend;
            if (!string.IsNullOrEmpty(contactJID))
            {
                if (string.Equals("status@broadcast", contactJID, StringComparison.OrdinalIgnoreCase))
                {
                    t = SmsChatType.Status;
                }
                else
                {
                    if (contactJID.EndsWith("@broadcast"))
                    {
                        t = SmsChatType.Brocast;
                    }
                    else if (contactJID.EndsWith("@g.us"))
                    {
                        t = SmsChatType.Group;
                    }
                }
            }
            return t;
        }
    }

    static class DateTimeHelper
    {
        public static DateTime Convert2DT(string timeStr)
        {
            if (string.IsNullOrEmpty(timeStr))
                return DateTime.MinValue;

            try
            {
                timeStr = timeStr.TrimStart(new char[]{'-'});
                return Convert.ToDateTime(timeStr);
            }
            catch
            {
                try
                {
                    return DateTime.ParseExact(timeStr, "yyyy-MM-dd HH:mm:ss", CultureInfo.InstalledUICulture);
                }
                catch
                {
                    
                }
            }
            Trace.WriteLine("get error time, return mindate.", timeStr);
            return DateTime.MinValue;
        }
    }

    internal class WhatsappMember
    {
        [Obfuscation]
        public int id;

        [Obfuscation]
        public string number;

        [Obfuscation]
        public string name;

        [Obfuscation]
        public string contactId;

        [Obfuscation]
        public int isadmin;

        [Obfuscation]
        public string picturepath;

        [Obfuscation]
        public string pushname;
    }

    internal class WhatsappMsg
    {
        [Obfuscation]
        public int id;

        [Obfuscation]
        public int docid;

        [Obfuscation]
        public int flag;

        [Obfuscation]
        public GroupEventType grouptype;

        [Obfuscation]
        public bool isfromme;

        [Obfuscation]
        public int msgstatus;

        [Obfuscation]
        public int msgtype;

        [Obfuscation]
        public int sort;

        [Obfuscation]
        public int parentmsgid;

        [Obfuscation]
        public string msgtime;

        [Obfuscation]
        public string sendtime;

        [Obfuscation]
        public string fromJID;

        [Obfuscation]
        public string msgname;

        [Obfuscation]
        public string stanzaid;

        [Obfuscation]
        public string text;

        [Obfuscation]
        public string toJID;

        [Obfuscation]
        public string memberJID;

        [Obfuscation]
        public string memberName;

        [Obfuscation]
        public int memberid;

        [Obfuscation]
        public int chatid;

        public void Fill(BaseWhatsappMessageRecord record)
        {
            record.id = id;
            record.docid = docid;
            record.flag = flag;
            if (!string.IsNullOrEmpty(memberJID))
            {
                record.number = memberJID;
            }
            else
            {
                record.number = fromJID;
            }
            record.contactName = memberName;
            WhatsappMsgType mt = WhatsappMsgType.Text;
            try
            {
                mt = (WhatsappMsgType)msgtype;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message,"Fill_"+ msgtype.ToString());
            }
            switch (mt)
            {
                case WhatsappMsgType.Text:
                    record.msgType = MsgType.Text;
                    break;
                case WhatsappMsgType.Audio:
                    record.msgType = MsgType.Audio;
                    break;
                case WhatsappMsgType.Video:
                    record.msgType = MsgType.Video;
                    break;
                case WhatsappMsgType.Image:
                    record.msgType = MsgType.Image;
                    break;
                case WhatsappMsgType.vCard:
                    record.msgType = MsgType.VCard;
                    break;
                case WhatsappMsgType.Location:
                    record.msgType = MsgType.Location;
                    break;
                case WhatsappMsgType.Emotion:
                    record.msgType = MsgType.Emotion;
                    break;
                case WhatsappMsgType.GroupEvent:
                    record.msgType = MsgType.GroupEvent;
                    break;
                case WhatsappMsgType.Notice:
                    record.msgType = MsgType.Notice;
                    break;
                case WhatsappMsgType.MessageRemoved:
                    record.msgType = MsgType.Notice;
                    record.noticeType = MsgNoticeType.Recall;
                    break;
                case WhatsappMsgType.Document:
                    record.msgType = MsgType.Document;
                    break;
            }
            if (mt == WhatsappMsgType.GroupEvent)
            {
                record.tonumber = memberJID;
                record.toname = memberName;
                isfromme = string.IsNullOrEmpty(memberJID);
                switch (this.grouptype)
                {
                    case GroupEventType.GroupAdminAdded:
                        record.noticeType = MsgNoticeType.AdminAdded;
                        break;
                    case GroupEventType.GroupAdminRemoved:
                        record.noticeType = MsgNoticeType.AdminRemoved;
                        break;
                    case GroupEventType.GroupCreated:
                        record.noticeType = MsgNoticeType.GroupCreated;
                        break;
                    case GroupEventType.GroupExited:
                        record.noticeType = MsgNoticeType.GroupExited;
                        break;
                    case GroupEventType.GroupDescChanged:
                        record.noticeType = MsgNoticeType.GroupDescChanged;
                        break;
                    case GroupEventType.GroupIconChanged:
                        record.noticeType = MsgNoticeType.GroupIconChanged;
                        break;
                    case GroupEventType.GroupNameChanged:
                        record.noticeType = MsgNoticeType.GroupNameChanged;
                        break;
                    case GroupEventType.EncryptTips:
                    case GroupEventType.GroupMemberAddedByInviteLink:
                        record.noticeType = MsgNoticeType.MemberAdded;
                        break;
                    case GroupEventType.GroupMemberRemoved:
                        record.noticeType = MsgNoticeType.MemberRemoved;
                        break;
                    case GroupEventType.BroadcastCreated:
                        record.noticeType = MsgNoticeType.BroadcastCreated;
                        break;
                }
            }
            else
            {
                record.tonumber = toJID;
            }
            record.parentmsgid = parentmsgid;
            record.time = DateTimeHelper.Convert2DT(msgtime);
            record.sort = sort;
            record.stanzaid = stanzaid;
            record.text = text;
            record.isfromme = isfromme;
            if (isfromme)
            {
                record.sendstate = SmsSendState.Sent;
                if (msgstatus == 9)
                {
                    record.sendstate = SmsSendState.Recall;
                }
            }
            else
            {
                record.sendstate = SmsSendState.Received;
                record.read = msgstatus != 6;
            }
        }

    }
	
    internal class WhatsappAttachment
    {
        [Obfuscation]
        public int id;

        [Obfuscation]
        public int filesize;

        [Obfuscation]
        public int origin;

        [Obfuscation]
        public int duration;

        [Obfuscation]
        public double latitude;

        [Obfuscation]
        public double longitude;

        [Obfuscation]
        public string createtime;

        [Obfuscation]
        public string authorname;

        [Obfuscation]
        public string attachmentpath;

        [Obfuscation]
        public string attachmenturl;

        [Obfuscation]
        public string title;

        [Obfuscation]
        public string vcardname;

        [Obfuscation]
        public string vcardstring;

        [Obfuscation]
        public string thumbpath;

        [Obfuscation]
        public int msgid;

        [Obfuscation]
        public int chatid;

        [Obfuscation]
        public WhatsappMsgType msgtype;

        public void Fill(BaseWhatsappMsgAttachmentRecord record)
        {
            record.id = id;
            record.fileSize = filesize;
            record.path = attachmentpath;
            record.attachmenturl = attachmenturl;
            record.authorname = authorname;
            record.createTime = record.modifiedTime = DateTimeHelper.Convert2DT(createtime);
            record.latitude = latitude;
            record.longitude = longitude;
            record.thumbpath = thumbpath;

            //文件名
            record.fileName = UnixPath.GetFileName(attachmentpath);

            //如果有author名称，修改文件名
            if (!string.IsNullOrEmpty(authorname))
            {
                try
                {
                    if (!string.IsNullOrEmpty(Path.GetExtension(authorname)))
                    {
                        record.fileName = authorname;
                    }
                }
                catch
                {

                }
            }

            //文件标题
            record.title = title;
            if (string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(record.fileName))
            {
                record.title = record.fileName;
            }
            else if (string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(vcardname))
            {
                record.title = vcardname;
            }

            //如果有author名称，修改title
            if (!string.IsNullOrEmpty(authorname))
            {
                record.title = authorname;
            }

            record.vcardname = vcardname;

            record.data = BaseAttachmentData.From(vcardstring);

            record.msgid = msgid;

            record.extension = UnixPath.GetExtensionWithoutDot(record.path);

            record.mimeType = MimeTypes.MimeTypeByExtension(record.extension);

            record.mediaType = MediaTypeHelper.MediaTypeByMimeType(record.mimeType);

            record.duration = TimeSpan.FromSeconds(duration);
        }

    }

    internal class ContactItemInfo
    {
        /// <summary>
        /// id
        /// </summary>
        [Obfuscation]
        public int id;

        /// <summary>
        /// jid
        /// </summary>
        [Obfuscation]
        public string jid;

        /// <summary>
        /// wid
        /// </summary>
        [Obfuscation]
        public string wid;

        /// <summary>
        /// contactId
        /// </summary>
        [Obfuscation]
        public string contactid;

        /// <summary>
        /// chatid
        /// </summary>
        [Obfuscation]
        public int chatid;

        /// <summary>
        /// number
        /// </summary>
        [Obfuscation]
        public string number;

        /// <summary>
        /// name
        /// </summary>
        [Obfuscation]
        public string name;

        /// <summary>
        /// path
        /// </summary>
        [Obfuscation]
        public string path;
    }



}
