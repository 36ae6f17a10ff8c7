/*
 * Loads the manager's starred messages from an Android backup database as a cancellable background
 * task. If another load already holds the list in Loading, this task loads nothing. It polls once
 * a second until that state changes or it is cancelled. Otherwise it marks the list Loading,
 * clears it, and turns each starred record, paired with its thread id, into a message. It adds the
 * stored attachment to the message and appends its caption to the body. Only messages with text or
 * an attachment are kept.
 */
using System;
using System.Collections.Generic;
using ZALRELIN.Device;

namespace JALNERO.SocialApp.WhatsApp.Android
{
    /// <summary>
    /// class LoadStarredMsgListTask.
    /// </summary>
    internal class LoadStarredMsgListTask : ZALRELIN.Device.AsyncTask
    {
        #region Constructor

        private WhatsAppManager manager;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoadStarredMsgListTask"/> class.
        /// </summary>
        /// <param name="manager">The manager.</param>
        /// <param name="completed">The completed.</param>
        /// <param name="userState">State of the user.</param>
        public LoadStarredMsgListTask(WhatsAppManager manager, ZALRELIN.Device.SyncCompletedHandler completed, object userState)
            :base(completed, userState)
        {
            this.manager = manager;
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
            LoadStarredMsgList();
            // Only cancellation is reported here; a load that throws leaves the list marked
            // Cancelled but still returns true.
            return !IsCancelled;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Loads the starred MSG list.
        /// </summary>
        private void LoadStarredMsgList()
        {
            // A second task arriving during a load waits here instead of clearing a list that
            // another task is filling.
            if (manager.StarredMsgList.SyncState == SyncState.Loading)
            {
                // The wait ends when the other load ends, however it ends, or on cancel.
                while (manager.StarredMsgList.SyncState == SyncState.Loading && !IsCancelled)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                return;
            }

            manager.StarredMsgList.SyncState = SyncState.Loading;
            // Cleared before reading, so a reload replaces the previous list instead of adding to
            // it.
            manager.StarredMsgList.Clear();

            using (WhatsAppDAL dal = new WhatsAppDAL(manager.BackupDirWithUDID))
            {
                if (dal.Exists)
                {
                    try
                    {
                        var recordList = dal.GetStarredMsgList();
                        int count = recordList.Count;
                        int i = 0;

                        foreach (KeyValuePair<ZALRELIN.Device.Base.BaseWhatsappMessageRecord, int> item in recordList)
                        {
                            i++;
                            if (IsCancelled)
                                break;

                            int threadId = item.Value;
                            WhatsAppMsgItem msg = new WhatsAppMsgItem(threadId, item.Key);

                            string caption = string.Empty;

                            // The attachment is looked up by the message's own id, and the caption
                            // comes back through the ref argument.
                            var record = dal.GetAttachmentById(msg.Id, ref caption);
                            if (record != null)
                            {
                                WhatsAppAttachment attach = new WhatsAppAttachment(threadId, record);                              
                                msg.Attachments.Add(attach);
                                // Appending the caption lets a message whose only text is its
                                // caption pass the body test below.
                                msg.Body += caption;
                            }

                            // Progress spans 0 to 100; e.g. message 5 of 10 reports 50.
                            OnProgress(i * 100 / count);

                            if ((!string.IsNullOrEmpty(msg.Body)) || msg.Attachments.Count != 0)
                            {
                                manager.StarredMsgList.Add(msg);
                            }
                        }

                        // Also reached after a cancel break, so a partly filled list is then
                        // marked LoadCompleted.
                        manager.StarredMsgList.SyncState = SyncState.LoadCompleted;
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(ex.Message, "LoadStarredMsgList");
                        // A failure marks the list Cancelled, which also ends the wait of any task
                        // polling while the state is Loading.
                        manager.StarredMsgList.SyncState = SyncState.Cancelled;
                    }
                }
                else
                {
                    // No backup database gives an empty list marked completed.
                    manager.StarredMsgList.SyncState = SyncState.LoadCompleted;
                }
            }
        }

        #endregion Private Methods
    }
}
