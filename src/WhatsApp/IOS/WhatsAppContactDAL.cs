/*
 * Reads the address-book contact table of a SQLite store into BaseWhatsappContactRecord objects,
 * and can count and delete its rows. The constructor opens one SqliteHelper that every query
 * shares until Dispose. GetItems maps each row through the nested ContactItem and its Fill method.
 * The update and batch-update members throw NotSupportedException, so ClearAll is the only write.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using ZALRELIN.Common.Data;
using ZALRELIN.Device.Base;

namespace JALNERO.SocialApp.WhatsApp.IOS
{
    public class WhatsAppContactDAL : IWhatsappContactDB,IDisposable
    {
        /// <summary>
        /// Each alias equals a ContactItem field name. ZABOUTTIMESTAMP plus a fixed offset is read
        /// as Unix seconds and formatted as local-time text for modifyStateTime, and
        /// ZHIGHLIGHTEDNAME is read as familyName.
        /// </summary>
        private const string selectContactItems = "select Z_PK as id, ZSORT as sortnumber, DATETIME(ZABOUTTIMESTAMP + 978307200, \"unixepoch\", \"localtime\") as modifyStateTime, ZABOUTTEXT as stateText, ZSECTIONTITLE as sortsectiontitle, ZFULLNAME as fullName, ZGIVENNAME as givenName, ZHIGHLIGHTEDNAME as familyName, ZIDENTIFIER as uid, ZPHONENUMBER as phoneNumber, ZWHATSAPPID as whatsappid from ZWAADDRESSBOOKCONTACT";

        private string dbPath;
        private Version version;
        protected SqliteHelper helper;
        /// <summary>
        /// The helper is created whether or not a file exists at dbpath; Exists reports that
        /// separately.
        /// </summary>
        public WhatsAppContactDAL(string dbpath, Version version,bool needCheckCreateDB)
        {
            this.dbPath = dbpath;
            this.version = version;
            this.helper = new SqliteHelper(this.dbPath, SQLiteDateFormats.UnixEpoch, DateTimeKind.Utc, SQLiteJournalModeEnum.Wal, SQLiteConnectionFlags.Default);
        }

        public bool Exists
        {
            get
            {
                return File.Exists(dbPath);
            }
        }

        /// <summary>
        /// Counts every row in the table, unlike ContactDAL's contact query, which skips rows where
        /// both ZIDENTIFIER and ZWHATSAPPID are null.
        /// </summary>
        public int GetWhatsappContactsCount()
        {
            return this.helper.ExecuteIntScalar("select count(*) from ZWAADDRESSBOOKCONTACT", null);
        }

        /// <summary>
        /// Creates one new record per row, in query order; an empty table gives an empty list.
        /// </summary>
        public IList<BaseWhatsappContactRecord> GetItems()
        {
            List<BaseWhatsappContactRecord> list = new List<BaseWhatsappContactRecord>();
            List<ContactItem> items = this.helper.ExecuteDataList<ContactItem>(selectContactItems);
            foreach (ContactItem item in items)
            {
                BaseWhatsappContactRecord record = new BaseWhatsappContactRecord();
                item.Fill(record);
                list.Add(record);
            }
            return list;
        }

        public int UpdateItem(BaseWhatsappContactItem<BaseWhatsappContactRecord> item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Deletes every address-book row and returns ExecuteNonQuery's result.
        /// </summary>
        public int ClearAll()
        {
            return this.helper.ExecuteNonQuery("delete from ZWAADDRESSBOOKCONTACT");
        }

        public void BeginUpdate()
        {
            throw new NotSupportedException();
        }

        public void EndUpdate()
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
            this.helper.Dispose();
        }

        /// <summary>
        /// Row shape for selectContactItems; its field names must stay equal to the query aliases.
        /// </summary>
        public class ContactItem
        {
            [Obfuscation]
            public int id;
            [Obfuscation]
            public int sortnumber;
            [Obfuscation]
            public DateTime modifyStateTime;
            [Obfuscation]
            public string stateText;
            [Obfuscation]
            public string fullName;
            [Obfuscation]
            public string givenName;
            [Obfuscation]
            public string familyName;
            [Obfuscation]
            public string sortsectiontitle;
            [Obfuscation]
            public string uid;
            [Obfuscation]
            public string phoneNumber;
            [Obfuscation]
            public string whatsappid;
            /// <summary>
            /// Copies the row into the record and renames two fields on the way: modifyStateTime
            /// goes to createstatetime and sortnumber to sortorder. givenName is read from the row
            /// but not copied.
            /// </summary>
            public void Fill(BaseWhatsappContactRecord record)
            {
                record.id = this.id;
                record.fullname = this.fullName;
                record.familyname = this.familyName;
                record.uid = this.uid;
                record.whatsappid = this.whatsappid;
                record.phonenumber = this.phoneNumber;
                record.statetext = this.stateText;
                record.createstatetime = this.modifyStateTime;
                record.sortorder = this.sortnumber;
                record.sortsectiontitle = this.sortsectiontitle;
            }
        }
    }
}
