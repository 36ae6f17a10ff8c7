/*
 * Reads chats, messages and attachments from the messaging app's SQLite database inside a device
 * backup folder and turns the rows into the program's thread, message and attachment records. The
 * constructor picks one of two app variants, finds the chat database and a preference file in the
 * backup, and opens the backup's manifest.db when it exists. A ContactDAL built from the same two
 * paths supplies contact names, group members, the owner and avatar paths. Backup files are found
 * by hashing a domain joined to a device path and looking first in a two-character subfolder, then
 * in the backup root. Each row loop checks a cancel flag that only Cancel sets and nothing clears.
 * Dispose closes both SQLite helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Data.SQLite;

using ZALRELIN.Device.Base;
using ZALRELIN.Device;
using ZALRELIN.Common.Data;
using ZALRELIN.Common;

namespace JALNERO.SocialApp.WhatsApp.IOS
{
    class WhatsAppDAL : IDisposable
    {
        /// <summary>
        /// Root folder of the device backup. Every hashed file name is looked up under it, both in
        /// a two-character subfolder and at the top level.
        /// </summary>
        string backupDirWithUDID;
        /// <summary>
        /// Resolved path of the chat database. It is the empty string when GetFilePath finds no
        /// file in either layout, and Exists then reports false.
        /// </summary>
        string dbPath;
        /// <summary>
        /// Query helper over the chat database. Every chat, message, attachment and count query in
        /// this class runs through it.
        /// </summary>
        SqliteHelper helper;
        /// <summary>
        /// Query helper over the backup's manifest.db. It stays null when that file is missing, and
        /// GetAttachLocalPath then goes straight to the hashed-path lookup.
        /// </summary>
        SqliteHelper manifestHelper = null;
        /// <summary>
        /// Chooses which app variant the constructor reads: which database and preference file, and
        /// which pair of domain strings.
        /// </summary>
        bool isWAB = false;
        /// <summary>
        /// Shared-group domain prefix. GetChatIcon uses only this one, and GetLocalPath tries it
        /// before appDomain.
        /// </summary>
        string groupDomain;
        /// <summary>
        /// App-container domain prefix. GetLocalPath uses it only after the group-domain hash finds
        /// no file.
        /// </summary>
        string appDomain;
        /// <summary>
        /// Set only by Cancel and never reset, so every later row loop on this instance stops at
        /// its first check.
        /// </summary>
        bool isCancel;
        /// <summary>
        /// Source of contact names, group members, the owner and the avatar-path map (HeaderDic).
        /// It is built from dbPath and the preference path.
        /// </summary>
        ContactDAL contactDAL;

        /// <summary>
        /// isWAB defaults to false, which selects the second branch below. Both branches set all
        /// four of dbPath, preferencePath, groupDomain and appDomain, so nothing later has to check
        /// which variant was picked.
        /// </summary>
        public WhatsAppDAL(string backupDirWithUDID, bool isWAB = false)
        {
            this.backupDirWithUDID = backupDirWithUDID;
            this.isWAB = isWAB;
            string preferencePath = string.Empty;
            if (isWAB)
            {
                // The fixed names are passed to GetFilePath as already-computed hashes, so the
                // same two-layout lookup finds them.
                dbPath = GetFilePath(backupDirWithUDID, "724bd3b98b18518b455a87c1f3ac3a0d189c4466");
                preferencePath = GetFilePath(backupDirWithUDID, "d7246a707f51dd" + "f8b17ee2dddabd9e0a4da5c552");
                groupDomain = "AppDomainGroup-group.net.whatsapp.WhatsAppSMB.shared";
                appDomain = "AppDomain-net.whatsapp.WhatsAppSMB";
            }
            else
            {
                dbPath = GetFilePath(backupDirWithUDID, "7c7fba66680ef796b916b067077cc246adacf01d");
                preferencePath = GetFilePath(backupDirWithUDID, "b8548dc30aa1030d" + "f0ce18ef08b882cf7ab5212f");
                groupDomain = "AppDomainGroup-group.net.whatsapp.WhatsApp.shared";
                appDomain = "AppDomain-net.whatsapp.WhatsApp";
            }

            // The manifest is optional. Without it attachments are found only by hashing candidate
            // device paths.
            string manifestPath = Path.Combine(backupDirWithUDID, "manifest.db");
            if(File.Exists(manifestPath))
            {
                manifestHelper = new SqliteHelper(manifestPath);
            }
            // This helper is opened even when dbPath came back empty. Callers can check Exists
            // first.
            helper = new SqliteHelper(dbPath);

            contactDAL = ContactDAL.GetInstance(dbPath, preferencePath);
        }

        /// <summary>
        /// Releases the chat database helper and, if it was opened, the manifest helper. No method
        /// here checks whether the instance was already disposed, so calls after Dispose go to
        /// closed helpers.
        /// </summary>
        public void Dispose()
        {
            helper.Dispose();
            if (manifestHelper != null)
            {
                manifestHelper.Dispose();
            }
        }

        /// <summary>
        /// Cooperative stop. Running loops break at their next row check. Methods that are not
        /// loops, such as the counts, GetSender and GetAttachmentIdList, ignore the flag.
        /// </summary>
        public void Cancel()
        {
            isCancel = true;
        }

        /// <summary>
        /// True only when a chat database file was actually found by the constructor. It is cheap
        /// to call before any query.
        /// </summary>
        public bool Exists
        {
            get
            {
                return File.Exists(dbPath);
            }
        }

        #region WhatsApp chat

        public int GetChatCount()
        {
            return helper.ExecuteIntScalar("select count(Z_PK) from ZWACHATSESSION");
        }

        /// <summary>
        /// Uses the same group-event filter as selectWhatsappMsgFromChatid, so this count matches
        /// the number of rows GetItems reads for the same chat.
        /// </summary>
        public int GetMsgCount(int chatid)
        {
            return helper.ExecuteIntScalar("select count(Z_PK) from ZWAMESSAGE where ZCHATSESSION = @chatid AND ZGROUPEVENTTYPE not in (26, 30)",
                new SQLiteParameter("@chatid", chatid));
        }

        /// <summary>
        /// Passes the account through to ContactDAL. Member and contact lookups used by GetThreads
        /// and ParseMsgRecord depend on what that class has loaded.
        /// </summary>
        public void LoadContacts(AccountInfo account)
        {
            contactDAL.Load(account);
        }

        /// <summary>
        /// Builds one thread record per chat session. A group chat (chattype other than Friend) gets
        /// all its members as numbers, and a one-to-one chat gets only its partner. Any exception
        /// ends the scan and the partial list is returned.
        /// </summary>
        public List<BaseWhatsappMsgThreadRecord> GetThreads()
        {
            // Records are added as they are built, so a cancel or an exception leaves the threads
            // already processed in the result.
            List<BaseWhatsappMsgThreadRecord> list = new List<BaseWhatsappMsgThreadRecord>();
            try
            {
                // The query orders sessions by their last message id, and that order is kept in
                // the returned list.
                foreach (WhatsappChat chat in helper.ExecuteDataReader<WhatsappChat>(WhatsappMsgSql.selectWhatsappChats))
                {
                    if (isCancel)
                    {
                        break;
                    }
                    BaseWhatsappMsgThreadRecord newItem = new BaseWhatsappMsgThreadRecord();
                    // Fill copies the row's columns into the record first. The icon and number
                    // list are then added on top of what Fill set.
                    chat.Fill(newItem);
                    // The chat's own icon comes from the avatar path stored in HeaderDic under the
                    // session's contact JID. Without that key the record keeps whatever icon Fill
                    // gave it.
                    if (contactDAL.HeaderDic.ContainsKey(chat.contactJID))
                    {
                        newItem.chatIcon = GetChatIcon(contactDAL.HeaderDic[chat.contactJID]);
                    }

                    // The number list is taken from the new record, so members are added straight
                    // into the returned thread.
                    MsgNumberList numberList = newItem.numberInfos;
                    if (chat.chattype != SmsChatType.Friend)
                    {
                        // Group chats: every member ContactDAL returns for this session id is
                        // added, each given an avatar when one can be found.
                        List<MsgNumber> members = contactDAL.GetChatMembers(chat.id);
                        foreach (MsgNumber member in members)
                        {
                            GetContactHeader(member);
                            numberList.Add(member);
                        }
                    }
                    else
                    {
                        // One-to-one chats: only the partner found by contact JID is added. An
                        // unknown JID leaves the number list empty.
                        MsgNumber chatMember = contactDAL.GetContact(chat.contactJID);
                        if (chatMember != null)
                        {
                            GetContactHeader(chatMember);
                            numberList.Add(chatMember);
                        }
                    }

                    list.Add(newItem);
                }
                
            }
            catch (Exception ex)
            {
                Trace.WriteLine("iOS GetThreads: " + ex.Message);
                Trace.WriteLine(ex.StackTrace);
            }
            return list;
        }

        /// <summary>
        /// Gives a contact an avatar in place. It does nothing for null, for a contact that already
        /// has a HeadImage, or for a contact whose ContactUID has no entry in HeaderDic. Errors are
        /// only traced, so one bad avatar never stops the thread scan.
        /// </summary>
        void GetContactHeader(MsgNumber newName)
        {
            try
            {
                if (newName == null || newName.HeadImage != null)
                {
                    return;
                }
                if (string.IsNullOrEmpty(newName.ContactUID) || !contactDAL.HeaderDic.ContainsKey(newName.ContactUID))
                {
                    return;
                }
                var image = GetChatIcon(contactDAL.HeaderDic[newName.ContactUID]);
                if (image != null)
                {
                    newName.HeadImage = new BaseThumbnailImage(image);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message, "GetContactHeader");
            }
        }

        /// <summary>
        /// Finds an avatar file for a stored picture path under the group domain. The .thumb file
        /// is tried first and the .jpg second. Example: for path P it hashes
        /// "&lt;groupDomain&gt;-P.thumb", and only if that file is missing it hashes
        /// "&lt;groupDomain&gt;-P.jpg". It returns null for an empty path or when neither file
        /// exists.
        /// </summary>
        BaseThumbnailImage GetChatIcon(string picturepath)
        {
            if (!string.IsNullOrEmpty(picturepath))
            {
                var thumb = GetFilePath(backupDirWithUDID, ComputeFileHash(groupDomain, picturepath + ".thumb"));
                if (!File.Exists(thumb))
                {
                    thumb = GetFilePath(backupDirWithUDID, ComputeFileHash(groupDomain, picturepath + ".jpg"));
                }
                if (File.Exists(thumb))
                {
                    return new BaseThumbnailImage(thumb, null);
                }
            }
            return null;
        }

        #endregion

        #region WhatsApp message

        /// <summary>
        /// Maps each message record of one chat to its raw message-type value, in the query's sort
        /// order. No try block wraps this loop, so query or parse errors reach the caller. A cancel
        /// returns the messages read so far.
        /// </summary>
        public Dictionary<BaseWhatsappMessageRecord, int> GetItems(IWhatsappThread thread)
        {
            Dictionary<BaseWhatsappMessageRecord, int> list = new Dictionary<BaseWhatsappMessageRecord, int>();
            foreach (WhatsappMsg msg in helper.ExecuteDataReader<WhatsappMsg>(WhatsappMsgSql.selectWhatsappMsgFromChatid,
                new SQLiteParameter("@chatid", thread.Id)))
            {
                if (isCancel)
                {
                    break;
                }
                // ParseMsgRecord may look up the sender in ContactDAL before the row is copied
                // into the record.
                BaseWhatsappMessageRecord item = ParseMsgRecord(msg);
                list.Add(item, msg.msgtype);
            }
            return list;
        }

        /// <summary>
        /// Counts every starred row. SelectStarredMsg also drops the filtered group-event types, so
        /// the list can be shorter than this count.
        /// </summary>
        public int GetStarredMsgCount()
        {
            return helper.ExecuteIntScalar("select count(Z_PK) from ZWAMESSAGE  WHERE ZSTARRED = 1");
        }

        /// <summary>
        /// Same shape as GetItems, but each record maps to its chat session id rather than its
        /// message type, so callers can group starred messages by chat.
        /// </summary>
        public Dictionary<BaseWhatsappMessageRecord, int> GetStarredMsgList()
        {
            Dictionary<BaseWhatsappMessageRecord, int> list = new Dictionary<BaseWhatsappMessageRecord, int>();
            foreach (WhatsappMsg msg in helper.ExecuteDataReader<WhatsappMsg>(WhatsappMsgSql.SelectStarredMsg))
            {
                if (isCancel)
                {
                    break;
                }
                BaseWhatsappMessageRecord item = ParseMsgRecord(msg);
                list.Add(item, msg.chatid);
            }
            return list;
        }

        /// <summary>
        /// Fills in the sender's JID and name on the raw row before copying it. A nonzero
        /// group-member id is resolved through ContactDAL first. Otherwise, when fromJID contains a
        /// hyphen and toJID is set, toJID is resolved. Example: memberid 0, fromJID "123-456@g",
        /// toJID "789@s" means the contact for "789@s" is looked up. When no lookup applies or it
        /// finds nothing, the JID and name Fill copies are whatever the row already had.
        /// </summary>
        BaseWhatsappMessageRecord ParseMsgRecord(WhatsappMsg item)
        {
            if (item.memberid != 0)
            {
                MsgNumber fromMem = contactDAL.GetContactByMemberId(item.memberid);
                if (fromMem != null)
                {
                    item.memberJID = fromMem.ContactUID;
                    item.memberName = fromMem.ContactName;
                }
            }
            else if (!string.IsNullOrEmpty(item.fromJID) && item.fromJID.Contains("-")
                && !string.IsNullOrEmpty(item.toJID))
            {
                MsgNumber fromMem = contactDAL.GetContact(item.toJID);
                if (fromMem != null)
                {
                    item.memberJID = fromMem.ContactUID;
                    item.memberName = fromMem.ContactName;
                }
            }

            BaseWhatsappMessageRecord newItem = new BaseWhatsappMessageRecord();
            item.Fill(newItem);
            return newItem;
        }

        #endregion

        #region WhatsApp message attachment

        /// <summary>
        /// Text messages skip the query and get an empty list. A failed query is traced and also
        /// gives an empty list, because list keeps its initial empty value when the assignment
        /// never happens.
        /// </summary>
        public List<int> GetAttachmentIdList(IWhatsappMsgItem msgItem)
        {
            List<int> list = new List<int>();
            if (msgItem.MsgType != MsgType.Text)
            {
                try
                {
                    list = helper.ExecuteIntList(WhatsappMsgSql.SelectWhatsappAttachmentIDListFromMsgid,
                        new SQLiteParameter("@msgid", msgItem.Id));
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.StackTrace, "GetAttachmentIdList");
                }
            }
            return list;
        }

        /// <summary>
        /// Builds an attachment record and sets its media type from the message type. It then
        /// resolves the attachment and thumbnail device paths to files in the backup. Types not in
        /// the switch keep whatever mediaType Fill set. Both local paths are left untouched when
        /// the device path is empty, and they become the empty string when no file is found.
        /// </summary>
        BaseWhatsappMsgAttachmentRecord ParseAttachRecord(WhatsappAttachment item, MsgType msgType)
        {
            BaseWhatsappMsgAttachmentRecord newItem = new BaseWhatsappMsgAttachmentRecord();
            item.Fill(newItem);

            switch (msgType)
            {
                case MsgType.Text:
                    // Text is also what GetMsgType returns for unlisted types, so such attachments
                    // are classified by file name and extension here.
                    GetDocumentType(newItem);                    
                    break;
                case MsgType.Audio:
                    newItem.mediaType = MediaType.AudioMsg;
                    break;
                case MsgType.Image:
                    newItem.mediaType = MediaType.ImageMsg;
                    break;
                case MsgType.Video:
                    newItem.mediaType = MediaType.VideoMsg;
                    break;
                case MsgType.Location:
                    newItem.mediaType = MediaType.Location;
                    // A location without a title gets "latitude_longitude" as its title. For
                    // example, 12.5 and 3.25 give "12.5_3.25".
                    if (!string.IsNullOrEmpty(item.title))
                    {
                        newItem.title = item.title;
                    }
                    else
                    {
                        newItem.title = string.Format("{0}_{1}", item.latitude, item.longitude);
                    }
                    break;
                case MsgType.vCard:
                    newItem.mediaType = MediaType.Contact;
                    // Both contact-card fields are cut at the name separator. Null or empty values
                    // become "".
                    newItem.title = filterchars(newItem.title);
                    newItem.vcardname = filterchars(newItem.vcardname);
                    break;
                case MsgType.Emotion:
                    newItem.mediaType = MediaType.EmotionMsg;
                    break;
                case MsgType.DocData:
                    newItem.mediaType = MediaType.Document;
                    // A document with a MIME type takes its media type from that MIME type.
                    // Otherwise it stays Document.
                    if (!string.IsNullOrEmpty(newItem.mimeType))
                    {
                        newItem.mediaType = MediaTypeHelper.MediaTypeByMimeType(newItem.mimeType);
                    }
                    break;
            }

            if (!string.IsNullOrEmpty(item.attachmentpath))
            {
                newItem.localpath = GetAttachLocalPath(item.attachmentpath);                
            }
            if (!string.IsNullOrEmpty(item.thumbpath))
            {
                newItem.localthumb = GetAttachLocalPath(item.thumbpath);
            }

            return newItem;
        }

        /// <summary>
        /// Classifies a document by name. It first combines the title and file-name lookups with a
        /// bitwise OR, then falls back to the extension field only while the result is None.
        /// AppData from those lookups is turned into Document. Only when the type is still None
        /// does a hand-made extension check run, and that check can set AppData again for .apk.
        /// </summary>
        void GetDocumentType(BaseWhatsappMsgAttachmentRecord newItem)
        {
            newItem.mediaType = MediaTypeHelper.MediaTypeByFileName(newItem.title)
                | MediaTypeHelper.MediaTypeByFileName(newItem.fileName);
            if(newItem.mediaType == MediaType.None && !string.IsNullOrEmpty(newItem.extension))
            {
                newItem.mediaType = MediaTypeHelper.MediaTypeByExtension(newItem.extension);
            }
            if (newItem.mediaType == MediaType.AppData)
            {
                newItem.mediaType = MediaType.Document;
            }
            if (newItem.mediaType == MediaType.None)
            {
                // The extension comes from the title first and from fileName only when the title
                // gives none. Example: title "notes" and fileName "a.OPUS" give ".opus", which
                // makes AudioMsg.
                string ext = string.Empty;
                try
                {
                    if(!string.IsNullOrEmpty(newItem.title))
                    {
                        ext = Path.GetExtension(newItem.title).ToLower();
                    }
                    if (string.IsNullOrEmpty(ext) && !string.IsNullOrEmpty(newItem.fileName))
                    {
                        ext = Path.GetExtension(newItem.fileName).ToLower();
                    }
                }
                catch
                {                    
                }
                if(ext == ".apk")
                {
                    newItem.mediaType = MediaType.AppData;
                }
                else if(ext == ".dat" || ext == ".txt")
                {
                    // .dat and .txt become Unknown. Any other unmatched extension leaves the type
                    // as None.
                    newItem.mediaType = MediaType.Unknown;
                }
                else if(ext == ".opus")
                {
                    newItem.mediaType = MediaType.AudioMsg;
                }
            }
        }

        /// <summary>
        /// Keeps the text before the first "_$!&lt;Name-Separator&gt;!$_". Example:
        /// "Ann_$!&lt;Name-Separator&gt;!$_Lee" gives "Ann". Because the check is idx &gt; 0, a
        /// separator at position 0 leaves the string whole. Null or empty input gives "".
        /// </summary>
        private string filterchars(string name)
        {
            if(string.IsNullOrEmpty(name))
            {
                return "";
            }
            int idx = name.IndexOf("_$!<Name-Separator>!$_");
            if(idx > 0)
            {
                name = name.Substring(0, idx);
            }
            return name;
        }

        /// <summary>
        /// Maps a device-side media path to a file in the backup. It tries the manifest first: the
        /// first Files row whose relativePath contains the device path. It then tries the hashed
        /// path under a Message prefix and under a Library prefix, each checked in both domains. It
        /// returns the empty string and traces the path when nothing is found.
        /// </summary>
        string GetAttachLocalPath(string devPath)
        {
            if(!string.IsNullOrEmpty(devPath))
            {
                if(manifestHelper != null)
                {
                    try
                    {
                        // Single quotes are doubled because the path is formatted straight into
                        // the SQL literal. The LIKE '%…%' pattern returns whichever matching row
                        // comes first when several files contain the same fragment.
                        string fileid = manifestHelper.ExecuteStringScalar(string.Format(
                            "SELECT fileID FROM Files WHERE relativePath LIKE '%{0}%'", devPath.Replace("'", "''")));
                        // If the manifest names a file id that is missing on disk, the lookup
                        // falls through to the hash-based search below instead of returning.
                        if(!string.IsNullOrEmpty(fileid))
                        {
                            string file = GetFilePath(backupDirWithUDID, fileid);
                            if (!string.IsNullOrEmpty(file))
                            {
                                return file;
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        Trace.WriteLine(e.Message, "GetAttachLocalPath");
                    }
                }

                string targetPath = string.Empty;
                string rPath = devPath;
                // One leading slash is removed so that "/Media/a.jpg" and "Media/a.jpg" are
                // handled the same way.
                if (rPath.StartsWith("/"))
                {
                    rPath = rPath.Substring(1);
                }
                
                // Only paths under Media/ get a candidate. For any other path targetPath stays
                // empty, both prefix checks below fail, and the method ends with the not-found
                // trace.
                if (rPath.StartsWith("Media/"))
                {
                    // Example: "Media/x/a.jpg" becomes the candidate "Message/Media/x/a.jpg". The
                    // check below only passes when the combine produces that prefix.
                    targetPath = UnixPath.Combine("Message", rPath);
                }

                if (targetPath.StartsWith("Message/Media/"))
                {
                    string tmp = string.Empty;
                    if (GetLocalPath(targetPath, ref tmp))
                    {
                        return tmp;
                    }
                }
                
                // Second candidate for the same path, such as "Library/Media/x/a.jpg". It is used
                // only when the Message candidate found no file in either domain.
                if (rPath.StartsWith("Media/"))
                {
                    targetPath = UnixPath.Combine("Library", rPath);                    
                }

                if (targetPath.StartsWith("Library/Media/"))
                {
                    string tmp = string.Empty;
                    if (GetLocalPath(targetPath, ref tmp))
                    {
                        return tmp;
                    }
                }
            }
            Trace.WriteLine(devPath, "iOSAttach_No_Found");
            return string.Empty;
        }

        /// <summary>
        /// Hashes the device path with the group domain first and the app domain second. It reports
        /// success when either hash names an existing file. path always holds the last attempt's
        /// result, which is empty on failure.
        /// </summary>
        bool GetLocalPath(string devicepath, ref string path)
        {
            string filehash = ComputeFileHash(groupDomain, devicepath);                        
            path = GetFilePath(backupDirWithUDID, filehash);
            if (string.IsNullOrEmpty(path))
            {
                filehash = ComputeFileHash(appDomain, devicepath);
                path = GetFilePath(backupDirWithUDID, filehash);
            }
            if (!string.IsNullOrEmpty(path))
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Public and static so other code can resolve backup files without an instance. It checks
        /// the subfolder layout before the flat one. Example: hash "ab12…" tries
        /// &lt;root&gt;/ab/ab12… first, then &lt;root&gt;/ab12…, and returns "" when neither
        /// exists. A hash shorter than two characters makes Substring throw.
        /// </summary>
        public static string GetFilePath(string backupDirWithUDID, string filehash)
        {
            string newfilepath = Path.Combine(Path.Combine(backupDirWithUDID, filehash.Substring(0, 2)), filehash);
            string oldfilepath = Path.Combine(backupDirWithUDID, filehash);
            if (File.Exists(newfilepath))
            {
                return newfilepath;
            }
            if (File.Exists(oldfilepath))
            {
                return oldfilepath;
            }
            return string.Empty;
        }

        /// <summary>
        /// The name being hashed is the domain, a hyphen, then the device path. For example
        /// "&lt;groupDomain&gt;-Message/Media/x/a.jpg" is encoded as UTF-8 and hashed with
        /// HashHelper.ComputeSHA1.
        /// </summary>
        string ComputeFileHash(string domain, string devicepath)
        {
            var file = domain + "-" + devicepath;
            return HashHelper.ComputeSHA1(file, System.Text.Encoding.UTF8);
        }        

        #endregion

        #region export attachment
        /// <summary>
        /// Works out who sent a message by its row id. An empty from-JID returns the owner. A
        /// nonzero group-member id is resolved as a group member, and any other message is resolved
        /// by its from-JID. It returns null when no row matches, a lookup finds nothing, or the
        /// query throws.
        /// </summary>
        public MsgNumber GetSender(int msgId, AccountInfo account)
        {
            try
            {
                WhatsappMember sender = helper.ExecuteDataItem<WhatsappMember>("SELECT ZGROUPMEMBER as id, ZFROMJID as name FROM ZWAMESSAGE WHERE Z_PK=@msgid",
                    new SQLiteParameter("@msgid", msgId));
                if (sender != null)
                {
                    if(string.IsNullOrEmpty(sender.name))
                    {
                        return contactDAL.Owner;
                    }
                    if (sender.id != 0)
                    {
                        return contactDAL.GetContactByMemberId(sender.id);
                    }
                    else
                    {
                        return contactDAL.GetContact(sender.name);
                    }
                }
            }
            catch(Exception e)
            {
                Trace.WriteLine(e.Message, "GetSender");
            }
            return null;
        }

        /// <summary>
        /// Converts the stored message type to the program's type. Notice and MessageRemoved both
        /// become System, and any type not listed falls back to Text, which ParseAttachRecord then
        /// treats as a document.
        /// </summary>
        MsgType GetMsgType(WhatsappMsgType msgtype)
        {
            switch(msgtype)
            {
                case WhatsappMsgType.Text:
                    return MsgType.Text;
                case WhatsappMsgType.Audio:
                    return MsgType.Audio;
                case WhatsappMsgType.Video:
                    return MsgType.Video;
                case WhatsappMsgType.Image:
                    return MsgType.Image;
                case WhatsappMsgType.vCard:
                    return MsgType.vCard;
                case WhatsappMsgType.Location:
                    return MsgType.Location;
                case WhatsappMsgType.Emotion:
                    return MsgType.Emotion;
                case WhatsappMsgType.GroupEvent:
                    return MsgType.GroupEvent;
                case WhatsappMsgType.Notice:
                    return MsgType.System;
                case WhatsappMsgType.MessageRemoved:
                    return MsgType.System;
                case WhatsappMsgType.Document:
                    return MsgType.DocData;                
            }
            return MsgType.Text;
        }

        /// <summary>
        /// Returns the number of messages that have a media item, filtered by kind. On a query
        /// error it traces the kind and returns 0, so callers cannot tell an error from an empty
        /// backup.
        /// </summary>
        public int GetAttachmentTotalCountByKind(AttachmentKind kind)
        {
            string sql = string.Empty;
            switch(kind)
            {
                case AttachmentKind.Photo:
                    sql = WhatsappMsgSql.SelectAllPhotoAttachmentTotalCount;
                    break;
                case AttachmentKind.Video:
                    sql = WhatsappMsgSql.SelectAllVideoAttachmentTotalCount;
                    break;
                case AttachmentKind.Audio:
                    sql = WhatsappMsgSql.SelectAllAudioAttachmentTotalCount;
                    break;
                case AttachmentKind.Others:
                    sql = WhatsappMsgSql.SelectAllOthersAttachmentTotalCount;
                    break;
                case AttachmentKind.All:
                // Unknown kinds are counted like All. The same fallback appears in every kind
                // switch in this region.
                default:
                    sql = WhatsappMsgSql.SelectAllWhatsAppAttachmentTotalCount;
                    break;

            }
            int count = 0;
            try
            {
                count = helper.ExecuteIntScalar(sql);
            }
            catch(Exception e)
            {
                Trace.WriteLine("GetAttachmentTotalCountByKind Kind: " + kind.ToString());
                Trace.WriteLine(e.Message, "GetAttachmentTotalCountByKind Error");
                Trace.WriteLine(e.StackTrace);
            }
            return count;
        }

        /// <summary>
        /// Pages through attachments with SQLite LIMIT offset,count, newest media ids first. Each
        /// record maps to its chat session id. A row that fails to parse is traced and skipped, so
        /// a page can hold fewer than count entries.
        /// </summary>
        public Dictionary<BaseWhatsappMsgAttachmentRecord, int> GetRangeAttachmentsByKind(AttachmentKind kind, int startIndex, int count)
        {
            string sql = string.Empty;
            switch (kind)
            {
                case AttachmentKind.Photo:
                    sql = WhatsappMsgSql.SelectPhotoAttachmentByRange;
                    break;
                case AttachmentKind.Video:
                    sql = WhatsappMsgSql.SelectVideoAttachmentByRange;
                    break;
                case AttachmentKind.Audio:
                    sql = WhatsappMsgSql.SelectAudioAttachmentByRange;
                    break;
                case AttachmentKind.Others:
                    sql = WhatsappMsgSql.SelectOthersAttachmentByRange;
                    break;
                case AttachmentKind.All:
                default:
                    sql = WhatsappMsgSql.SelectWhatsAppAttachemntByRange;
                    break;
            }

            Dictionary<BaseWhatsappMsgAttachmentRecord, int> list = new Dictionary<BaseWhatsappMsgAttachmentRecord, int>();
            foreach (WhatsappAttachment ser in helper.ExecuteDataReader<WhatsappAttachment>(sql,
                new SQLiteParameter("@startIndex", startIndex), new SQLiteParameter("@count", count)))
            {
                if (isCancel)
                {
                    break;
                }
                try
                {
                    BaseWhatsappMsgAttachmentRecord item = ParseAttachRecord(ser, GetMsgType(ser.msgtype));
                    list.Add(item, ser.chatid);
                }
                catch(Exception e)
                {
                    Trace.WriteLine(e.Message, "GetRangeAttachmentsByKind Error");
                    Trace.WriteLine(e.StackTrace);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the first row for this message id that parses, or null. A row that throws is
        /// traced and the next row is tried. caption is written only for image or video attachments
        /// with a title; otherwise it keeps the caller's value.
        /// </summary>
        public BaseWhatsappMsgAttachmentRecord GetAttachmentByMsgId(int id, ref string caption)
        {
            foreach (WhatsappAttachment ser in helper.ExecuteDataReader<WhatsappAttachment>(WhatsappMsgSql.SelectWhatsAppAttachmentByMsgId,
                new SQLiteParameter("@id", id)))
            {
                try
                {
                    BaseWhatsappMsgAttachmentRecord item = ParseAttachRecord(ser, GetMsgType(ser.msgtype));
                    if(!string.IsNullOrEmpty(ser.title))
                    {
                        if(item.mediaType == MediaType.ImageMsg || item.mediaType == MediaType.VideoMsg)
                        {
                            caption = ser.title;
                        }
                    }
                    return item;
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message, "GetAttachmentById Error");
                    Trace.WriteLine(e.StackTrace);
                }
            }
            return null;
        }

        /// <summary>
        /// Same as GetAttachmentByMsgId, but the rows are matched by the message's media-item id
        /// instead of the message id.
        /// </summary>
        public BaseWhatsappMsgAttachmentRecord GetAttachmentByAttachId(int id, ref string caption)
        {
            foreach (WhatsappAttachment ser in helper.ExecuteDataReader<WhatsappAttachment>(WhatsappMsgSql.SelectWhatsAppAttachmentByAttachId,
                new SQLiteParameter("@id", id)))
            {
                try
                {
                    BaseWhatsappMsgAttachmentRecord item = ParseAttachRecord(ser, GetMsgType(ser.msgtype));
                    if (!string.IsNullOrEmpty(ser.title))
                    {
                        if (item.mediaType == MediaType.ImageMsg || item.mediaType == MediaType.VideoMsg)
                        {
                            caption = ser.title;
                        }
                    }
                    return item;
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message, "GetAttachmentById Error");
                    Trace.WriteLine(e.StackTrace);
                }
            }
            return null;
        }

        /// <summary>
        /// Two-step paging. It first loads every matching (chatid, msgtype, createtime, mediaid)
        /// row in ascending media id order. It then queries the media row only for indexes
        /// startIndex up to startIndex+count-1. Example: startIndex 10 and count 5 read indexes
        /// 10–14 and stop at 15. A count of 0 returns an empty list. startIndex must not be
        /// negative, because mediaids[i] would throw.
        /// </summary>
        public List<iOSMsgAttchmentRecord> GetKindAttachmentsRangeList(AttachmentKind kind, int startIndex, int count)
        {
            string sql_step1 = string.Empty;
            switch (kind)
            {
                case AttachmentKind.Photo:
                    sql_step1 = WhatsappMsgSql.SelectAllPhotoAttachment_Step1;
                    break;
                case AttachmentKind.Video:
                    sql_step1 = WhatsappMsgSql.SelectAllVideoAttachment_Step1;
                    break;
                case AttachmentKind.Audio:
                    sql_step1 = WhatsappMsgSql.SelectAllAudioAttachment_Step1;
                    break;
                case AttachmentKind.Others:
                    sql_step1 = WhatsappMsgSql.SelectAllOthersAttachment_Step1;
                    break;
                case AttachmentKind.All:
                default:
                    sql_step1 = WhatsappMsgSql.SelectAllWhatsappAttachments_Step1;
                    break;
            }

            List<iOSMsgAttchmentRecord> list = new List<iOSMsgAttchmentRecord>();
            // This list holds every matching message row in memory, whatever the page size. That
            // is why it is cleared and a collection is forced at the end.
            List<WhatsappAttachment> mediaids = helper.ExecuteDataList<WhatsappAttachment>(sql_step1);
            for (int i = startIndex; i < mediaids.Count; i++)
            {
                WhatsappAttachment wa = mediaids[i];
                // The window is checked before the query, so no media row is fetched past the
                // page.
                if(i - startIndex >= count)
                {
                    break;
                }
                WhatsappAttachment ser = helper.ExecuteDataItem<WhatsappAttachment>(WhatsappMsgSql.SelectKindAttachments_Step2,
                    new SQLiteParameter("mediaid", wa.id));
                // A media id with no media row is skipped.
                if (ser == null)
                {
                    continue;
                }
                // The step-2 query reads only ZWAMEDIAITEM, so the chat id, message type and time
                // must be copied from the step-1 row before parsing.
                ser.chatid = wa.chatid;
                ser.msgtype = wa.msgtype;
                ser.createtime = wa.createtime;
                // Cancel is checked after the media row has already been fetched, so at most one
                // extra query runs before the loop stops.
                if (isCancel)
                {
                    break;
                }
                try
                {
                    BaseWhatsappMsgAttachmentRecord item = ParseAttachRecord(ser, GetMsgType(ser.msgtype));
                    iOSMsgAttchmentRecord msgrecord = new iOSMsgAttchmentRecord();
                    msgrecord.record = item;
                    msgrecord.chatid = ser.chatid;
                    if (!string.IsNullOrEmpty(ser.title))
                    {
                        if (item.mediaType == MediaType.ImageMsg || item.mediaType == MediaType.VideoMsg)
                        {
                            // Only image and video titles count as captions. Other kinds keep the
                            // caption field unset.
                            msgrecord.caption = ser.title;
                        }
                    }
                    list.Add(msgrecord);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message, "GetRangeAttachmentsByKind Error");
                    Trace.WriteLine(e.StackTrace);
                }
            }
            mediaids.Clear();
            mediaids = null;
            GC.Collect();
            return list;
        }

        /// <summary>
        /// Same two-step window as GetKindAttachmentsRangeList, but the result is a dictionary from
        /// record to chat id and carries no captions. Its ascending media id order differs from the
        /// descending order of GetRangeAttachmentsByKind, so the two methods give different pages
        /// for the same startIndex.
        /// </summary>
        public Dictionary<BaseWhatsappMsgAttachmentRecord, int> GetKindAttachmentsByRange(AttachmentKind kind, int startIndex, int count)
        {
            string sql_step1 = string.Empty;
            switch(kind)
            {
                case AttachmentKind.Photo:
                    sql_step1 = WhatsappMsgSql.SelectAllPhotoAttachment_Step1;
                    break;
                case AttachmentKind.Video:
                    sql_step1 = WhatsappMsgSql.SelectAllVideoAttachment_Step1;
                    break;
                case AttachmentKind.Audio:
                    sql_step1 = WhatsappMsgSql.SelectAllAudioAttachment_Step1;
                    break;
                case AttachmentKind.Others:
                    sql_step1 = WhatsappMsgSql.SelectAllOthersAttachment_Step1;
                    break;
                case AttachmentKind.All:
                default:
                    sql_step1 = WhatsappMsgSql.SelectAllWhatsappAttachments_Step1;
                    break;
            }

            Dictionary<BaseWhatsappMsgAttachmentRecord, int> list = new Dictionary<BaseWhatsappMsgAttachmentRecord, int>();
            List<WhatsappAttachment> mediaids = helper.ExecuteDataList<WhatsappAttachment>(sql_step1);

            for (int i = startIndex; i < mediaids.Count; i++)
            {
                WhatsappAttachment wa = mediaids[i];
                if (i - startIndex >= count)
                {
                    break;
                }
                WhatsappAttachment ser = helper.ExecuteDataItem<WhatsappAttachment>(WhatsappMsgSql.SelectKindAttachments_Step2,
                    new SQLiteParameter("mediaid", wa.id));
                if (ser == null)
                {
                    continue;
                }
                ser.chatid = wa.chatid;
                ser.msgtype = wa.msgtype;
                ser.createtime = wa.createtime;
                if (isCancel)
                {
                    break;
                }
                try
                {
                    BaseWhatsappMsgAttachmentRecord item = ParseAttachRecord(ser, GetMsgType(ser.msgtype));
                    list.Add(item, ser.chatid);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message, "GetRangeAttachmentsByKind Error");
                    Trace.WriteLine(e.StackTrace);
                }
            }
            mediaids.Clear();
            mediaids = null;
            GC.Collect();
            return list;
        }

        /// <summary>
        /// SQL text for this class. Each date column is converted with DATETIME after a fixed
        /// offset is added, read as 'unixepoch' and shifted to 'localtime', so times come back as
        /// local-time text rather than numbers.
        /// </summary>
        static class WhatsappMsgSql
        {
            public const string selectWhatsappChats =
                "select a.Z_PK as id, a.ZFLAGS as flag, a.ZHIDDEN as hidden, a.ZSESSIONTYPE as chattype, a.ZGROUPINFO as groupid, a.ZLASTMESSAGE as lastmsgid, DATETIME(a.ZLASTMESSAGEDATE + 978307200, 'unixepoch', 'localtime') as time, a.ZCONTACTJID as contactJID, a.ZPARTNERNAME as chatname, b.ZTEXT as snippet, a.ZCONTACTIDENTIFIER as contactId  from ZWACHATSESSION as a left join ZWAMESSAGE as b on (a.Z_PK=b.ZCHATSESSION and a.ZLASTMESSAGE=b.Z_PK) where ZCONTACTJID not like '%@status'  ORDER by a.ZLASTMESSAGE";

            public const string SelectAllWhatsappMsg =
                "select Z_PK as id, ZDOCID as docid, ZFLAGS as flag, ZGROUPEVENTTYPE as grouptype, ZISFROMME as isfromme, ZMESSAGESTATUS as msgstatus, ZMESSAGETYPE as msgtype, ZSORT as sort, ZMEDIAITEM as attachmentid, ZPARENTMESSAGE as parentmsgid, DATETIME(ZMESSAGEDATE + 978307200, 'unixepoch', 'localtime') as msgtime, DATETIME(ZSENTDATE + 978307200, 'unixepoch', 'localtime') as sendtime, ZFROMJID as fromJID, ZSTANZAID as stanzaid, ZTEXT as text, ZTOJID as toJID, ZGROUPMEMBER as memberid, ZCHATSESSION as chatid from ZWAMESSAGE ";

            /// <summary>
            /// Reads one chat's messages in ZSORT order, excluding group-event types 26 and 30.
            /// GetMsgCount uses the same filter.
            /// </summary>
            public const string selectWhatsappMsgFromChatid =
                "select Z_PK as id, ZDOCID as docid, ZFLAGS as flag, ZGROUPEVENTTYPE as grouptype, ZISFROMME as isfromme, ZMESSAGESTATUS as msgstatus, ZMESSAGETYPE as msgtype, ZSORT as sort, ZMEDIAITEM as attachmentid, ZPARENTMESSAGE as parentmsgid, DATETIME(ZMESSAGEDATE + 978307200, 'unixepoch', 'localtime') as msgtime, DATETIME(ZSENTDATE + 978307200, 'unixepoch', 'localtime') as sendtime, ZFROMJID as fromJID, ZSTANZAID as stanzaid, ZTEXT as text, ZTOJID as toJID, ZGROUPMEMBER as memberid, ZCHATSESSION as chatid from ZWAMESSAGE  where ZCHATSESSION = @chatid AND ZGROUPEVENTTYPE not in (26, 30) order by sort";

            public const string SelectStarredMsg = "select Z_PK as id, ZDOCID as docid, ZFLAGS as flag, ZGROUPEVENTTYPE as grouptype, ZISFROMME as isfromme, ZMESSAGESTATUS as msgstatus, ZMESSAGETYPE as msgtype, ZSORT as sort, ZMEDIAITEM as attachmentid, ZPARENTMESSAGE as parentmsgid, DATETIME(ZMESSAGEDATE + 978307200, 'unixepoch', 'localtime') as msgtime, DATETIME(ZSENTDATE + 978307200, 'unixepoch', 'localtime') as sendtime, ZFROMJID as fromJID, ZSTANZAID as stanzaid, ZTEXT as text, ZTOJID as toJID, ZGROUPMEMBER as memberid, ZCHATSESSION as chatid from ZWAMESSAGE  WHERE ZSTARRED = 1 AND ZGROUPEVENTTYPE not in (26, 30)";

            public const string selectWhatsappAttachmentFromMsgid =
                "select Z_PK as id, ZFILESIZE as filesize, ZMEDIAORIGIN as origin, ZMOVIEDURATION as duration, ZLATITUDE as latitude, ZLONGITUDE as longitude, DATETIME(ZMEDIAURLDATE + 978307200, 'unixepoch', 'localtime') as createtime, ZAUTHORNAME as authorname,  ZMEDIALOCALPATH as attachmentpath, ZMEDIAURL as attachmenturl, ZTITLE as title, ZVCARDNAME as vcardname, ZVCARDSTRING as vcardstring, ZXMPPTHUMBPATH as thumbpath, ZMESSAGE as msgid from ZWAMEDIAITEM  where ZMESSAGE = @msgid";

            public const string SelectWhatsappAttachmentIDListFromMsgid = "select Z_PK as id from ZWAMEDIAITEM where ZMESSAGE = @msgid";

            /// <summary>
            /// Counts messages that have a media item, not media rows. The kind variants below
            /// filter on message type 1, 3, 2 or any other type.
            /// </summary>
            public const string SelectAllWhatsAppAttachmentTotalCount = "SELECT COUNT(Z_PK) from ZWAMESSAGE WHERE ZMEDIAITEM is not null";

            public const string SelectAllWhatsappAttachments =
                "SELECT a.Z_PK as id, a.ZFILESIZE as filesize, a.ZMEDIAORIGIN as origin, a.ZMOVIEDURATION as duration, a.ZLATITUDE as latitude, a.ZLONGITUDE as longitude, DATETIME(b.ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, a.ZAUTHORNAME as authorname, a.ZMEDIALOCALPATH as attachmentpath, a.ZMEDIAURL as attachmenturl, a.ZTITLE as title, a.ZVCARDNAME as vcardname, a.ZVCARDSTRING as vcardstring, a.ZXMPPTHUMBPATH as thumbpath, a.ZMESSAGE as msgid, b.ZCHATSESSION as chatid, b.ZMESSAGETYPE as msgtype FROM (SELECT ZCHATSESSION, ZMESSAGETYPE, ZMESSAGEDATE, ZMEDIAITEM FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null) as b LEFT JOIN ZWAMEDIAITEM as a ON a.Z_PK == b.ZMEDIAITEM";

            public const string SelectWhatsAppAttachemntByRange =
                "SELECT a.Z_PK as id, a.ZFILESIZE as filesize, a.ZMEDIAORIGIN as origin, a.ZMOVIEDURATION as duration, a.ZLATITUDE as latitude, a.ZLONGITUDE as longitude, DATETIME(b.ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, a.ZAUTHORNAME as authorname, a.ZMEDIALOCALPATH as attachmentpath, a.ZMEDIAURL as attachmenturl, a.ZTITLE as title, a.ZVCARDNAME as vcardname, a.ZVCARDSTRING as vcardstring, a.ZXMPPTHUMBPATH as thumbpath, a.ZMESSAGE as msgid, b.ZCHATSESSION as chatid, b.ZMESSAGETYPE as msgtype FROM (SELECT ZCHATSESSION, ZMESSAGETYPE, ZMESSAGEDATE, ZMEDIAITEM FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null) as b LEFT JOIN ZWAMEDIAITEM as a ON a.Z_PK == b.ZMEDIAITEM ORDER BY id DESC LIMIT @startIndex, @count";

            /// <summary>
            /// Matches on the message's own id. A message without a media item gives no row.
            /// </summary>
            public const string SelectWhatsAppAttachmentByMsgId =
                "SELECT a.Z_PK as id, a.ZFILESIZE as filesize, a.ZMEDIAORIGIN as origin, a.ZMOVIEDURATION as duration, a.ZLATITUDE as latitude, a.ZLONGITUDE as longitude, DATETIME(b.ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, a.ZAUTHORNAME as authorname, a.ZMEDIALOCALPATH as attachmentpath, a.ZMEDIAURL as attachmenturl, a.ZTITLE as title, a.ZVCARDNAME as vcardname, a.ZVCARDSTRING as vcardstring, a.ZXMPPTHUMBPATH as thumbpath, a.ZMESSAGE as msgid, b.ZCHATSESSION as chatid, b.ZMESSAGETYPE as msgtype FROM (SELECT ZCHATSESSION, ZMESSAGETYPE, ZMESSAGEDATE, ZMEDIAITEM FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null AND Z_PK= @id) as b LEFT JOIN ZWAMEDIAITEM as a ON a.Z_PK == b.ZMEDIAITEM";

            /// <summary>
            /// Matches on the media-item id stored in the message, so one media item shared by
            /// several messages gives several rows.
            /// </summary>
            public const string SelectWhatsAppAttachmentByAttachId =
                "SELECT a.Z_PK as id, a.ZFILESIZE as filesize, a.ZMEDIAORIGIN as origin, a.ZMOVIEDURATION as duration, a.ZLATITUDE as latitude, a.ZLONGITUDE as longitude, DATETIME(b.ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, a.ZAUTHORNAME as authorname, a.ZMEDIALOCALPATH as attachmentpath, a.ZMEDIAURL as attachmenturl, a.ZTITLE as title, a.ZVCARDNAME as vcardname, a.ZVCARDSTRING as vcardstring, a.ZXMPPTHUMBPATH as thumbpath, a.ZMESSAGE as msgid, b.ZCHATSESSION as chatid, b.ZMESSAGETYPE as msgtype FROM (SELECT ZCHATSESSION, ZMESSAGETYPE, ZMESSAGEDATE, ZMEDIAITEM FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMEDIAITEM= @id) as b LEFT JOIN ZWAMEDIAITEM as a ON a.Z_PK == b.ZMEDIAITEM";

            public const string SelectAllPhotoAttachmentTotalCount = "SELECT COUNT(Z_PK) from ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMESSAGETYPE = 1";

            public const string SelectAllPhotoAttachment =
                "SELECT a.Z_PK as id, a.ZFILESIZE as filesize, a.ZMEDIAORIGIN as origin, a.ZMOVIEDURATION as duration, a.ZLATITUDE as latitude, a.ZLONGITUDE as longitude, DATETIME(b.ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, a.ZAUTHORNAME as authorname, a.ZMEDIALOCALPATH as attachmentpath, a.ZMEDIAURL as attachmenturl, a.ZTITLE as title, a.ZVCARDNAME as vcardname, a.ZVCARDSTRING as vcardstring, a.ZXMPPTHUMBPATH as thumbpath, a.ZMESSAGE as msgid, b.ZCHATSESSION as chatid, b.ZMESSAGETYPE as msgtype FROM (SELECT ZCHATSESSION, ZMESSAGETYPE, ZMESSAGEDATE, ZMEDIAITEM FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMESSAGETYPE = 1) as b LEFT JOIN ZWAMEDIAITEM as a ON a.Z_PK == b.ZMEDIAITEM";

            public const string SelectPhotoAttachmentByRange =
                "SELECT a.Z_PK as id, a.ZFILESIZE as filesize, a.ZMEDIAORIGIN as origin, a.ZMOVIEDURATION as duration, a.ZLATITUDE as latitude, a.ZLONGITUDE as longitude, DATETIME(b.ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, a.ZAUTHORNAME as authorname, a.ZMEDIALOCALPATH as attachmentpath, a.ZMEDIAURL as attachmenturl, a.ZTITLE as title, a.ZVCARDNAME as vcardname, a.ZVCARDSTRING as vcardstring, a.ZXMPPTHUMBPATH as thumbpath, a.ZMESSAGE as msgid, b.ZCHATSESSION as chatid, b.ZMESSAGETYPE as msgtype FROM (SELECT ZCHATSESSION, ZMESSAGETYPE, ZMESSAGEDATE, ZMEDIAITEM FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMESSAGETYPE = 1) as b LEFT JOIN ZWAMEDIAITEM as a ON a.Z_PK == b.ZMEDIAITEM ORDER BY id DESC LIMIT @startIndex, @count";

            public const string SelectAllAudioAttachmentTotalCount = "SELECT COUNT(Z_PK) from ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMESSAGETYPE = 3";

            public const string SelectAllAudioAttachment =
                "SELECT a.Z_PK as id, a.ZFILESIZE as filesize, a.ZMEDIAORIGIN as origin, a.ZMOVIEDURATION as duration, a.ZLATITUDE as latitude, a.ZLONGITUDE as longitude, DATETIME(b.ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, a.ZAUTHORNAME as authorname, a.ZMEDIALOCALPATH as attachmentpath, a.ZMEDIAURL as attachmenturl, a.ZTITLE as title, a.ZVCARDNAME as vcardname, a.ZVCARDSTRING as vcardstring, a.ZXMPPTHUMBPATH as thumbpath, a.ZMESSAGE as msgid, b.ZCHATSESSION as chatid, b.ZMESSAGETYPE as msgtype FROM (SELECT ZCHATSESSION, ZMESSAGETYPE, ZMESSAGEDATE, ZMEDIAITEM FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMESSAGETYPE = 3) as b LEFT JOIN ZWAMEDIAITEM as a ON a.Z_PK == b.ZMEDIAITEM";

            public const string SelectAudioAttachmentByRange = 
                "SELECT a.Z_PK as id, a.ZFILESIZE as filesize, a.ZMEDIAORIGIN as origin, a.ZMOVIEDURATION as duration, a.ZLATITUDE as latitude, a.ZLONGITUDE as longitude, DATETIME(b.ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, a.ZAUTHORNAME as authorname, a.ZMEDIALOCALPATH as attachmentpath, a.ZMEDIAURL as attachmenturl, a.ZTITLE as title, a.ZVCARDNAME as vcardname, a.ZVCARDSTRING as vcardstring, a.ZXMPPTHUMBPATH as thumbpath, a.ZMESSAGE as msgid, b.ZCHATSESSION as chatid, b.ZMESSAGETYPE as msgtype FROM (SELECT ZCHATSESSION, ZMESSAGETYPE, ZMESSAGEDATE, ZMEDIAITEM FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMESSAGETYPE = 3) as b LEFT JOIN ZWAMEDIAITEM as a ON a.Z_PK == b.ZMEDIAITEM ORDER BY id DESC LIMIT @startIndex, @count";

            public const string SelectAllVideoAttachmentTotalCount = "SELECT COUNT(Z_PK) from ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMESSAGETYPE = 2";

            public const string SelectAllVideoAttachment =
                "SELECT a.Z_PK as id, a.ZFILESIZE as filesize, a.ZMEDIAORIGIN as origin, a.ZMOVIEDURATION as duration, a.ZLATITUDE as latitude, a.ZLONGITUDE as longitude, DATETIME(b.ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, a.ZAUTHORNAME as authorname, a.ZMEDIALOCALPATH as attachmentpath, a.ZMEDIAURL as attachmenturl, a.ZTITLE as title, a.ZVCARDNAME as vcardname, a.ZVCARDSTRING as vcardstring, a.ZXMPPTHUMBPATH as thumbpath, a.ZMESSAGE as msgid, b.ZCHATSESSION as chatid, b.ZMESSAGETYPE as msgtype FROM (SELECT ZCHATSESSION, ZMESSAGETYPE, ZMESSAGEDATE, ZMEDIAITEM FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMESSAGETYPE = 2) as b LEFT JOIN ZWAMEDIAITEM as a ON a.Z_PK == b.ZMEDIAITEM";

            public const string SelectVideoAttachmentByRange =
                "SELECT a.Z_PK as id, a.ZFILESIZE as filesize, a.ZMEDIAORIGIN as origin, a.ZMOVIEDURATION as duration, a.ZLATITUDE as latitude, a.ZLONGITUDE as longitude, DATETIME(b.ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, a.ZAUTHORNAME as authorname, a.ZMEDIALOCALPATH as attachmentpath, a.ZMEDIAURL as attachmenturl, a.ZTITLE as title, a.ZVCARDNAME as vcardname, a.ZVCARDSTRING as vcardstring, a.ZXMPPTHUMBPATH as thumbpath, a.ZMESSAGE as msgid, b.ZCHATSESSION as chatid, b.ZMESSAGETYPE as msgtype FROM (SELECT ZCHATSESSION, ZMESSAGETYPE, ZMESSAGEDATE, ZMEDIAITEM FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMESSAGETYPE = 2) as b LEFT JOIN ZWAMEDIAITEM as a ON a.Z_PK == b.ZMEDIAITEM ORDER BY id DESC LIMIT @startIndex, @count";

            public const string SelectAllOthersAttachmentTotalCount = "SELECT COUNT(Z_PK) from ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMESSAGETYPE NOT IN (1, 2, 3)";

            public const string SelectAllOthersAttachment =
                "SELECT a.Z_PK as id, a.ZFILESIZE as filesize, a.ZMEDIAORIGIN as origin, a.ZMOVIEDURATION as duration, a.ZLATITUDE as latitude, a.ZLONGITUDE as longitude, DATETIME(b.ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, a.ZAUTHORNAME as authorname, a.ZMEDIALOCALPATH as attachmentpath, a.ZMEDIAURL as attachmenturl, a.ZTITLE as title, a.ZVCARDNAME as vcardname, a.ZVCARDSTRING as vcardstring, a.ZXMPPTHUMBPATH as thumbpath, a.ZMESSAGE as msgid, b.ZCHATSESSION as chatid, b.ZMESSAGETYPE as msgtype FROM (SELECT ZCHATSESSION, ZMESSAGETYPE, ZMESSAGEDATE, ZMEDIAITEM FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMESSAGETYPE NOT IN (1, 2, 3)) as b LEFT JOIN ZWAMEDIAITEM as a ON a.Z_PK == b.ZMEDIAITEM";          

            public const string SelectOthersAttachmentByRange =
                "SELECT a.Z_PK as id, a.ZFILESIZE as filesize, a.ZMEDIAORIGIN as origin, a.ZMOVIEDURATION as duration, a.ZLATITUDE as latitude, a.ZLONGITUDE as longitude, DATETIME(b.ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, a.ZAUTHORNAME as authorname, a.ZMEDIALOCALPATH as attachmentpath, a.ZMEDIAURL as attachmenturl, a.ZTITLE as title, a.ZVCARDNAME as vcardname, a.ZVCARDSTRING as vcardstring, a.ZXMPPTHUMBPATH as thumbpath, a.ZMESSAGE as msgid, b.ZCHATSESSION as chatid, b.ZMESSAGETYPE as msgtype FROM (SELECT ZCHATSESSION, ZMESSAGETYPE, ZMESSAGEDATE, ZMEDIAITEM FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMESSAGETYPE NOT IN (1, 2, 3)) as b LEFT JOIN ZWAMEDIAITEM as a ON a.Z_PK == b.ZMEDIAITEM ORDER BY id DESC LIMIT @startIndex, @count";
 
            public const string SelectKindAttachments_Step1 = "SELECT ZCHATSESSION as chatid, ZMESSAGETYPE as msgtype, DATETIME(ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, ZMEDIAITEM as id FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null";

            /// <summary>
            /// The step-1 queries return only the fields step 2 cannot supply, with the media item
            /// id aliased as id. They are ordered ascending by that id so that list indexes are
            /// stable across page calls.
            /// </summary>
            public const string SelectAllWhatsappAttachments_Step1 = "SELECT ZCHATSESSION as chatid, ZMESSAGETYPE as msgtype, DATETIME(ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, ZMEDIAITEM as id FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null ORDER BY id";

            public const string SelectAllPhotoAttachment_Step1 = "SELECT ZCHATSESSION as chatid, ZMESSAGETYPE as msgtype, DATETIME(ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, ZMEDIAITEM as id FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMESSAGETYPE = 1 ORDER BY id";

            public const string SelectAllAudioAttachment_Step1 = "SELECT ZCHATSESSION as chatid, ZMESSAGETYPE as msgtype, DATETIME(ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, ZMEDIAITEM as id FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMESSAGETYPE = 3 ORDER BY id";

            public const string SelectAllVideoAttachment_Step1 = "SELECT ZCHATSESSION as chatid, ZMESSAGETYPE as msgtype, DATETIME(ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, ZMEDIAITEM as id FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMESSAGETYPE = 2 ORDER BY id";

            public const string SelectAllOthersAttachment_Step1 = "SELECT ZCHATSESSION as chatid, ZMESSAGETYPE as msgtype, DATETIME(ZMESSAGEDATE + 978307200, \"unixepoch\", \"localtime\") as createtime, ZMEDIAITEM as id FROM ZWAMESSAGE WHERE ZMEDIAITEM is not null AND ZMESSAGETYPE NOT IN (1, 2, 3) ORDER BY id";

            /// <summary>
            /// Step 2 reads one media row by primary key. It has no chat, type or time columns,
            /// which the callers copy from the step-1 row.
            /// </summary>
            public const string SelectKindAttachments_Step2 = "SELECT a.Z_PK as id, a.ZFILESIZE as filesize, a.ZMEDIAORIGIN as origin, a.ZMOVIEDURATION as duration, a.ZLATITUDE as latitude, a.ZLONGITUDE as longitude, a.ZAUTHORNAME as authorname, a.ZMEDIALOCALPATH as attachmentpath, a.ZMEDIAURL as attachmenturl, a.ZTITLE as title, a.ZVCARDNAME as vcardname, a.ZVCARDSTRING as vcardstring, a.ZXMPPTHUMBPATH as thumbpath, a.ZMESSAGE as msgid FROM ZWAMEDIAITEM as a WHERE a.Z_PK = @mediaid";
        }

        #endregion
    }
}
