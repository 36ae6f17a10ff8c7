/*
 * Loads contact-related tables from two SQLite stores into memory once and turns chat members or
 * raw jids into MsgNumber objects. GetInstance hands out one shared instance per dbPath. Load must
 * run before any lookup: it fills every list and dictionary and then disposes both database
 * helpers, so all later work is in memory. GetChatMembers and GetContactByMemberId build entries
 * through Parse and cache them in msgnumberDic by jid, while GetContact reads that cache but never
 * adds to it. Names come first from the address-book contacts, then from push names when still
 * empty.
 */
namespace JALNERO.SocialApp.WhatsApp.IOS
{
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.Diagnostics;
    using System.IO;
    using ZALRELIN.Common.Data;
    using ZALRELIN.Device.Base;

    internal class ContactDAL : IDisposable
    {
        /// <summary>
        /// GetInstance uses this as the key for reusing the cached instance; contactDBPath is not
        /// kept, so a call that changes only the contact path gets the old instance.
        /// </summary>
        private string dbPath;
        /// <summary>
        /// Opened on dbPath, queried only inside Load, and disposed in Load's finally block.
        /// </summary>
        private SqliteHelper helper;
        /// <summary>
        /// Null when the contact database path was empty or no file existed there, in which case
        /// contactList stays an empty list.
        /// </summary>
        private SqliteHelper contactHelper;
        /// <summary>
        /// Set after the first Load even when that load failed, so a failed load is not retried on
        /// the same instance.
        /// </summary>
        private bool isLoaded;
        private List<ContactItemInfo> chatMemberList;
        /// <summary>
        /// Maps each member row's Z_PK to its row for GetContactByMemberId; a duplicate Z_PK makes
        /// Add throw, which ends Load early.
        /// </summary>
        private Dictionary<int, ContactItemInfo> chatMemberDic;
        /// <summary>
        /// Maps jid to push name; when several rows share a jid, the first one read is kept.
        /// </summary>
        private Dictionary<string, string> pushNameDic;
        private Dictionary<string, string> pictureDic;
        private List<ContactItemInfo> contactList;
        /// <summary>
        /// Caches parsed members by jid; entries are added only for non-empty jids, so members
        /// without a jid are parsed again on each lookup.
        /// </summary>
        private Dictionary<string, MsgNumber> msgnumberDic;
        /// <summary>
        /// Null until Load runs with a non-null account.
        /// </summary>
        private MsgNumber owner;
        /// <summary>
        /// Static, so Load calls on different instances also wait for each other.
        /// </summary>
        private static readonly object syncObj = new object();
        private static ContactDAL instance;
        /// <summary>
        /// The aliases here and in the queries below match the ContactItemInfo members this class
        /// reads: id, chatid, jid, name, contactid, path, number and wid.
        /// </summary>
        public const string SelectGroupMembers = "SELECT Z_PK as id, ZCHATSESSION as chatid, ZMEMBERJID as jid, ZCONTACTNAME as name, ZCONTACTIDENTIFIER as contactid from ZWAGROUPMEMBER";
        public const string SelectPushName = "SELECT ZJID as jid, ZPUSHNAME as name FROM ZWAPROFILEPUSHNAME";
        public const string SelectPictureUrl = "SELECT ZJID as jid, ZPATH as path FROM ZWAPROFILEPICTUREITEM WHERE ZPICTUREID is not null";
        /// <summary>
        /// Rows with both ZIDENTIFIER and ZWHATSAPPID null are skipped, because Parse and
        /// GetContact match contacts only on contactid or wid.
        /// </summary>
        public const string SelectContacts = "SELECT ZFULLNAME as name, ZIDENTIFIER as contactid, ZPHONENUMBER as number, ZWHATSAPPID as wid FROM ZWAADDRESSBOOKCONTACT WHERE ZIDENTIFIER is not null or ZWHATSAPPID is not null";


        /// <summary>
        /// Not guarded by syncObj. A different dbPath disposes the old instance and builds a new
        /// one, which must be loaded again. The same dbPath returns the existing instance, whose
        /// isLoaded flag makes a further Load do nothing.
        /// </summary>
        public static ContactDAL GetInstance(string dbPath, string contactDBPath)
        {
            if (instance != null && (instance.dbPath != dbPath))
            {
                instance.Dispose();
                instance = null;
            }
            if (instance == null)
            {
                instance = new ContactDAL(dbPath, contactDBPath);
            }
            return instance;
        }

        private ContactDAL(string dbPath, string contactDBPath)
        {
            this.dbPath = dbPath;
            // Opened with Unix-epoch dates in UTC and WAL journaling; only Load queries it.
            this.helper = new SqliteHelper(this.dbPath, SQLiteDateFormats.UnixEpoch, DateTimeKind.Utc, SQLiteJournalModeEnum.Wal, SQLiteConnectionFlags.Default);
            if (!string.IsNullOrEmpty(contactDBPath) && File.Exists(contactDBPath))
                this.contactHelper = new SqliteHelper(contactDBPath);
        }

        /// <summary>
        /// Clears and nulls the cached collections that every lookup depends on, so the instance is
        /// not meant to be used afterwards.
        /// </summary>
        public void Dispose()
        {
            this.helper.Dispose();
            if (contactHelper != null)
                contactHelper.Dispose();
            if (this.chatMemberList != null)
            {
                this.chatMemberList.Clear();
                this.chatMemberList = null;
            }
            if (this.pushNameDic != null)
            {
                this.pushNameDic.Clear();
                this.pushNameDic = null;
            }
            if (this.pictureDic != null)
            {
                this.pictureDic.Clear();
                this.pictureDic = null;
            }
            if (this.contactList != null)
            {
                this.contactList.Clear();
                this.contactList = null;
            }
            if (this.msgnumberDic != null)
            {
                this.msgnumberDic.Clear();
                this.msgnumberDic = null;
            }
        }

        /// <summary>
        /// Runs once per instance under the static lock. Any exception is traced and stops loading
        /// at that step, leaving the later collections empty. isLoaded still becomes true and both
        /// helpers are still disposed, so a partial load stays in effect.
        /// </summary>
        public void Load(AccountInfo account)
        {
            lock (syncObj)
            {
                if (isLoaded)
                    return;
                try
                {
                    this.owner = null;
                    if (account != null)
                    {
                        // The owner gets id -1 and is built from the account, not from any
                        // database row.
                        this.owner = new MsgNumber(-1, account.PhoneNumber, account.FullUserName);
                    }
                    // Empty collections are created first, so lookups see empty data rather than
                    // null if a later query throws; contactList keeps this empty list when there
                    // is no contact database.
                    chatMemberList = new List<ContactItemInfo>();
                    chatMemberDic = new Dictionary<int, ContactItemInfo>();
                    pushNameDic = new Dictionary<string, string>();
                    pictureDic = new Dictionary<string, string>();
                    contactList = new List<ContactItemInfo>();
                    msgnumberDic = new Dictionary<string, MsgNumber>();
                    // Checked for null below; chatMemberDic is keyed on each row's Z_PK.
                    chatMemberList = helper.ExecuteDataList<ContactItemInfo>(SelectGroupMembers);
                    if (chatMemberList != null)
                    {
                        foreach (ContactItemInfo item in chatMemberList)
                        {
                            chatMemberDic.Add(item.id, item);
                        }
                    }
                    List<ContactItemInfo> list = this.helper.ExecuteDataReader<ContactItemInfo>(SelectPushName);
                    foreach (ContactItemInfo item in list)
                    {
                        // Rows with an empty jid are dropped and the first name for each jid wins;
                        // the ContainsKey check keeps duplicate jids from throwing.
                        if (!string.IsNullOrEmpty(item.jid) && !pushNameDic.ContainsKey(item.jid))
                        {
                            pushNameDic.Add(item.jid, item.name);
                        }

                    }
                    // Reads only rows with a picture id; pictureDic keeps the first path for each
                    // jid and is exposed through HeaderDic.
                    list = this.helper.ExecuteDataReader<ContactItemInfo>(SelectPictureUrl);
                    foreach (ContactItemInfo item in list)
                    {
                        if (!string.IsNullOrEmpty(item.jid) && !pictureDic.ContainsKey(item.jid))
                        {
                            pictureDic.Add(item.jid, item.path);
                        }
                    }
                    if (contactHelper != null)
                        contactList = contactHelper.ExecuteDataList<ContactItemInfo>(SelectContacts);
                }
                catch (Exception exception)
                {
                    Trace.WriteLine(exception.Message, "LoadContact");
                    Trace.WriteLine(exception.StackTrace);
                }
                finally
                {
                    // Closing both helpers here means no query runs after Load; every later method
                    // works on the loaded collections.
                    if (helper != null)
                    {
                        helper.Dispose();
                    }
                    if (contactHelper != null)
                        contactHelper.Dispose();
                }
                this.isLoaded = true;
            }
        }

        /// <summary>
        /// Scans every loaded member row and keeps, in query order, those whose chatid equals
        /// chatId. Load must have run first, or the loop over a null list throws before the try. A
        /// member that throws is traced and skipped, and so is one that Parse cannot build. Two
        /// rows with the same jid yield the same cached MsgNumber, which carries the id of
        /// whichever row was parsed first.
        /// </summary>
        public List<MsgNumber> GetChatMembers(int chatId)
        {
            List<MsgNumber> list = new List<MsgNumber>();
            foreach (ContactItemInfo item in chatMemberList)
            {
                if (item.chatid != chatId)
                    continue;
                try
                {
                    if (!string.IsNullOrEmpty(item.jid) && msgnumberDic.ContainsKey(item.jid))
                    {
                        list.Add(msgnumberDic[item.jid]);
                    }
                    else
                    {
                        MsgNumber msgNumber = this.Parse(item);
                        if (msgNumber == null)
                            continue;
                        if (!string.IsNullOrEmpty(item.jid))
                        {
                            msgnumberDic.Add(item.jid, msgNumber);
                        }
                        list.Add(msgNumber);
                    }
                }
                catch (Exception exception)
                {
                    Trace.WriteLine(exception.Message, "GetChatMembers_" + chatId.ToString());
                }
            }
            return list;
        }

        /// <summary>
        /// Finds the member row by Z_PK, then returns the cached MsgNumber for its jid or parses
        /// and caches a new one. Returns null for an unknown id, a failed Parse or any exception.
        /// </summary>
        public MsgNumber GetContactByMemberId(int memberId)
        {
            try
            {
                ContactItemInfo item = null;
                this.chatMemberDic.TryGetValue(memberId, out item);
                if (item != null)
                {
                    if (!string.IsNullOrEmpty(item.jid) && msgnumberDic.ContainsKey(item.jid))
                    {
                        return msgnumberDic[item.jid];
                    }

                    MsgNumber msgNumber = this.Parse(item);
                    if (msgNumber == null)
                        return null;
                    if (!string.IsNullOrEmpty(item.jid))
                    {
                        msgnumberDic.Add(item.jid, msgNumber);
                    }
                    return msgNumber;
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception.Message, "GetChatMembers_" + memberId.ToString());
            }
            return null;
        }

        /// <summary>
        /// Builds a MsgNumber from the row's id and jid. The phone number defaults to '+' plus
        /// whatever TrimAfter returns for the jid and '@': a wid of "4915" gives "+4915", and an
        /// empty wid gives "". Only rows with a contactid search contactList. The first matching
        /// contact wins and replaces name and number only with non-empty values. A push name is
        /// used last, and only when the name is still empty. Any exception yields null.
        /// </summary>
        private MsgNumber Parse(ContactItemInfo item)
        {
            try
            {
                var wid = StringUtils.TrimAfter(item.jid, '@');
                var phoneNumber = string.IsNullOrEmpty(wid) ? "" : "+" + wid;
                var name = item.name;
                if (!string.IsNullOrEmpty(item.contactid))
                {
                    foreach (ContactItemInfo csItem in contactList)
                    {
                        // Either test is enough, so a contact with a different identifier but the
                        // same wid is chosen if it comes first.
                        if (csItem.contactid == item.contactid || csItem.wid == wid)
                        {
                            if (!string.IsNullOrEmpty(csItem.name))
                                name = csItem.name;
                            if (!string.IsNullOrEmpty(csItem.number))
                            {
                                phoneNumber = csItem.number;
                            }
                            break;
                        }
                    }
                }
                if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(item.jid) && pushNameDic.ContainsKey(item.jid))
                    name = pushNameDic[item.jid];
                return new MsgNumber(item.id, item.jid, phoneNumber, name);
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception.Message, "Parse_Contact");
            }
            return null;
        }

        /// <summary>
        /// Resolves a jid that need not belong to a group member. A cached MsgNumber is returned as
        /// is; otherwise a new one with id 0 is built and not cached. The name starts as the '+'
        /// number, so it stays empty, and the push name is consulted, only when wid is empty and no
        /// matching contact has a name. Unlike Parse, contacts are matched on wid alone. Returns
        /// null on any exception, including a call made before Load.
        /// </summary>
        public MsgNumber GetContact(string jid)
        {
            try
            {
                if (!string.IsNullOrEmpty(jid) && msgnumberDic.ContainsKey(jid))
                    return msgnumberDic[jid];
                var wid = StringUtils.TrimAfter(jid, '@');
                string phoneNumber = string.IsNullOrEmpty(wid) ? "" : "+" + wid;
                string name = phoneNumber;
                foreach (ContactItemInfo csItem in contactList)
                {
                    if (csItem.wid == wid)
                    {
                        if (!string.IsNullOrEmpty(csItem.name))
                            name = csItem.name;
                        if (!string.IsNullOrEmpty(csItem.number))
                        {
                            phoneNumber = csItem.number;
                        }
                        break;
                    }
                }
                if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(jid) && pushNameDic.ContainsKey(jid))
                    name = pushNameDic[jid];

                return new MsgNumber(0, jid, phoneNumber, name);
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception.Message, "GetContact" + jid);
            }
            return null;
        }

        /// <summary>
        /// Returns the live jid-to-picture-path dictionary rather than a copy; it is null before
        /// Load.
        /// </summary>
        public Dictionary<string, string> HeaderDic
        {
            get
            {
                return this.pictureDic;
            }
        }

        public MsgNumber Owner
        {
            get
            {
                return this.owner;
            }
        }
    }


}
