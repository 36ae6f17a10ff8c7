/*
 * Loads one page of attachments of the owner's kind from an Android backup database and stores it
 * in the owner's page list. OnWork skips the load when that page is already loaded. For each
 * record in the page range, LoadData reuses a matching attachment from the manager's attachment
 * list. Otherwise it builds a new attachment for the thread whose contact id matches the record's
 * chat id, and then it sets the sender and caption. Records with neither a match nor a thread are
 * dropped, and the page is stored only when the whole read succeeds.
 */
using System;
using System.Collections.Generic;
using ZALRELIN.Device;

namespace JALNERO.SocialApp.WhatsApp.Android
{
    /// <summary>
    /// Attachment Page List Task of the Android.
    /// </summary>
    internal class LoadAttachmentPageListTask : ZALRELIN.Device.AsyncTask
    {
        #region Constructor

        private WhatsAppAttachmentPageList owner;
        private int pageId;
        /// <summary>
        /// Per-task cache from chat id to thread id. Only ids that were found are cached, so an
        /// unmatched chat id is searched for again on each record.
        /// </summary>
        private Dictionary<string, int> threadIdDic;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoadAttachmentPageListTask"/> class.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <param name="pageId">The page id.</param>
        /// <param name="completed">The completed.</param>
        /// <param name="userState">State of the user.</param>
        public LoadAttachmentPageListTask(WhatsAppAttachmentPageList owner, int pageId, ZALRELIN.Device.SyncCompletedHandler completed,
           object userState)
            : base(completed, userState)
        {
            this.owner = owner;
            this.pageId = pageId;

            threadIdDic = new Dictionary<string, int>();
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
            if (owner.IsPageLoaded(pageId))
                return true;

            LoadData();
            // LoadData traces its own failures, so they do not change what is returned here.
            return base.OnWork(workUserState);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Loads the data.
        /// </summary>
        private void LoadData()
        {
            try
            {
                using (WhatsAppDAL dal = new WhatsAppDAL(owner.Manager.BackupDirWithUDID))
                {
                    // Without a backup database, nothing is added for the page.
                    if (!dal.Exists)
                        return;

                    WhatsAppAttachmentList itemlist = new WhatsAppAttachmentList(owner.Manager);
                    // Pages are numbered from 1. For example, page 3 with 20 per page reads 20
                    // records starting at offset (3 - 1) * 20 = 40.
                    List<AndroidMsgAttchmentRecord> recordList = dal.GetKindAttachmentRangeList(owner.Kind, (pageId - 1) * owner.PerPageCount, owner.PerPageCount);

                    foreach (AndroidMsgAttchmentRecord record in recordList)
                    {
                        // An attachment the manager already holds is reused, so the sender and
                        // caption set below overwrite values on that shared object.
                        WhatsAppAttachment item = FindItem(record.record.id);
                        if (item == null)
                        {
                            int threadId = FindThreadId(record.chatid);
                            // -88 is the value FindThreadId returns when no thread matches.
                            if (threadId != -88)
                            {
                                item = new WhatsAppAttachment(threadId, record.record);
                            }
                        }
                        if (item != null)
                        {                           
                            item.Sender = dal.GetMember(record.chatid);
                            item.Caption = record.caption;

                            itemlist.Add(item);                            
                        }
                    }

                    // Reached only after the whole range is read. An exception above skips it and
                    // leaves the page unloaded.
                    owner.Add(pageId, itemlist);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.StackTrace, "LoadRangeAttachList");
            }

        }

        /// <summary>
        /// Finds the thread by remote jid.
        /// </summary>
        /// <param name="remotejid">The remotejid.</param>
        /// <returns></returns>
        private int FindThreadId(string remotejid)
        {
            // A cache hit avoids scanning all of the manager's threads.
            if (threadIdDic.ContainsKey(remotejid))
                return threadIdDic[remotejid];

            foreach (WhatsAppThread thread in owner.Manager.Threads)
            {
                if (thread.Record.contactwhatsappid == remotejid)
                {
                    threadIdDic.Add(remotejid, thread.Id);
                    return thread.Id;
                }
            }

            // Returned when no loaded thread has this contact id, which makes the caller drop the
            // record unless it was already known.
            return -88;
        }

        /// <summary>
        /// Finds the attachment item in the list.
        /// </summary>
        /// <param name="attachId">The attach id.</param>
        /// <returns></returns>
        private WhatsAppAttachment FindItem(int attachId)
        {
            WhatsAppAttachment attach = null;
            
            try
            {
                // Linear search by id over the manager's attachment list, where the first match
                // wins.
                int count = owner.Manager.attachmentList.Count;
                for (int j = 0; j < count; j++)
                {
                    WhatsAppAttachment candidate = owner.Manager.attachmentList[j];
                    if (candidate.Id == attachId)
                    {
                        attach = candidate;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure during the search is traced and treated as not found, so the caller
                // builds a new item.
                System.Diagnostics.Trace.WriteLine(ex.Message, "FindItem_Android");
            }

            return attach;
        }

        #endregion Internal Methods
    }
}
