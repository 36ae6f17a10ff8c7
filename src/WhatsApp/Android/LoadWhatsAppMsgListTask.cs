using System;
using System.Collections.Generic;
using ZALRELIN.Device;

namespace JALNERO.SocialApp.WhatsApp.Android
{
    /// <summary>
    /// class LoadWhatsAppMsgListTask
    /// </summary>
    internal class LoadWhatsAppMsgListTask : ZALRELIN.Device.AsyncTask
    {
        #region Constructor

        private WhatsAppThread thread;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoadWhatsAppMsgListTask"/> class.
        /// </summary>
        /// <param name="owner">The thread owner.</param>
        /// <param name="completed">The completed.</param>
        /// <param name="userState">State of the user.</param>
        public LoadWhatsAppMsgListTask(WhatsAppThread owner, ZALRELIN.Device.SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            thread = owner;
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
            // A load that failed, and was only traced, leaves the list Failed and is reported like
            // a cancel.
            LoadMsgList();
            return !IsCancelled && thread.Items.SyncState != SyncState.Failed;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Loads the MSG list.
        /// </summary>
        private void LoadMsgList()
        {
            // If another task is already loading this thread, this task only relays its progress
            // and waits, polling once a second, instead of reading the database a second time.
            if (thread.Items.SyncState == SyncState.Loading && thread.LoadTask != null)
            {
                IAsyncTask loadTask = thread.LoadTask;
                loadTask.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(LoadTask_ProgressChanged);

                // The wait ends when the other task's load ends, however it ends, or on this
                // task's own cancel; then this task stops relaying its progress.
                while (thread.Items.SyncState == SyncState.Loading && !IsCancelled)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                loadTask.ProgressChanged -= new System.ComponentModel.ProgressChangedEventHandler(LoadTask_ProgressChanged);
                return;
            }

            // State and owner task are set before clearing so a second task arriving now takes the
            // waiting path above.
            thread.Items.SyncState = SyncState.Loading;
            thread.LoadTask = this;

            thread.Items.Clear();

            bool failed = false;
            try
            {
                using (WhatsAppDAL dal = new WhatsAppDAL(thread.Owner.BackupDirWithUDID))
                {
                    if (!dal.Exists)
                    {
                        thread.Items.SyncState = SyncState.LoadCompleted;
                        return;
                    }

                    var recordList = dal.GetItems(thread);
                    int count = recordList.Count;
                    int i = 0;

                    foreach (KeyValuePair<ZALRELIN.Device.Base.BaseWhatsappMessageRecord, int> item in recordList)
                    {
                        i++;
                        if (IsCancelled)
                            break;

                        WhatsAppMsgItem msg = new WhatsAppMsgItem(thread, item.Key);

                        // A non-zero value marks a message that has an attachment; zero skips the
                        // lookup entirely.
                        if (item.Value != 0)
                        {
                            string caption = string.Empty;
                            WhatsAppAttachment attach = GetAttachment(msg.Id, msg.MsgType, dal, ref caption);
                            if (attach != null)
                            {
                                msg.Attachments.Add(attach);                                                              
                                msg.Body += caption;
                            }
                        }

                        // Progress spans 0 to 100 by message index, e.g. the 50th of 200 messages
                        // reports 25.
                        OnProgress(i * 100 / count);

                        // Messages with no text and no attachment are dropped, except
                        // group-creation notices, which have no body but are kept.
                        if ((!string.IsNullOrEmpty(msg.Body)) || msg.Attachments.Count != 0 || msg.NoticeType == MsgNoticeType.GroupCreated)
                        {
                            thread.Items.Add(msg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.StackTrace, "LoadMsgList");
                failed = true;
            }

            // Runs after errors too, so a failed load ends as Failed and releases LoadTask.
            thread.Items.SyncState = (IsCancelled ? SyncState.Cancelled : (failed ? SyncState.Failed : SyncState.LoadCompleted));
            thread.LoadTask = null;
        }


        /// <summary>
        /// Gets the attachment.
        /// </summary>
        /// <param name="id">The attachment identifier.</param>
        /// <param name="attachType">Type of the attach file.</param>
        /// <param name="dal">The dal.</param>
        /// <param name="caption">The caption.</param>
        /// <returns></returns>
        private WhatsAppAttachment GetAttachment(int id, MsgType attachType, WhatsAppDAL dal, ref string caption)
        {           
            // The combined attachment list is searched first; the per-kind list is searched only
            // on a miss, chosen by message type: image, voice, video, anything else others.
            var dicValues = thread.Owner.Attachments.GetAttachmentList();
            var item = GetAttachment(dicValues, id);

            if (!IsCancelled && item == null)
            {
                switch (attachType)
                {
                    case MsgType.Image:
                        dicValues = thread.Owner.PhotoAttachments.GetAttachmentList();
                        break;
                    case MsgType.Voice:
                        dicValues = thread.Owner.AudioAttachments.GetAttachmentList();
                        break;
                    case MsgType.Video:
                        dicValues = thread.Owner.VideoAttachments.GetAttachmentList();
                        break;
                    default:
                        dicValues = thread.Owner.OthersAttachments.GetAttachmentList();
                        break;
                }

                item = GetAttachment(dicValues, id);

            }

            if (IsCancelled)
                return null;

            if (item != null)
            {
                // A cached attachment also supplies the caption, so the caller appends it to the
                // body the same way as a database hit.
                caption = item.Caption;
                return item;
            }

            ZALRELIN.Device.Base.BaseWhatsappMsgAttachmentRecord record = dal.GetAttachmentById(id, ref caption);
            if (record != null)
            {
                WhatsAppAttachment attachment = new WhatsAppAttachment(thread.Id, record);
                // Attachments read from the database are added to the manager's shared list so
                // later lookups find them without another query.
                thread.Owner.attachmentList.Add(attachment);
                return attachment;
            }

            return null;
        }

        /// <summary>
        /// Gets the attachment.
        /// </summary>
        /// <param name="dicValues">The dic values.</param>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        private WhatsAppAttachment GetAttachment(Dictionary<int, WhatsAppAttachmentList>.ValueCollection dicValues, int id)
        {
            // Linear scan across every list; cost grows with total attachments and runs once per
            // message that has one.
            foreach (WhatsAppAttachmentList lists in dicValues)
            {
                foreach (WhatsAppAttachment item in lists)
                {
                    if (IsCancelled)
                        return null;

                    if (item.Id == id)
                        return item;
                }
            }

            return null;
        }

        #endregion Private Methods


        #region Event Methods

        /// <summary>
        /// Handles the ProgressChanged event of the LoadTask control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.ComponentModel.ProgressChangedEventArgs"/> instance containing the event data.</param>
        private void LoadTask_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            OnProgress(e.ProgressPercentage);
        }

        #endregion Event Methods
    }
}
