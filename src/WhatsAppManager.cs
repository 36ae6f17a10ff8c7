/*
 * Holds everything read from one device backup: the account, the thread list, the starred messages
 * and five attachment page lists, one per kind, all created in the constructor with the same page
 * size. The constructor also reads the account details right away, from a preferences XML file on
 * Android or from a property list and a picture file on iOS; a failure is only traced and leaves
 * CurrentAccount null. The isIOS flag set here is what the thread, message and attachment lists
 * consult to pick their platform-specific load tasks. ListClear empties the collections for reuse,
 * while Dispose and the finalizer tear them down and null the fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZALRELIN.Device.Base;
using System.Xml;
using Microsoft.Win32;
using ZALRELIN.Device;
using ZALRELIN.Serialization;
using System.Drawing;


namespace JALNERO.SocialApp
{
    namespace WhatsApp
    {
        public class WhatsAppManager : IWhatsappManager
        {
            public WhatsAppManager(string backupDirWidthPsn, bool isIOS, bool isWABusiness, int perPageCount = 150)
            {
                // Every child list gets this manager as owner, and the lists read IsIOS through it
                // when loading.
                this.threadList = new WhatsAppThreadList(this);
                this.attachmentList = new List<WhatsAppAttachment>();
                // The five page lists differ only in kind and all start with perPageCount;
                // SetPerPageCount can later change one kind without touching the others.
                this.pageList = new WhatsAppAttachmentPageList(this, AttachmentKind.All, perPageCount);
                this.photoPageList = new WhatsAppAttachmentPageList(this, AttachmentKind.Photo, perPageCount);
                this.audioPageList = new WhatsAppAttachmentPageList(this, AttachmentKind.Audio, perPageCount);
                this.videoPageList = new WhatsAppAttachmentPageList(this, AttachmentKind.Video, perPageCount);
                this.otherPageList = new WhatsAppAttachmentPageList(this, AttachmentKind.Others, perPageCount);
                // This uses the manager-based constructor of WhatsAppMsgItemList, which leaves its
                // thread owner null and so routes its Load to the starred-message tasks.
                this.starredMsgList = new WhatsAppMsgItemList(this);
                this.backupDirPath = backupDirWidthPsn;
                this.isIOS = isIOS;
                this.isWABusiness = isWABusiness;//是否是WhatsApp商业版
                // Both account loaders read BackupDirWithUDID, so backupDirPath must already be
                // assigned above when they run.
                if (isIOS)
                {
                    this.LoadiOSAccountInfo(isWABusiness);
                }
                else
                {
                    this.LoadAndroidAccountInfo();
                }
            }

            /// <summary>
            /// The finalizer runs the same release path as Dispose with false. Both paths clear
            /// identical state; only Dispose also disposes the account picture, which the caller
            /// may still hold after the manager is collected.
            /// </summary>
            ~WhatsAppManager()
            {
                System.Diagnostics.Trace.WriteLine("Release: WhatsAppManager");
                Disposing(false);
            }


            /// <summary>
            /// 会话记录条数
            /// </summary>
            public Int32 MsgCount { get; internal set; }

            /// <summary>
            /// 当前账户信息
            /// </summary>
            public AccountInfo CurrentAccount { get; internal set; }

            WhatsAppThreadList threadList;

            public WhatsAppThreadList Threads
            {
                get { return this.threadList; }
            }

            /// <summary>
            /// Callers that see only IMsgResManager get the same thread list object as Threads.
            /// </summary>
            IMsgThreadList IMsgResManager.Threads
            {
                get { return this.threadList; }
            }

            #region 附件列表
            /// <summary>
            /// Internal; ListClear empties it and Dispose clears it and sets it to null.
            /// </summary>
            internal List<WhatsAppAttachment> attachmentList;

            WhatsAppAttachmentPageList pageList;

            public WhatsAppAttachmentPageList Attachments
            {
                get { return this.pageList; }
            }

            WhatsAppAttachmentPageList photoPageList;
            public WhatsAppAttachmentPageList PhotoAttachments
            {
                get { return this.photoPageList; }
            }

            WhatsAppAttachmentPageList audioPageList;
            public WhatsAppAttachmentPageList AudioAttachments
            {
                get { return this.audioPageList; }
            }

            WhatsAppAttachmentPageList videoPageList;
            public WhatsAppAttachmentPageList VideoAttachments
            {
                get { return this.videoPageList; }
            }

            WhatsAppAttachmentPageList otherPageList;
            public WhatsAppAttachmentPageList OthersAttachments
            {
                get { return this.otherPageList; }
            }
            #endregion

            #region 收藏

            WhatsAppMsgItemList starredMsgList;

            public WhatsAppMsgItemList StarredMsgList
            {
                get { return this.starredMsgList; }
            }


            #endregion


            /// <summary>
            /// For example, SetPerPageCount(Photo, 50) changes only the photo list. Kinds other
            /// than the five listed are ignored.
            /// </summary>
            public void SetPerPageCount(AttachmentKind kind, int perPageCount)
            {
                switch (kind)
                {
                    case AttachmentKind.All:
                        this.pageList.PerPageCount = perPageCount;
                        break;
                    case AttachmentKind.Audio:
                        this.audioPageList.PerPageCount = perPageCount;
                        break;
                    case AttachmentKind.Others:
                        this.otherPageList.PerPageCount = perPageCount;
                        break;
                    case AttachmentKind.Photo:
                        this.photoPageList.PerPageCount = perPageCount;
                        break;
                    case AttachmentKind.Video:
                        this.videoPageList.PerPageCount = perPageCount;
                        break;
                    default:
                        break;
                }
            }

            public WhatsAppAttachmentPageList GetAttachmentsByKind(AttachmentKind kind)
            {
                // Any unrecognized kind falls through to the combined All list instead of yielding
                // null.
                switch (kind)
                {
                    case AttachmentKind.Audio:
                        return this.audioPageList;
                    case AttachmentKind.Others:
                        return this.otherPageList;
                    case AttachmentKind.Photo:
                        return this.photoPageList;
                    case AttachmentKind.Video:
                        return this.videoPageList;
                    case AttachmentKind.All:
                    default:
                        return this.pageList;
                }
            }

            /// <summary>
            /// Empties contents but keeps every list object, so the manager stays usable;
            /// CurrentAccount is left as loaded. The page-list Clear calls also dispose the stored
            /// page lists.
            /// </summary>
            public void ListClear()
            {
                this.threadList.Clear();
                this.attachmentList.Clear();
                this.pageList.Clear();
                this.photoPageList.Clear();
                this.audioPageList.Clear();
                this.videoPageList.Clear();
                this.otherPageList.Clear();
                this.starredMsgList.Clear();
            }

            string backupDirPath;

            internal string BackupDirWithUDID
            {
                get { return backupDirPath; }
            }
            /// <summary>
            /// Set once in the constructor; it decides which load task each child list starts.
            /// </summary>
            bool isIOS;

            internal bool IsIOS
            {
                get { return isIOS; }
            }

            bool isWABusiness;
            internal bool IsWABusiness
            {
                get { return isWABusiness; }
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
                // Each block disposes, clears and nulls one collection. The null checks let
                // Dispose and the later finalizer both run without repeating work already done.
                if (this.threadList != null)
                {
                    this.threadList.Dispose();
                    this.threadList.Clear();
                    this.threadList = null;
                }
                if (this.pageList != null)
                {
                    this.pageList.Dispose();
                    this.pageList.Clear();
                    this.pageList = null;
                }

                if (this.attachmentList != null)
                {
                    this.attachmentList.Clear();
                    this.attachmentList = null;
                }

                if (this.photoPageList != null)
                {
                    this.photoPageList.Dispose();
                    this.photoPageList.Clear();
                    this.photoPageList = null;
                }

                if (this.starredMsgList != null)
                {
                    this.starredMsgList.Dispose();
                    this.starredMsgList.Clear();
                    this.starredMsgList = null;
                }

                if (this.otherPageList != null)
                {
                    this.otherPageList.Dispose();
                    this.otherPageList.Clear();
                    this.otherPageList = null;
                }

                if (this.videoPageList != null)
                {
                    this.videoPageList.Dispose();
                    this.videoPageList.Clear();
                    this.videoPageList = null;
                }

                if (this.audioPageList != null)
                {
                    this.audioPageList.Dispose();
                    this.audioPageList.Clear();
                    this.audioPageList = null;
                }

                // HeaderImg can be non-null only after the iOS loader found the picture file; the
                // Android loader never sets it.
                if (dispose && this.CurrentAccount != null && this.CurrentAccount.HeaderImg != null)
                {
                    this.CurrentAccount.HeaderImg.Dispose();
                }
            }

            #endregion
            #region ///加载账户信息

            /// <summary>
            /// Any exception, including a missing Databases folder making GetFiles throw, is caught
            /// and only traced, and CurrentAccount then stays unset.
            /// </summary>
            void LoadAndroidAccountInfo()
            {
                try
                {
                    // 获取 xml 的文件路径
                    string[] xmlPaths = Directory.GetFiles(Path.Combine(this.BackupDirWithUDID, "Databases"), "*.xml", SearchOption.AllDirectories);

                    string xmlFilePath = String.Empty;
                    // Takes the first XML file found anywhere under Databases whose name contains
                    // "_preferences_light". Lower-casing the name makes the match
                    // case-insensitive.
                    foreach (var path in xmlPaths)
                    {
                        if (Path.GetFileName(path).ToLower().Contains("_preferences_light"))
                        {
                            xmlFilePath = path;
                            break;
                        }
                    }

                    // If no file matched, nothing is read and CurrentAccount is left unset.
                    if (File.Exists(xmlFilePath))
                    {
                        AccountInfo accountInfo = new AccountInfo();
                        XmlDocument xmlDoc = new XmlDocument();
                        // With no resolver, loading the file fetches no external DTDs or entities.
                        xmlDoc.XmlResolver = null;
                        //读取 xml 文件
                        xmlDoc.Load(xmlFilePath);
                        //包含 3 个属性
                        int foundKeys = 0;
                        XmlNode rootNode = xmlDoc.DocumentElement;
                        foreach (XmlNode xNode in rootNode.ChildNodes)
                        {   //获得第一个属性值与相关属性值的值
                            // Each child element is keyed by its first attribute and valued by its
                            // inner text. A child without attributes throws, and the catch then
                            // discards the whole account.
                            switch (xNode.Attributes[0].Value)
                            {
                                case "my_current_status":
                                    accountInfo.StatusText = xNode.InnerText;
                                    foundKeys++;
                                    break;
                                case "registration_jid":
                                    // The text gets a "+" prefix but is not cut anywhere, unlike
                                    // the iOS path, which keeps only the part before "@".
                                    accountInfo.PhoneNumber = "+" + xNode.InnerText;
                                    foundKeys++;
                                    break;
                                case "push_name":
                                    foundKeys++;
                                    accountInfo.FullUserName = xNode.InnerText; break;
                            }
                            // Reading stops after three counted matches; the same key appearing
                            // three times also reaches this count.
                            if (foundKeys >= 3)
                            {//不需要继续获取下去了
                                break;
                            }
                        }
                        this.CurrentAccount = accountInfo;
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.Message, "LoadAndroidAccountInfo");
                }
            }

            void LoadiOSAccountInfo(bool isWAB)
            {
                try
                {
                    // Fixed file names inside the backup; isWAB selects one pair or the other, and
                    // the values are used as they stand.
                    string preferencesHash = isWAB ? "681840b90e793135c38aafed9c9694011cfe95e0" : "be7e71b773c6d7d4114a8acf0529f623f3884bfb";
                    string pictureHash = isWAB ? "7b1d797c27bbc4d61e99e523260a2acac24754f5" : "df40ecf80230f659346084bc556ce96b0646eb2f";

                    AccountInfo accountInfo = new AccountInfo();
                    // A backup file sits in a subfolder named after the first two characters of
                    // its name, so a name starting "ab" resolves to <backup>/ab/<name>.
                    string filePath = Path.Combine(Path.Combine(this.BackupDirWithUDID, preferencesHash.Substring(0, 2)), preferencesHash);
                    if (File.Exists(filePath))
                    {
                        var xmlObj = NSPropertyList.FromFile(filePath);
                        if (xmlObj.ContentDict.ContainsKey("FullUserName"))
                        {
                            accountInfo.FullUserName = xmlObj.ContentDict.TryGetValue<String>("FullUserName", "");
                        }
                        if (xmlObj.ContentDict.ContainsKey("CurrentStatusText"))
                        {
                            accountInfo.StatusText = xmlObj.ContentDict.TryGetValue<String>("CurrentStatusText", "");
                        }
                        if (xmlObj.ContentDict.ContainsKey("LastOwnJabberID"))
                        {
                            string jid = xmlObj.ContentDict.TryGetValue<String>("LastOwnJabberID", "");
                            if (!string.IsNullOrEmpty(jid))
                            {
                                accountInfo.PhoneNumber = jid;
                                // Worked example: "123@x" gives index 3 and PhoneNumber "+123". A
                                // jid with no "@", or one starting with "@", keeps the raw text
                                // without a "+".
                                int index = jid.IndexOf("@");
                                if (index > 0)
                                {
                                    accountInfo.PhoneNumber = "+" + jid.Substring(0, index);
                                }
                            }
                        }
                    }

                    string picturePath = Path.Combine(Path.Combine(this.BackupDirWithUDID, pictureHash.Substring(0, 2)), pictureHash);
                    // Image.FromFile keeps the file locked until the image is disposed, which only
                    // an explicit Dispose of the manager does.
                    if (File.Exists(picturePath))
                    {
                        // Image.FromFile keeps the backup file locked until this image is
                        // disposed, which Dispose does. A load failure jumps to the catch, so the
                        // values read above are lost and CurrentAccount stays unset.
                        accountInfo.HeaderImg = Image.FromFile(picturePath);
                    }
                    // Set even when neither file exists, which leaves an AccountInfo whose
                    // properties are all null; the Android path leaves CurrentAccount null
                    // instead.
                    this.CurrentAccount = accountInfo;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.Message, "LoadiOSAccountInfo");
                }
            }
            #endregion

        }

        /// <summary>
        /// 用户信息
        /// </summary>
        public class AccountInfo
        {
            /// <summary>
            /// 全名
            /// </summary>
            public string FullUserName
            {
                get;
                internal set;
            }

            /// <summary>
            /// 电话号码
            /// </summary>
            public string PhoneNumber
            {
                get;
                internal set;
            }

            /// <summary>
            /// 头像图片
            /// </summary>
            public Image HeaderImg
            {
                // Disposed by WhatsAppManager.Dispose, so this image must not be used after the
                // manager that loaded it is disposed.
                get;
                internal set;
            }

            /// <summary>
            /// 状态信息
            /// </summary>
            public string StatusText
            {
                get;
                internal set;
            }
        }
    }
}
