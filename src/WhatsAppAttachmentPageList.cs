/*
 * Caches attachment pages of a single kind in a dictionary keyed by page number, so each page is
 * loaded once and then read from memory. Load starts an iOS or Android task, chosen by the owning
 * manager's IsIOS flag, and passes it this object and the page number. Add stores a finished page
 * and replaces any earlier one, and GetList and IsPageLoaded read it back. Clear and Dispose
 * dispose every stored page list before emptying the map.
 */
using System;
using System.Collections.Generic;
using ZALRELIN.Device;
using ZALRELIN.Device.Base;
using JALNERO.SocialApp.WhatsApp.IOS;
using JALNERO.SocialApp.WhatsApp.Android;

namespace JALNERO.SocialApp
{
    namespace WhatsApp
    {
        public class WhatsAppAttachmentPageList : IDisposable
        {
            /// <summary>
            /// Page lists by page number; Dispose sets this to null, so no member may be used after
            /// disposal.
            /// </summary>
            Dictionary<int, WhatsAppAttachmentList> pageDic;
            WhatsAppManager manager;

            int perPageCount;

            AttachmentKind kind;

            /// <summary>
            /// The owner supplies the IsIOS flag that Load branches on.
            /// </summary>
            public WhatsAppAttachmentPageList(WhatsAppManager owner, AttachmentKind kind, int perPageCount)
            {
                this.manager = owner;
                this.pageDic = new Dictionary<int, WhatsAppAttachmentList>();

                this.perPageCount = perPageCount;
                this.kind = kind;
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
                // The null check turns a second Dispose into a no-op.
                if (this.pageDic != null)
                {
                    Clear();
                    this.pageDic.Clear();
                    this.pageDic = null;
                }
            }

            #endregion

            public void Clear()
            {
                if (this.pageDic != null)
                {
                    foreach (var item in this.pageDic)
                    {
                        // Each page list is disposed and emptied inside the loop, and the
                        // dictionary is cleared only after enumeration ends, because changing it
                        // mid-loop would make the enumerator throw.
                        item.Value.Dispose();
                        item.Value.Clear();
                    }
                    this.pageDic.Clear();
                }
            }
            internal WhatsAppManager Manager
            {
                get { return manager; }
            }

            public bool IsPageLoaded(int pageId)
            {
                return this.pageDic.ContainsKey(pageId);
            }

            public IAsyncTask Load(int pageId, SyncCompletedHandler completed, object userState)
            {
                if (this.manager.IsIOS)
                {
                    LoadiOSAttachmentPageListTask task = new LoadiOSAttachmentPageListTask(this, pageId, completed, userState);
                    task.Start();
                    return task;
                }
                else
                {
                    LoadAttachmentPageListTask task = new LoadAttachmentPageListTask(this, pageId, completed, userState);
                    task.Start();
                    return task;
                }
            }

            internal void Add(int pageId, WhatsAppAttachmentList list)
            {
                // Storing page 2 twice keeps only the second list; the first is replaced without
                // being disposed.
                if (this.pageDic.ContainsKey(pageId))
                {
                    this.pageDic[pageId] = list;
                }
                else
                {
                    this.pageDic.Add(pageId, list);
                }
            }

            public WhatsAppAttachmentList GetList(int pageId)
            {
                // A page that has not been loaded yields null instead of an exception.
                if (this.pageDic.ContainsKey(pageId))
                {
                    return this.pageDic[pageId];
                }
                return null;
            }

            /// <summary>
            /// Returns the dictionary's live value view, which reflects later Add and Clear calls.
            /// </summary>
            internal Dictionary<int, WhatsAppAttachmentList>.ValueCollection GetAttachmentList()
            {
                return this.pageDic.Values;
            }

            /// <summary>
            /// Count is stored separately and is not derived from pageDic, so it can differ from
            /// the number of loaded pages.
            /// </summary>
            public int Count { get; internal set; }

            public int PerPageCount
            {
                get { return this.perPageCount; }
                internal set
                {
                    this.perPageCount = value;
                }
            }

            public AttachmentKind Kind
            {
                get { return this.kind; }
            }
        }
    }
}
