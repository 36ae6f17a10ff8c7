/*
 * Rebuilds the WhatsApp manager's thread list from an Android backup database as a cancellable
 * background task. OnWork runs LoadData. LoadData resets the message total, marks the thread list
 * Loading, and creates one thread per database record, with its message count, before adding it to
 * the list. When the load was not cancelled and at least one thread was added, it then fills the
 * starred-message and per-kind attachment counts. Progress runs to 88 across the threads, then
 * steps from 91 to 99 for the summary counts, and the thread list's SyncState ends as
 * LoadCompleted, Cancelled or Failed.
 */
using System;
using System.Collections.Generic;
using ZALRELIN.Device;

namespace JALNERO.SocialApp.WhatsApp.Android
{
    /// <summary>
    /// class LoadAndroidWhatsAppThreadListTask.
    /// </summary>
    internal class LoadAndroidWhatsAppThreadListTask : ZALRELIN.Device.AsyncTask
    {
        #region Constructor

        /// <summary>
        /// Kept to reach the backup directory and the totals and summary lists that LoadData
        /// writes.
        /// </summary>
        private WhatsAppManager manager;
        /// <summary>
        /// Captured once from manager.Threads in the constructor. New threads are added here, while
        /// SyncState is read and set through manager.Threads.
        /// </summary>
        private WhatsAppThreadList threadList;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoadAndroidWhatsAppThreadListTask"/> class.
        /// </summary>
        /// <param name="manager">The manager.</param>
        /// <param name="completed">The completed.</param>
        /// <param name="userState">State of the user.</param>
        public LoadAndroidWhatsAppThreadListTask(WhatsAppManager manager, ZALRELIN.Device.SyncCompletedHandler completed,
            object userState)
            : base(completed, userState)
        {
            this.manager = manager;
            threadList = manager.Threads;
        }

        #endregion Constructor

        #region AsyncTask Members

        /// <summary>
        /// Called when [work].
        /// </summary>
        /// <param name="workUserState">State of the work user.</param>
        /// <returns></returns>
        protected override bool OnWork(object workUserState)
        {
            // Any failure inside LoadData is traced rather than thrown and leaves the list Failed,
            // which is reported like a cancel.
            LoadData();            
            return !IsCancelled && manager.Threads.SyncState != SyncState.Failed;
        }

        /// <summary>
        /// Cancels this instance.
        /// </summary>
        public override void Cancel()
        {
            // Any exception from the base cancel is swallowed, so calling Cancel never throws to
            // the caller.
            try
            {
                base.Cancel();
            }
            catch
            { }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Loads the data.
        /// </summary>
        private void LoadData()
        {
            // Starts at zero because each thread's message count is added to MsgCount in the loop
            // below.
            manager.MsgCount = 0;
            manager.ListClear();

            manager.Threads.SyncState = SyncState.Loading;

            using (WhatsAppDAL dal = new WhatsAppDAL(manager.BackupDirWithUDID))
            {
                // With no backup database, the load counts as completed with nothing added, and
                // OnWork returns true unless the task was cancelled.
                if (!dal.Exists)
                {
                    manager.Threads.SyncState = SyncState.LoadCompleted;
                    return;
                }

                try
                {
                    List<ZALRELIN.Device.Base.BaseWhatsappMsgThreadRecord> recordList = dal.GetThreads();
                    int count = recordList.Count;
                    int i = 0;

                    foreach (ZALRELIN.Device.Base.BaseWhatsappMsgThreadRecord record in recordList)
                    {                         
                        i++;
                        if (IsCancelled)
                            break;

                        // A thread that fails is traced and skipped, no progress is reported for
                        // it, and the loop goes on with the next record.
                        try
                        {
                            WhatsAppThread thread = new WhatsAppThread(manager, record);
                            int itemCount = dal.GetMsgCount(thread.Record.contactwhatsappid);
                            thread.Items.Count = itemCount;
                            manager.MsgCount += itemCount;

                            threadList.Add(thread);

                            // Thread progress tops out at 88. For example, with 4 threads the
                            // second reports 2 * 88 / 4 = 44. count is not zero here, because the
                            // loop body only runs over a non-empty list.
                            OnProgress(i * 88 / count);
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.WriteLine(ex.Message, "Load Android WAB Error");
                            System.Diagnostics.Trace.WriteLine(ex.StackTrace);
                        }
                    }

                    // The summary counts are read only when the loop ran to the end and at least
                    // one thread was added.
                    if (!IsCancelled && threadList.Count > 0)
                    {
                        OnProgress(91);
                        manager.StarredMsgList.Count = dal.GetStarredMsgCount();

                        OnProgress(95);
                        manager.Attachments.Count = dal.GetAttachmentTotalCountByKind(AttachmentKind.All);
                        OnProgress(96);
                        manager.PhotoAttachments.Count = dal.GetAttachmentTotalCountByKind(AttachmentKind.Photo);
                        OnProgress(97);
                        manager.AudioAttachments.Count = dal.GetAttachmentTotalCountByKind(AttachmentKind.Audio);
                        OnProgress(98);
                        manager.VideoAttachments.Count = dal.GetAttachmentTotalCountByKind(AttachmentKind.Video);
                        OnProgress(99);
                        manager.OthersAttachments.Count = dal.GetAttachmentTotalCountByKind(AttachmentKind.Others);
                    }

                    // If an exception escapes above, this line is never reached and the catch sets
                    // Failed instead.
                    manager.Threads.SyncState = (IsCancelled ? SyncState.Cancelled : SyncState.LoadCompleted);
                }
                catch (Exception ex)
                {
                    // Errors from GetThreads or from the summary counts land here, and threads
                    // already added stay in the list.
                    System.Diagnostics.Trace.WriteLine(ex.Message, "LoadAndroidWAB");
                    System.Diagnostics.Trace.WriteLine(ex.StackTrace);
                    manager.Threads.SyncState = SyncState.Failed;
                }
            }
        }

        #endregion Private Methods
    }
}
