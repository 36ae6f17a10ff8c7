/*
 * Tests the iOS side against a backup of hashed files, each stored at <dir>/<first two characters
 * of its name>/<name>. NewBackup writes the account plist, the chat database, the address-book
 * database, manifest.db and media files. The image is found through manifest.db, which maps its
 * file ID to a relative path. Other media sit under the lowercase SHA-1 of Domain plus their path:
 * media-item paths get Message/ in front, and profile-picture paths get .thumb appended. Tests
 * load the chat list through Backup.LoadThreads with isIOS true and wait on later loads through
 * Backup.Run.
 */
using System;
using System.ComponentModel;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using JALNERO.SocialApp.WhatsApp.IOS;
using Xunit;
using ZALRELIN.Device;
using ZALRELIN.Device.Base;

namespace JALNERO.SocialApp.WhatsApp.Tests
{
    public class IosTests
    {
        /// <summary>
        /// Group is a group JID. Domain is the prefix hashed together with each media path.
        /// ChatStorage and ImageFileId are the stored names of the chat database and the image
        /// file.
        /// </summary>
        const string Bob = "15550002222@s.whatsapp.net";
        const string Carl = "15550003333@s.whatsapp.net";
        const string Dave = "15550004444@s.whatsapp.net";
        const string Group = "15550001111-1600000000@g.us";
        const string Domain = "AppDomainGroup-group.net.whatsapp.WhatsApp.shared-";
        const string ChatStorage = "7c7fba66680ef796b916b067077cc246adacf01d";
        const string ImageFileId = "aa00000000000000000000000000000000000001";

        /// <summary>
        /// Path of a backup file: &lt;dir&gt;/&lt;first two characters&gt;/&lt;name&gt;.
        /// </summary>
        static string Hashed(string dir, string name)
        {
            // For example, a name that starts with aa goes to dir/aa/<name>.
            return Path.Combine(dir, name.Substring(0, 2), name);
        }

        static string Sha1(string text)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                // Gives the SHA-1 of the UTF-8 text as 40 lowercase hex characters, the name form
                // under which this backup stores most media.
                return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        static byte[] Plist(string name, string status, string jid)
        {
            // Builds an XML property list with the three keys the account code reads: user name,
            // status text and own JID. The values are put in as written, with no XML escaping.
            return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict>" +
                "<key>FullUserName</key><string>" + name + "</string><key>CurrentStatusText</key><string>" + status + "</string>" +
                "<key>LastOwnJabberID</key><string>" + jid + "</string></dict></plist>");
        }

        /// <summary>
        /// An iOS backup: a chat with Bob and a group with Carl and Dave; text, group events, a
        /// recalled message, and image, audio, document and video messages.
        /// </summary>
        internal static string NewBackup()
        {
            string dir = Backup.NewFolder();
            // The tests expect the user name from this plist, Ann, as the sender of messages from
            // me.
            Backup.File(Hashed(dir, "be7e71b773c6d7d4114a8acf0529f623f3884bfb"), Plist("Ann", "Busy", "15550001111@s.whatsapp.net"));
            // Sessions 1 and 2 are the chat with Bob and the group (ZSESSIONTYPE 1). Session 3 is
            // a status session with no last message. Member 1, Carl, links to the address book
            // through C-CARL; member 2, Dave, is named only in ZWAPROFILEPUSHNAME. Message types
            // used: 0 text, 1 image, 2 video, 3 audio, 8 document, 6 group event, 14 recalled.
            // Rows 2 and 3 are starred, and each media message points at its ZWAMEDIAITEM row
            // through ZMEDIAITEM.
            Backup.Sql(Hashed(dir, ChatStorage), @"
CREATE TABLE ZWACHATSESSION (Z_PK INTEGER PRIMARY KEY, ZFLAGS INTEGER, ZHIDDEN INTEGER, ZSESSIONTYPE INTEGER, ZGROUPINFO INTEGER,
  ZLASTMESSAGE INTEGER, ZLASTMESSAGEDATE REAL, ZCONTACTJID TEXT, ZPARTNERNAME TEXT, ZCONTACTIDENTIFIER TEXT);
CREATE TABLE ZWAMESSAGE (Z_PK INTEGER PRIMARY KEY, ZDOCID INTEGER, ZFLAGS INTEGER, ZGROUPEVENTTYPE INTEGER DEFAULT 0, ZISFROMME INTEGER,
  ZMESSAGESTATUS INTEGER, ZMESSAGETYPE INTEGER, ZSORT INTEGER, ZMEDIAITEM INTEGER, ZPARENTMESSAGE INTEGER, ZMESSAGEDATE REAL,
  ZSENTDATE REAL, ZFROMJID TEXT, ZSTANZAID TEXT, ZTEXT TEXT, ZTOJID TEXT, ZGROUPMEMBER INTEGER, ZCHATSESSION INTEGER, ZSTARRED INTEGER);
CREATE TABLE ZWAMEDIAITEM (Z_PK INTEGER PRIMARY KEY, ZFILESIZE INTEGER, ZMEDIAORIGIN INTEGER, ZMOVIEDURATION INTEGER, ZLATITUDE REAL,
  ZLONGITUDE REAL, ZMEDIAURLDATE REAL, ZAUTHORNAME TEXT, ZMEDIALOCALPATH TEXT, ZMEDIAURL TEXT, ZTITLE TEXT, ZVCARDNAME TEXT,
  ZVCARDSTRING TEXT, ZXMPPTHUMBPATH TEXT, ZMESSAGE INTEGER);
CREATE TABLE ZWAGROUPMEMBER (Z_PK INTEGER PRIMARY KEY, ZCHATSESSION INTEGER, ZMEMBERJID TEXT, ZCONTACTNAME TEXT, ZCONTACTIDENTIFIER TEXT);
CREATE TABLE ZWAPROFILEPUSHNAME (ZJID TEXT, ZPUSHNAME TEXT);
CREATE TABLE ZWAPROFILEPICTUREITEM (ZJID TEXT, ZPATH TEXT, ZPICTUREID TEXT);
INSERT INTO ZWACHATSESSION (Z_PK, ZSESSIONTYPE, ZLASTMESSAGE, ZLASTMESSAGEDATE, ZCONTACTJID, ZPARTNERNAME)
  VALUES (1, 0, 11, 600001100, '" + Bob + @"', 'Bob'), (2, 1, 10, 600001000, '" + Group + @"', 'Family'),
  (3, 0, NULL, NULL, '0@status', NULL);
INSERT INTO ZWAGROUPMEMBER VALUES (1, 2, '" + Carl + @"', NULL, 'C-CARL'), (2, 2, '" + Dave + @"', NULL, NULL);
INSERT INTO ZWAPROFILEPUSHNAME VALUES ('" + Dave + @"', 'Dave');
INSERT INTO ZWAPROFILEPICTUREITEM VALUES ('" + Bob + @"', 'Media/Profile/15550002222-1', 'p1');
INSERT INTO ZWAMESSAGE (Z_PK, ZCHATSESSION, ZSORT, ZISFROMME, ZMESSAGESTATUS, ZMESSAGETYPE, ZGROUPEVENTTYPE, ZMEDIAITEM, ZMESSAGEDATE,
  ZFROMJID, ZTOJID, ZTEXT, ZGROUPMEMBER, ZSTARRED) VALUES
  (1, 1, 1, 1, 8, 0, 0, NULL, 600000100, NULL, '" + Bob + @"', 'Hi Bob', NULL, 0),
  (2, 1, 2, 0, 6, 0, 0, NULL, 600000200, '" + Bob + @"', NULL, 'Hi Ann', NULL, 1),
  (3, 1, 3, 0, 8, 1, 0, 1, 600000300, '" + Bob + @"', NULL, NULL, NULL, 1),
  (4, 1, 4, 1, 9, 14, 0, NULL, 600000400, NULL, '" + Bob + @"', NULL, NULL, 0),
  (6, 2, 1, 0, 0, 6, 12, NULL, 600000600, '" + Group + @"', NULL, NULL, 0, 0),
  (7, 2, 2, 0, 0, 6, 7, NULL, 600000700, '" + Group + @"', NULL, NULL, 2, 0),
  (8, 2, 3, 0, 8, 0, 0, NULL, 600000800, '" + Group + @"', NULL, 'Hello all', 1, 0),
  (9, 2, 4, 0, 8, 3, 0, 2, 600000900, '" + Group + @"', NULL, NULL, 1, 0),
  (10, 2, 5, 0, 8, 8, 0, 3, 600001000, '" + Group + @"', NULL, NULL, 2, 0),
  (11, 1, 5, 1, 8, 2, 0, 4, 600001100, NULL, '" + Bob + @"', NULL, NULL, 0);
INSERT INTO ZWAMEDIAITEM (Z_PK, ZMESSAGE, ZFILESIZE, ZMEDIALOCALPATH, ZTITLE, ZXMPPTHUMBPATH) VALUES
  (1, 3, 100, 'Media/" + Bob + @"/a/IMG-1.jpg', 'Look', NULL),
  (2, 9, 3, 'Media/" + Group + @"/b/AUD-1.opus', NULL, NULL),
  (3, 10, 8, 'Media/" + Group + @"/c/report.pdf', 'report.pdf', NULL),
  (4, 11, 3, 'Media/" + Bob + @"/d/VID-1.mp4', NULL, 'Media/" + Bob + @"/d/VID-1.thumb');");
            // ZIDENTIFIER C-CARL links Carl to his group member row. Bob's row carries ZWHATSAPPID
            // 15550002222, the number part of his JID, and only his row has about text and a
            // timestamp.
            Backup.Sql(Hashed(dir, "b8548dc30aa1030d" + "f0ce18ef08b882cf7ab5212f"), @"
CREATE TABLE ZWAADDRESSBOOKCONTACT (Z_PK INTEGER PRIMARY KEY, ZSORT INTEGER, ZABOUTTIMESTAMP REAL, ZABOUTTEXT TEXT, ZSECTIONTITLE TEXT,
  ZFULLNAME TEXT, ZGIVENNAME TEXT, ZHIGHLIGHTEDNAME TEXT, ZIDENTIFIER TEXT, ZPHONENUMBER TEXT, ZWHATSAPPID TEXT);
INSERT INTO ZWAADDRESSBOOKCONTACT VALUES (1, 1, 600000000, 'Hey there', 'B', 'Bob Builder', 'Bob', 'Builder', 'C-BOB', '+1 555 000 2222', '15550002222'),
  (2, 2, NULL, NULL, 'C', 'Carl Contact', 'Carl', 'Contact', 'C-CARL', '+1 555 000 3333', '15550003333');");
            // manifest.db maps ImageFileId to the image's path under a domain without the trailing
            // dash, so the image is stored under that ID rather than under a SHA-1 name.
            Backup.Sql(Path.Combine(dir, "manifest.db"), @"
CREATE TABLE Files (fileID TEXT, domain TEXT, relativePath TEXT);
INSERT INTO Files VALUES ('" + ImageFileId + "', 'AppDomainGroup-group.net.whatsapp.WhatsApp.shared', 'Message/Media/" + Bob + "/a/IMG-1.jpg');");
            // The image is 64 by 32. The video has only its 30 by 60 .thumb file, and the profile
            // picture is a 16 by 16 JPEG.
            Backup.File(Hashed(dir, ImageFileId), Backup.Jpeg(64, 32));
            Backup.File(Hashed(dir, Sha1(Domain + "Message/Media/" + Group + "/b/AUD-1.opus")), new byte[] { 1, 2, 3 });
            Backup.File(Hashed(dir, Sha1(Domain + "Message/Media/" + Group + "/c/report.pdf")), Encoding.ASCII.GetBytes("%PDF-1.4"));
            Backup.File(Hashed(dir, Sha1(Domain + "Message/Media/" + Bob + "/d/VID-1.thumb")), Backup.Jpeg(30, 60));
            Backup.File(Hashed(dir, Sha1(Domain + "Media/Profile/15550002222-1.thumb")), Backup.Jpeg(16, 16));
            return dir;
        }

        /// <summary>
        /// Turns seconds counted from the fixed reference instant in this method into local time,
        /// the form the tests expect for chat, message and about times; for example,
        /// Since2001(600001100) is the ZLASTMESSAGEDATE of chat 1.
        /// </summary>
        static DateTime Since2001(double seconds)
        {
            return new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime();
        }

        [Fact]
        public void AccountComesFromThePlistAndPictureOfEachEdition()
        {
            string dir = Backup.NewFolder();
            // The first plist and the 8 by 8 JPEG serve the standard edition, and the third file
            // serves the business edition, which has no picture here.
            Backup.File(Hashed(dir, "be7e71b773c6d7d4114a8acf0529f623f3884bfb"), Plist("Ann", "Busy", "15550001111@s.whatsapp.net"));
            Backup.File(Hashed(dir, "df40ecf80230f659346084bc556ce96b0646eb2f"), Backup.Jpeg(8, 8));
            Backup.File(Hashed(dir, "681840b90e793135c38aafed9c9694011cfe95e0"), Plist("Ann's Shop", "Open", "15550009999@s.whatsapp.net"));

            // The third constructor argument picks the edition: false reads the standard files and
            // true reads the business ones.
            AccountInfo account = new WhatsAppManager(dir, true, false).CurrentAccount;
            AccountInfo business = new WhatsAppManager(dir, true, true).CurrentAccount;

            Assert.Equal("Ann", account.FullUserName);
            Assert.Equal("Busy", account.StatusText);
            // PhoneNumber is the part of LastOwnJabberID before the @, with a plus sign in front,
            // so 15550001111 becomes +15550001111.
            Assert.Equal("+15550001111", account.PhoneNumber);
            Assert.Equal(8, account.HeaderImg.Width);
            Assert.Equal("Ann's Shop", business.FullUserName);
            Assert.Equal("+15550009999", business.PhoneNumber);
            Assert.Null(business.HeaderImg);
        }

        [Fact]
        public void ChatListNamesMembersFromContactsAndCountsEachChat()
        {
            WhatsAppManager manager = Backup.LoadThreads(true, NewBackup());

            Assert.Equal(SyncState.LoadCompleted, manager.Threads.SyncState);
            // Only sessions 1 and 2 become threads; the 0@status session, which has no last
            // message, is left out.
            Assert.Equal(2, manager.Threads.Count);
            WhatsAppThread bob = Backup.Thread(manager, 1), group = Backup.Thread(manager, 2);
            // The thread keeps ZPARTNERNAME Bob as its name, while its member takes the
            // address-book full name Bob Builder and phone number.
            Assert.Equal("Bob", bob.ContactName);
            MsgNumber member = bob.Record.numberInfos.Single();
            Assert.Equal("Bob Builder", member.ContactName);
            Assert.Equal("+1 555 000 2222", member.Number);
            // The member's head image is the 16 by 16 profile thumbnail, and the chat icon is set
            // as well. The group has no picture row, so its icon is null.
            Assert.Equal(16, member.HeadImage.GetThumbnailImage(new System.Drawing.Size(16, 16)).Width);
            Assert.NotNull(bob.Record.chatIcon);
            Assert.Equal(Since2001(600001100), bob.Record.time);
            Assert.Equal(SmsChatType.GroupChat, group.Record.chatType);
            // Carl is named through his contact identifier, and Dave, who has none, through his
            // push name.
            Assert.Equal(new[] { "Carl Contact", "Dave" }, group.Record.numberInfos.Select(n => n.ContactName));
            Assert.Null(group.Record.chatIcon);

            // Chat 1 counts rows 1, 2, 3, 4 and 11, five in all. Over both chats there are 10
            // messages, of which rows 2 and 3 are starred, and four media messages, one of each
            // kind.
            Assert.Equal(5, bob.Items.Count);
            Assert.Equal(10, manager.MsgCount);
            Assert.Equal(2, manager.StarredMsgList.Count);
            Assert.Equal(4, manager.Attachments.Count);
            Assert.Equal(new[] { 1, 1, 1, 1 }, new[] { manager.PhotoAttachments.Count, manager.AudioAttachments.Count,
                manager.VideoAttachments.Count, manager.OthersAttachments.Count });
        }

        [Fact]
        public void ChatListFailsWithoutTheChatDatabaseOrOnAQueryError()
        {
            string broken = NewBackup();
            // Dropping ZSTARRED makes a query of the chat-list load fail, and an empty folder has
            // no chat database at all. On Android an empty folder completes with no threads, but
            // here both cases end Cancelled and Failed.
            Backup.Sql(Hashed(broken, ChatStorage), "ALTER TABLE ZWAMESSAGE DROP COLUMN ZSTARRED");

            foreach (string dir in new[] { Backup.NewFolder(), broken })
            {
                WhatsAppManager manager = new WhatsAppManager(dir, true, false);

                AsyncCompletedEventArgs e = Backup.Run(c => manager.Threads.Load(c, null));

                Assert.True(e.Cancelled);
                Assert.Equal(SyncState.Failed, manager.Threads.SyncState);
            }
        }

        [Fact]
        public void MessagesCarrySenderEventsRecallsAndAttachments()
        {
            string dir = NewBackup();
            WhatsAppManager manager = Backup.LoadThreads(true, dir);
            WhatsAppThread bob = Backup.Thread(manager, 1), group = Backup.Thread(manager, 2);

            Backup.Run(c => bob.Items.Load(c, null));
            Backup.Run(c => group.Items.Load(c, null));

            WhatsAppMsgItem[] items = Backup.Messages(bob.Items);
            Assert.Equal(5, bob.Items.Count);
            Assert.Equal("Hi Bob", items[0].Body);
            Assert.True(items[0].IsFromMe);
            // Row 1, from me with status 8, is Sent. Row 2, with status 6, is Received and unread,
            // and its Number is its ZFROMJID.
            Assert.Equal(SmsSendState.Sent, items[0].SendState);
            Assert.Equal(Since2001(600000100), items[0].Time);
            Assert.Equal(Bob, items[1].Number);
            Assert.Equal(SmsSendState.Received, items[1].SendState);
            Assert.False(items[1].Read);
            Assert.Equal("Look", items[2].Body);
            // The image path resolves through manifest.db to the file stored under ImageFileId.
            Assert.Equal(Hashed(dir, ImageFileId), ((WhatsAppAttachment)items[2].Attachments[0]).Record.localpath);
            // Row 4, of type 14, is a recall notice, and its send state is Recall.
            Assert.Equal(MsgNoticeType.Recall, items[3].NoticeType);
            Assert.Equal(SmsSendState.Recall, items[3].SendState);

            WhatsAppMsgItem[] groupItems = Backup.Messages(group.Items);
            // Row 6, with event type 12, is GroupCreated and counts as from me, although its
            // ZISFROMME is 0 and its ZGROUPMEMBER 0 matches no member row.
            Assert.Equal(MsgNoticeType.GroupCreated, groupItems[0].NoticeType);
            Assert.True(groupItems[0].IsFromMe);
            // Row 7, with event type 7 and group member 2, is MemberRemoved and names Dave as its
            // target.
            Assert.Equal(MsgNoticeType.MemberRemoved, groupItems[1].NoticeType);
            Assert.Equal("Dave", groupItems[1].ToName);
            Assert.Equal(Dave, groupItems[1].ToNumber);
            // Row 8 comes from member 1, named Carl Contact from the address book, with Carl's JID
            // as its number.
            Assert.Equal("Carl Contact", groupItems[2].ContactName);
            Assert.Equal(Carl, groupItems[2].Number);
            WhatsAppAttachment audio = (WhatsAppAttachment)groupItems[3].Attachments[0];
            // The audio path is the SHA-1 name of Domain, then Message/, then the media path.
            Assert.Equal(Hashed(dir, Sha1(Domain + "Message/Media/" + Group + "/b/AUD-1.opus")), audio.Record.localpath);
            Assert.Equal(MediaType.Document, ((WhatsAppAttachment)groupItems[4].Attachments[0]).MediaType);
        }

        [Fact]
        public void MessageAndStarredLoadsFailWithoutTheChatDatabase()
        {
            string dir = NewBackup();
            WhatsAppManager manager = Backup.LoadThreads(true, dir);
            WhatsAppThread bob = Backup.Thread(manager, 1);
            // The chat database is deleted after the chat list has loaded, so both of the
            // following loads end Cancelled, with Failed state.
            File.Delete(Hashed(dir, ChatStorage));

            Assert.True(Backup.Run(c => bob.Items.Load(c, null)).Cancelled);
            Assert.True(Backup.Run(c => manager.StarredMsgList.Load(c, null)).Cancelled);

            Assert.Equal(SyncState.Failed, bob.Items.SyncState);
            Assert.Equal(SyncState.Failed, manager.StarredMsgList.SyncState);
        }

        [Fact]
        public void LoadsWaitingOnAnotherLoadEndWhenItFails()
        {
            // Same as the Android test, except that the other load ends as Failed instead of
            // Cancelled.
            Backup.LoadWhileAnotherLoadEnds(Backup.LoadThreads(true, NewBackup()), SyncState.Failed);
        }

        [Fact]
        public void StarredMessagesComeWithTheirAttachments()
        {
            WhatsAppManager manager = Backup.LoadThreads(true, NewBackup());

            Backup.Run(c => manager.StarredMsgList.Load(c, null));

            WhatsAppMsgItem[] starred = Backup.Messages(manager.StarredMsgList);
            Assert.Equal(SyncState.LoadCompleted, manager.StarredMsgList.SyncState);
            // Rows 2 and 3 are starred. Both are in chat 1, and the second carries the image.
            Assert.Equal(new[] { "Hi Ann", "Look" }, starred.Select(m => m.Body));
            Assert.Equal(1, starred[1].ThreadId);
            Assert.Equal("IMG-1.jpg", ((WhatsAppAttachment)starred[1].Attachments[0]).FileName);
        }

        [Fact]
        public void AttachmentPagesSetTheSenderExceptForPhotosAndVideos()
        {
            string dir = NewBackup();
            // A photo message whose media row is missing.
            Backup.Sql(Hashed(dir, ChatStorage), "INSERT INTO ZWAMESSAGE (Z_PK, ZCHATSESSION, ZSORT, ZMESSAGETYPE, ZMEDIAITEM) VALUES (12, 1, 6, 1, 9)");
            WhatsAppManager manager = Backup.LoadThreads(true, dir);
            // With three per page, page 2 of All holds only the fourth attachment. Single on that
            // page and on the photo page shows that row 12, whose media row 9 does not exist, adds
            // no attachment.
            manager.SetPerPageCount(AttachmentKind.All, 3);

            WhatsAppAttachmentPageList all = manager.GetAttachmentsByKind(AttachmentKind.All);
            Backup.Run(c => all.Load(2, c, null));
            foreach (AttachmentKind kind in new[] { AttachmentKind.Photo, AttachmentKind.Audio, AttachmentKind.Video, AttachmentKind.Others })
            {
                Backup.Run(c => manager.GetAttachmentsByKind(kind).Load(1, c, null));
            }

            WhatsAppAttachment mine = all.GetList(2).Cast<WhatsAppAttachment>().Single();
            Assert.Equal("VID-1.mp4", mine.FileName);
            // In the All list the video, sent by me, names the account user Ann as its sender.
            Assert.Equal("Ann", mine.Sender.ContactName);
            WhatsAppAttachment photo = manager.PhotoAttachments.GetList(1).Cast<WhatsAppAttachment>().Single();
            Assert.Equal("Look", photo.Caption);
            Assert.Equal(1, photo.ThreadId);
            // In the photo and video lists the sender is null, while the audio list names member
            // 1, Carl Contact.
            Assert.Null(photo.Sender);
            Assert.Null(((WhatsAppAttachment)manager.VideoAttachments.GetList(1)[0]).Sender);
            Assert.Equal("Carl Contact", ((WhatsAppAttachment)manager.AudioAttachments.GetList(1)[0]).Sender.ContactName);
            WhatsAppAttachment document = manager.OthersAttachments.GetList(1).Cast<WhatsAppAttachment>().Single();
            // The document's title is its ZTITLE, and the document belongs to chat 2.
            Assert.Equal("report.pdf", document.Title);
            Assert.Equal(2, document.ThreadId);
        }

        [Fact]
        public void ContactsDatabaseListsCountsAndClearsTheAddressBook()
        {
            string path = Hashed(NewBackup(), "b8548dc30aa1030d" + "f0ce18ef08b882cf7ab5212f");
            // WhatsAppContactDAL reads the address-book database directly, without the manager.
            using (IWhatsappContactDB contacts = new WhatsAppContactDAL(path, new Version(2, 0), false))
            {
                Assert.True(contacts.Exists);
                Assert.Equal(2, contacts.GetWhatsappContactsCount());
                BaseWhatsappContactRecord bob = contacts.GetItems()[0];
                // familyname comes from ZHIGHLIGHTEDNAME, uid from ZIDENTIFIER, whatsappid from
                // ZWHATSAPPID, statetext from ZABOUTTEXT and sortsectiontitle from ZSECTIONTITLE.
                Assert.Equal(new object[] { 1, "Bob Builder", "Builder", "C-BOB", "15550002222", "+1 555 000 2222", "Hey there", 1, "B" },
                    new object[] { bob.id, bob.fullname, bob.familyname, bob.uid, bob.whatsappid, bob.phonenumber, bob.statetext, bob.sortorder, bob.sortsectiontitle });
                // createstatetime is ZABOUTTIMESTAMP, converted in the same way as the chat and
                // message times.
                Assert.Equal(Since2001(600000000), bob.createstatetime);

                // ClearAll returns the number of rows removed, here two, and the table is empty
                // afterwards.
                Assert.Equal(2, contacts.ClearAll());
                Assert.Equal(0, contacts.GetWhatsappContactsCount());
            }
            // A missing file still gives a DAL, whose Exists is false, without an exception from
            // the constructor.
            Assert.False(new WhatsAppContactDAL(path + ".missing", new Version(2, 0), false).Exists);
        }
    }
}
