// Stand-in for the missing device library: the task, enum and interface types of ZALRELIN.Device
// that the WhatsApp sources use, and no others.
using System;
using System.ComponentModel;
using System.Threading;

namespace ZALRELIN.Device
{
    #region Delegates

    /// <summary>
    /// Called once a task has finished, with its error, whether it was cancelled and its user state.
    /// </summary>
    public delegate void SyncCompletedHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void SyncItemCompletedHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void DataItemChangeEventHandler(object sender, EventArgs e);

    public delegate void DataItemCommitEventHandler(object sender, EventArgs e);

    #endregion

    #region Tasks

    public interface ISyncTaskEvents
    {
        event ProgressChangedEventHandler ProgressChanged;
    }

    public interface IAsyncTask : ISyncTaskEvents
    {
    }

    /// <summary>
    /// A piece of work run on a background thread. Start runs OnWork there and then calls the
    /// completion handler; OnWork returning false, or throwing, reports the task as cancelled.
    /// </summary>
    public class AsyncTask : IAsyncTask
    {
        SyncCompletedHandler completed;
        object userState;
        volatile bool isCancelled;

        public AsyncTask(SyncCompletedHandler completed, object userState)
        {
            this.completed = completed;
            this.userState = userState;
        }

        public event ProgressChangedEventHandler ProgressChanged;

        public bool IsCancelled
        {
            get { return this.isCancelled; }
        }

        public void Start()
        {
            new Thread(this.Run) { IsBackground = true }.Start();
        }

        public virtual void Cancel()
        {
            this.isCancelled = true;
        }

        protected virtual bool OnWork(object workUserState)
        {
            return !this.IsCancelled;
        }

        protected void OnProgress(int progressPercentage)
        {
            ProgressChangedEventHandler handler = this.ProgressChanged;
            if (handler != null)
            {
                handler(this, new ProgressChangedEventArgs(progressPercentage, this.userState));
            }
        }

        void Run()
        {
            Exception error = null;
            bool result = false;
            try
            {
                result = this.OnWork(this.userState);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message, "AsyncTask");
                error = ex;
            }
            if (this.completed != null)
            {
                this.completed(this, new AsyncCompletedEventArgs(error, !result, this.userState));
            }
        }
    }

    /// <summary>
    /// A task that runs one action, used to hand files and thumbnails to a consumer.
    /// </summary>
    internal sealed class ActionTask : AsyncTask
    {
        Action action;

        public ActionTask(Action action, SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.action = action;
        }

        protected override bool OnWork(object workUserState)
        {
            this.action();
            return base.OnWork(workUserState);
        }

        internal static IAsyncTask Run(Action action, SyncCompletedHandler completed, object userState)
        {
            ActionTask task = new ActionTask(action, completed, userState);
            task.Start();
            return task;
        }
    }

    #endregion

    #region Enums

    /// <summary>
    /// 0 means nothing loaded yet. Other spellings of one state are aliases of it.
    /// </summary>
    public enum SyncState
    {
        None = 0,
        Loading,
        LoadCompleted,
        Loaded = LoadCompleted,
        Sucess = LoadCompleted,
        Cancelled,
        Failed
    }

    /// <summary>
    /// The iOS store keeps a one-to-one chat as session type 0.
    /// </summary>
    public enum SmsChatType
    {
        SingleChat = 0,
        User = SingleChat,
        Friend = SingleChat,
        GroupChat,
        Group = GroupChat,
        BroadcastList,
        Brocast = BroadcastList,
        StatusMsg,
        Status = StatusMsg
    }

    /// <summary>
    /// Image, Voice and Video are 2, 3 and 4: the Android message list picks its cached page list
    /// by these numbers.
    /// </summary>
    public enum MsgType
    {
        Text = 0,
        Image = 2,
        Voice = 3,
        Audio = Voice,
        Video = 4,
        Vcard,
        VCard = Vcard,
        vCard = Vcard,
        LocationInfo,
        Location = LocationInfo,
        File,
        Document = File,
        DocData = File,
        Sticker,
        Emotion = Sticker,
        Notice,
        System = Notice,
        GroupEvent
    }

    public enum MsgNoticeType
    {
        None = 0,
        GroupCreated,
        SecurityChange,
        GroupNameChanged,
        GroupChangeSubject = GroupNameChanged,
        GroupDescChanged,
        GroupDescriptionChanged = GroupDescChanged,
        MemberRemoved,
        GroupParticipantsRemoved = MemberRemoved,
        GroupParticipantPromotedDemoted,
        AdminAdded,
        AdminRemoved,
        GroupExited,
        GroupIconChanged,
        MemberAdded,
        BroadcastCreated,
        Recall
    }

    /// <summary>
    /// Flags, since the iOS document check ORs the types found by title and by file name.
    /// </summary>
    [Flags]
    public enum MediaType
    {
        None = 0,
        Unknown = None,
        Image = 1,
        Photo = Image,
        ImageMsg = Image,
        Audio = 2,
        Voice = Audio,
        AudioMsg = Audio,
        Video = 4,
        VideoMsg = Video,
        Contact = 8,
        Document = 16,
        File = 32,
        POI = 64,
        Location = POI,
        Note = 128,
        EmotionMsg = Note,
        APK = 256,
        AppData = APK
    }

    public enum SmsSendState
    {
        None = 0,
        Sent,
        Received,
        Recall
    }

    public enum RecoveryDataItemState
    {
        Normal = 0,
        Invalid,
        CalculationError
    }

    public enum StoreMedium
    {
        File,
        Archive
    }

    public enum MediaAttributes
    {
        None
    }

    public enum MobileSyncMethods
    {
        None
    }

    public enum MobileSyncSupports
    {
        LoadSupport = 1
    }

    public enum DataItemState
    {
    }

    /// <summary>
    /// Same values as System.IO.FileAccess.
    /// </summary>
    public enum FileStreamAccess
    {
        Read = 1,
        Write = 2,
        ReadWrite = 3
    }

    #endregion

    #region Interfaces

    /// <summary>
    /// The caller's sink for file content: it receives the stream and its MIME type.
    /// </summary>
    public interface IFileConsumer
    {
        void Accept(System.IO.Stream content, string mimeType);
    }

    public interface IDataItem
    {
        object OriginalRecord { get; }
        object Record { get; }
    }

    public interface IObjectIdKeyDataItem
    {
        object Id { get; }
    }

    public interface IMsgResManager
    {
        IMsgThreadList Threads { get; }
    }

    public interface IMsgThread
    {
        IMsgItemList Items { get; }
    }

    public interface IMsgItem : IDataItem
    {
        IAttachmentList Attachments { get; }
    }

    public interface IWhatsappManager : IMsgResManager
    {
    }

    public interface IWhatsappThreadList : IMsgThreadList
    {
    }

    public interface IWhatsappThread : IMsgThread
    {
        int Id { get; }
    }

    public interface IWhatsappMsgItemList : IMsgItemList
    {
    }

    public interface IWhatsappMsgItem : IMsgItem
    {
        int Id { get; }
        MsgType MsgType { get; }
    }

    public interface IMsgThreadList { }
    public interface IMsgItemList { }
    public interface IAttachmentList { }
    public interface IWhatsappAttachmentList { }
    public interface IWhatsappAttachment { }
    public interface IAttachment { }
    public interface IAttachment2 { }
    public interface IAttachmentData { }
    public interface IFileMedia { }
    public interface IBaseMedia { }
    public interface IRenamableTitledObject { }
    public interface ITitledObject { }
    public interface ITimeObject { }
    public interface IRecoveryDataItem { }
    public interface IMobileItemSync { }
    public interface IThumbnailMedia { }
    public interface IThumbnailImage { }
    public interface IMobileList<T> { }
    public interface IDataItemList { }
    public interface IDataItemListInternal { }
    public interface IFileProvider { }

    #endregion
}
