/*
 * Models the conversation side of a backup. WhatsAppThreadList holds threads, each WhatsAppThread
 * wraps one thread record and owns a WhatsAppMsgItemList, and each WhatsAppMsgItem wraps one
 * message record with its own attachment list. Load on the thread list or on a message list picks
 * an iOS or Android task from the manager's IsIOS flag, starts it and returns it, while the typed
 * Add methods let contents be filled. A message list built from the manager instead of a thread
 * serves the starred messages. Disposal empties the lists and drops record fields, with null
 * checks so that repeated release is harmless.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZALRELIN.Device.Base;
using JALNERO.SocialApp.WhatsApp.IOS;
using JALNERO.SocialApp.WhatsApp.Android;
using ZALRELIN.Device;

namespace JALNERO.SocialApp
{
    namespace WhatsApp
    {
        public class WhatsAppThreadList : IWhatsappThreadList
        {
            /// <summary>
            /// Manager whose IsIOS flag Load consults; the Android load task is handed this manager
            /// instead of the list.
            /// </summary>
            WhatsAppManager owner;

            internal WhatsAppManager Owner
            {
                get { return this.owner; }
            }

            /// <summary>
            /// Threads in insertion order; Dispose sets it to null, so members that use it directly
            /// must not be called afterwards.
            /// </summary>
            List<WhatsAppThread> list;

            public WhatsAppThreadList(WhatsAppManager owner)
            {
                this.owner = owner;
                this.list = new List<WhatsAppThread>();
            }

            ~WhatsAppThreadList()
            {
                System.Diagnostics.Trace.WriteLine("Release: WhatsAppThreadList");
                Disposing(false);
            }

            #region Implement IDisposable

            /// <summary> 
            /// Releases resources
            /// </summary>
            public void Dispose()
            {
                Disposing(true);
            }

            void Disposing(bool disposing)
            {
                // The null check lets Dispose and the finalizer both run without failing on the
                // second call.
                if (this.list != null)
                {
                    this.list.Clear();
                    this.list = null;
                }
            }

            #endregion

            /// <summary>
            /// Skips a thread the list already contains as judged by Equals. Contains scans the
            /// whole list, so each Add costs time proportional to Count.
            /// </summary>
            public void Add(WhatsAppThread thread)
            {
                if (!this.list.Contains(thread))
                {
                    this.list.Add(thread);
                }
            }

            #region IWhatsappThreadList Members

            /// <summary>
            /// Linear scan that returns the first thread whose record id matches, or null. For
            /// example, with ids 4, 7 and 9, Find(7) returns the second thread.
            /// </summary>
            public IWhatsappThread Find(int id)
            {
                foreach (var item in this.list)
                {
                    if (item.Id == id)
                    {
                        return item;
                    }
                }
                return null;
            }

            #endregion

            #region IMsgThreadList Members
            
            /// <summary>
            /// Creating or finding a thread by phone numbers returns null here; threads are reached
            /// only through Find(int), the indexer and enumeration.
            /// </summary>
            public IMsgThread Add(string[] numbers, DateTime lastTime)
            {
                return null;
            }

            public IMsgThread Find(string[] numbers)
            {
                return null;
            }
            #endregion
                        
            #region IMobileList Members

            public void Clear()
            {
                if (this.list != null)
                {
                    this.list.Clear();
                }
            }

            public bool Remove(IMsgThread item)
            {
                // A thread of another IMsgThread type is rejected with false rather than a cast
                // exception.
                WhatsAppThread wThread = item as WhatsAppThread;
                if (wThread == null)
                {
                    return false;
                }
                return this.list.Remove(wThread);                
            }

            public void RemoveAt(int index)
            {
                this.list.RemoveAt(index);
            }

            public IMsgThread this[int index]
            {
                get
                {
                    // An index at or past Count yields null instead of throwing; with 3 threads,
                    // this[3] returns null.
                    if (this.list.Count > index)
                    {
                        return this.list[index];
                    }
                    return null;
                }
            }
            #endregion

            #region ICollection Members

            public void CopyTo(Array array, int index)
            {
                (this.list as ICollection).CopyTo(array, index);
            }

            public int Count
            {
                get { return this.list.Count; }
            }

            public bool IsSynchronized
            {
                get { return false; }
            }

            /// <summary>
            /// The inner list serves as the lock object, and IsSynchronized returning false tells
            /// callers to lock it themselves.
            /// </summary>
            public object SyncRoot
            {
                get { return this.list; }
            }

            public IEnumerator GetEnumerator()
            {
                // Enumerates the inner list directly, so adding or removing threads during a
                // foreach makes the enumerator throw.
                return this.list.GetEnumerator();
            }

            #endregion

            #region IMobileListSync Members

            public MobileSyncMethods SupportSyncMethods
            {
                // No sync method is reported here, while SyncSupports below reports load support
                // only.
                get { return MobileSyncMethods.None; }
            }

            public IAsyncTask Load(SyncCompletedHandler completed, object userState)
            {
                // Both branches start the task before returning it. The iOS task receives this
                // list, and the Android task receives the manager.
                if (owner.IsIOS)
                {
                    LoadiOSWhatsAppThreadListTask task = new LoadiOSWhatsAppThreadListTask(this, completed, userState);
                    task.Start();
                    return task;
                }
                else
                {
                    LoadAndroidWhatsAppThreadListTask task = new LoadAndroidWhatsAppThreadListTask(owner, completed, userState);
                    task.Start();
                    return task;
                }
            }

            /// <summary>
            /// Internal setter; nothing in this class changes the state.
            /// </summary>
            public SyncState SyncState { get; internal set; }

            #endregion

            #region IMobileListSync Members

            public MobileSyncSupports SyncSupports
            {
                get { return MobileSyncSupports.LoadSupport; }
            }

            public int SyncVersion
            {
                get;
                set;
            }
            #endregion

            #region IMobileWriteSync Members

            public IAsyncTask Save(SyncCompletedHandler completed, object userState)
            {
                throw new NotImplementedException();
            }

            #endregion

            #region IDataItemList Members

            public event DataItemChangeEventHandler ItemChanged;

            public event DataItemChangeEventHandler ItemChanging;

            public event DataItemCommitEventHandler ItemCommited;

            public event DataItemCommitEventHandler ItemCommiting;

            public bool Modified
            {
                get { throw new NotImplementedException(); }
            }

            public void RejectChanges()
            {
                throw new NotImplementedException();
            }

            public IAsyncTask Save(SyncCompletedHandler allCompleted, SyncItemCompletedHandler itemCompleted, object userState)
            {
                throw new NotImplementedException();
            }

            #endregion
        }

        /// <summary>
        /// Wraps one thread record, held by the base class as Record; Id, ContactId, ContactName,
        /// LastMsgId and RecoveryState read straight from it.
        /// </summary>
        public class WhatsAppThread : BaseMsgThread<BaseWhatsappMsgThreadRecord>, IWhatsappThread
        {
            WhatsAppManager owner;
            WhatsAppMsgItemList items;

            public WhatsAppThread(WhatsAppManager owner, BaseWhatsappMsgThreadRecord record)
                : base(record)
            {
                this.owner = owner;
                // The message list reads Owner from this thread in its constructor to find the
                // manager, so owner must be assigned on the line above first.
                this.items = new WhatsAppMsgItemList(this);
            }

            ~WhatsAppThread()
            {
                Disposing(false);
            }

            #region Implement IDisposable

            public void Dispose()
            {
                Disposing(true);
            }

            void Disposing(bool dispose)
            {
                // Drops the record's icon and strings before releasing the record, then empties
                // the message list. Record-backed getters such as Id and ContactName must not be
                // read after disposal because Record is then null.
                if (this.Record != null)
                {
                    this.Record.chatIcon = null;
                    this.Record.chatName = null;
                    this.Record.contactuid = null;
                    this.Record.contactwhatsappid = null;
                    this.Record.numberInfos = null;
                    this.Record.snippet = null;
                    this.Record = null;
                }
                if (this.items != null)
                {
                    this.items.Clear();
                    this.items = null;
                }
            }

            #endregion
            #region IWhatsappThread Members

            public string ContactId
            {
                get { return this.Record.contactuid; }
            }

            public string ContactName
            {
                get { return this.Record.chatName; }
            }

            /// <summary>
            /// 最后一条消息ID
            /// </summary>
            public int LastMsgId
            {
                get { return this.Record.lastmsgid; }
            }
            #endregion

            /// <summary>
            /// 对话列表ID

            /// </summary>
            public int Id
            {
                get { return this.Record.id; }
            }

            /// <summary>
            /// UI selection state kept on the thread object itself, not in the record.
            /// </summary>
            public System.Windows.Forms.CheckState CheckState { get; set; }

            /// <summary>
            /// Internal setter; nothing in this class computes the size.
            /// </summary>
            public long AttachmentTotalSize{get; internal set;}

            public WhatsAppMsgItemList Items
            {
                get { return this.items; }
            }

            IMsgItemList IMsgThread.Items
            {
                get { return this.items; }
            }

            internal WhatsAppManager Owner
            {
                get { return owner; }
            }

            /// <summary>
            /// Internal slot for a load task; this class only stores it.
            /// </summary>
            internal IAsyncTask LoadTask { get; set; }

            #region IRecoveryDataItem Members

            public RecoveryDataItemState RecoveryState
            {
                get { return this.Record.RecoveryState; }
            }

            #endregion
        }

        /// <summary>
        /// Messages of one thread, or the starred messages when built from the manager; the
        /// constructor used decides which task Load starts and whether Owner is null.
        /// </summary>
        public class WhatsAppMsgItemList : IWhatsappMsgItemList
        {
            WhatsAppThread owner;

            List<WhatsAppMsgItem> list;

            /// <summary>
            /// Total that Count returns while SyncState is not Loaded; the internal Count setter
            /// writes it, and loaded lists overwrite it.
            /// </summary>
            int msgCount;
            WhatsAppManager manager;
            public WhatsAppMsgItemList(WhatsAppThread owner)
            {
                this.owner = owner;
                this.list = new List<WhatsAppMsgItem>();
                this.manager = owner.Owner;
            }

            /// <summary>
            /// Leaves owner null, which makes Load take the starred-message branch; Owner then
            /// returns null.
            /// </summary>
            public WhatsAppMsgItemList(WhatsAppManager manager)
            {
                this.manager = manager;
                this.list = new List<WhatsAppMsgItem>();
            }

            ~WhatsAppMsgItemList()
            {
                Disposing(false);
            }

            #region Implement IDisposable

            /// <summary>
            /// Releases resources
            /// </summary>
            public void Dispose()
            {
                Disposing(true);
            }

            void Disposing(bool dispose)
            {
                if (this.list != null)
                {
                    this.list.Clear();
                    this.list = null;
                }
            }

            #endregion

            internal WhatsAppThread Owner
            {
                get { return owner; }
            }

            internal WhatsAppManager Manager
            {
                get { return manager; }
            }

            #region IMsgItemList Members

            public IAsyncTask Load(SyncCompletedHandler completed, object userState)
            {
                AsyncTask task = null;
                if (owner != null)
                {
                    if (!owner.Owner.IsIOS)
                    {
                        task = new LoadWhatsAppMsgListTask(owner, completed, userState);
                    }
                    else
                    {
                        task = new LoadiOSWhatsAppMsgListTask(owner, completed, userState);
                    }
                }
                else
                {
                    if (manager.IsIOS)
                    {
                        task = new LoadiOSStarredMsgListTask(manager, completed, userState);
                    }
                    else
                    {
                        task = new LoadStarredMsgListTask(manager, completed, userState);
                    }
                }

                if (task != null)
                {
                    task.Start();
                }
                return task;
            }

            public SyncState SyncState { get; internal set; }
            #endregion
            #region IIMsgResManager Members

            #region IWhatsappMsgItemList Members

            /// <summary>
            /// Linear scan by record id that returns the first match or null.
            /// </summary>
            public IWhatsappMsgItem Find(int id)
            {
                foreach (var item in this.list)
                {
                    if (item.Id == id)
                    {
                        return item;
                    }
                }
                return null;
            }
            #endregion

            #endregion

            public void Add(WhatsAppMsgItem item)
            {
                // Same Equals-based duplicate check as the thread list's Add, with a full scan per
                // call.
                if (!this.list.Contains(item))
                {
                    this.list.Add(item);
                }
            }

            #region IMsgItemList Members

            /// <summary>
            /// Creating a message from a number and body returns null here; messages enter the list
            /// only through Add(WhatsAppMsgItem).
            /// </summary>
            public IMsgItem Add(string number, string body)
            {
                return null;
            }

            #endregion

            #region IMobileList Members

            public void Clear()
            {
                if (this.list != null)
                {
                    this.list.Clear();
                }
            }

            public bool Remove(IMsgItem item)
            {
                WhatsAppMsgItem wItem = item as WhatsAppMsgItem;
                if (wItem == null)
                {
                    return false;
                }
                return this.list.Remove(wItem);
            }

            public void RemoveAt(int index)
            {
                this.list.RemoveAt(index);
            }

            public IMsgItem this[int index]
            {
                get
                {
                    // An index at or past Count yields null; with 5 messages, this[5] returns
                    // null.
                    if (this.list.Count > index)
                    {
                        return this.list[index];
                    }
                    return null;
                }
            }
            #endregion

            #region ICollection Members

            public void CopyTo(Array array, int index)
            {
                (this.list as ICollection).CopyTo(array, index);
            }

            public int Count
            {
                get
                {
                    // Once loaded, Count reports and caches the real list size; before that it
                    // returns the stored total. Worked example: set to 120, then loaded with 118
                    // messages, Count returns 118 and the cache becomes 118.
                    if (this.SyncState == SyncState.Loaded)
                    {
                        msgCount = this.list.Count;
                    }
                    return msgCount;
                }
                internal set
                {
                    msgCount = value;
                }
            }

            public bool IsSynchronized
            {
                get { return false; }
            }

            public object SyncRoot
            {
                get { return this.list; }
            }

            public IEnumerator GetEnumerator()
            {
                // Enumerates the inner list directly; changing the list during a foreach makes the
                // enumerator throw.
                return this.list.GetEnumerator();
            }

            #endregion
            #region IDataItemList Members

            public event DataItemChangeEventHandler ItemChanged;

            public event DataItemChangeEventHandler ItemChanging;

            public event DataItemCommitEventHandler ItemCommited;

            public event DataItemCommitEventHandler ItemCommiting;

            public bool Modified
            {
                get { throw new NotImplementedException(); }
            }

            public void RejectChanges()
            {
                throw new NotImplementedException();
            }

            #endregion

            #region IMobileListSync Members

            public MobileSyncSupports SyncSupports
            {
                get { throw new NotImplementedException(); }
            }

            public int SyncVersion
            {
                get { throw new NotImplementedException(); }
            }
            #endregion

            #region IMobileWriteSync Members

            public IAsyncTask Save(SyncCompletedHandler allCompleted, SyncItemCompletedHandler itemCompleted, object userState)
            {
                throw new NotImplementedException();
            }

            #endregion
            #region IMobileSync Members


            public MobileSyncMethods SupportSyncMethods
            {
                get { return MobileSyncMethods.None; }
            }

            public IAsyncTask Save(SyncCompletedHandler completed, object userState)
            {
                throw new NotImplementedException();
            }
            #endregion
        }

        /// <summary>
        /// Wraps one message record. Several setters write straight into that record object, so any
        /// other holder of the same record sees the change.
        /// </summary>
        public class WhatsAppMsgItem : IWhatsappMsgItem
        {
            WhatsAppThread owner;
            BaseWhatsappMessageRecord record;

            WhatsAppAttachmentList attachmentList;
            int threadId;

            /// <summary>
            /// 构建消息项
            /// </summary>
            /// <param name="owner">消息线程</param>
            /// <param name="record">消息记录</param>
            public WhatsAppMsgItem(WhatsAppThread owner, BaseWhatsappMessageRecord record)
            {
                this.owner = owner;
                this.record = record;

                this.attachmentList = new WhatsAppAttachmentList(this);
                // ThreadId is copied from the owner at construction, so owner must not be null;
                // the other constructor takes the id directly and leaves Owner null.
                this.threadId = owner.Id;
            }

            /// <summary>
            /// 构建消息项
            /// </summary>
            /// <param name="threadId">所属线程ID</param>
            /// <param name="record">消息记录</param>
            public WhatsAppMsgItem(int threadId, BaseWhatsappMessageRecord record)
            {
                this.record = record;

                // Every message gets its own attachment list, whichever constructor is used.
                this.attachmentList = new WhatsAppAttachmentList(this);
                this.threadId = threadId;
            }


            #region IWhatsappMsgItem Members

            public int ThreadId
            {
                get { return this.threadId; }
            }

            public MsgType MsgType
            {
                get { return this.record.msgType; }
            }

            public MsgNoticeType NoticeType
            {
                get { return this.record.noticeType; }
            }

            public string ToName
            {
                get { return this.record.toname; }
            }

            public string ToNumber
            {
                get { return this.record.tonumber; }
            }

            public WhatsAppAttachmentList Attachments
            {
                get { return this.attachmentList; }
            }

            IAttachmentList IMsgItem.Attachments
            {
                get { return this.attachmentList; }
            }
            #endregion

            #region IMsgItem Members

            public string Body
            {
                // Reads and writes go directly to the record's text field.
                get { return this.record.text; }
                set { this.record.text = value; }
            }

            public System.Windows.Forms.CheckState CheckState { get; set; }

            public string ContactName
            {
                get { return this.record.contactName; }
            }

            public string Number
            {
                get { return this.record.number; }
                set { this.record.number = value; }
            }

            public bool IsFromMe
            {
                get { return this.record.isfromme; }
            }

            public bool Read
            {
                get { return this.record.read; }
                set { this.record.read = value; }
            }

            public SmsSendState SendState
            {
                get { return this.record.sendstate; }
                set { this.record.sendstate = value; }
            }

            public DateTime Time
            {
                get { return this.record.time; }
                set { this.record.time = value; }
            }

            public BaseWhatsappMessageRecord Record
            {
                get { return this.record; }
            }

            object IDataItem.OriginalRecord
            {
                // Original and current record are the same object, so OriginalRecord shows any
                // edits made through the setters.
                get { return this.record; }
            }

            object IDataItem.Record
            {
                get { return this.record; }
            }
            #endregion

            /// <summary>
            /// 消息ID

            /// </summary>
            public int Id
            {
                get { return this.record.id; }
            }

            internal WhatsAppThread Owner
            {
                get { return owner; }
            }

            public void RejectChanges()
            {
                throw new NotImplementedException();
            }

            public void SetModified()
            {
                throw new NotImplementedException();
            }

            public void Recover()
            {
            }

            /// <summary>
            /// Read from the record, so this must not be read after Dispose has set record to null.
            /// </summary>
            public RecoveryDataItemState RecoveryState
            {
                get { return this.record.RecoveryState; }
            }
            #region IMobileItemSync Members

            public IAsyncTask Save(SyncItemCompletedHandler completed, object userState)
            {
                throw new NotImplementedException();
            }

            #endregion
            #region IDataItem Members


            public void AcceptChanges()
            {
                throw new NotImplementedException();
            }

            public void Attach(IDataItemListInternal owner)
            {
                throw new NotImplementedException();
            }

            public void BeginEdit()
            {
                throw new NotImplementedException();
            }

            public void CancelEdit()
            {
                throw new NotImplementedException();
            }

            public void Delete()
            {
                throw new NotImplementedException();
            }

            public void Detach()
            {
                throw new NotImplementedException();
            }

            public void EndEdit()
            {
                throw new NotImplementedException();
            }

            public DataItemState ItemState
            {
                get { throw new NotImplementedException(); }
            }

            public bool Modified
            {
                get { throw new NotImplementedException(); }
            }

            #endregion

            #region IDisposable Members

            public void Dispose()
            {
                Disposing(true);
            }

            void Disposing(bool dispose)
            {
                // Clears the record's text, contact name and number, drops the record, then
                // empties the attachment list. Record-backed getters such as Id, Body and Time
                // must not be read afterwards.
                if (this.record != null)
                {
                    this.record.text = null;
                    this.record.contactName = null;
                    this.record.number = null;
                    this.record = null;
                }
                if (this.attachmentList != null)
                {
                    this.attachmentList.Clear();
                    this.attachmentList = null;
                }
            }

            #endregion
        }

    }
}
