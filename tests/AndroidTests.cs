/*
 * Tests chat-list, message, starred, attachment-page and media-path loading against an Android
 * backup that NewBackup writes to a fresh temporary folder. Each test loads the chat list through
 * Backup.LoadThreads, then starts further loads and waits on their completion handlers through
 * Backup.Run, so every assertion runs after its load has ended. Some tests first change the
 * written databases by dropping a table or column or updating rows, to check how loads behave
 * then. Thread ids 1 to 4 are the _id values of chat_list.
 */
using System;
using System.ComponentModel;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using ZALRELIN.Device;

namespace JALNERO.SocialApp.WhatsApp.Tests
{
    public class AndroidTests
    {
        /// <summary>
        /// These JIDs are shared by msgstore.db and wa.db, so sender and member lookups in the
        /// tests resolve to the wa_contacts rows.
        /// </summary>
        const string Bob = "15550002222@s.whatsapp.net";
        const string Carl = "15550003333@s.whatsapp.net";

        /// <summary>
        /// An Android backup: a chat with Bob, a group, a broadcast list and status, with text,
        /// a group-creation notice and four media messages.
        /// </summary>
        internal static string NewBackup()
        {
            string dir = Backup.NewFolder();
            string db = Path.Combine(dir, "Databases");
            // msgstore.db holds the chats and messages. Message 4 has no text and media_wa_type 0,
            // and the tests expect it as the group-creation notice. The tests expect media_wa_type
            // 1, 2, 3 and 9 as the image, audio, video and document. Messages 1 and 3 are starred.
            // The thumbnail of message 3 is a 40 by 20 JPEG in message_thumbnails, keyed by chat
            // JID and key_id K3.
            Backup.Sql(Path.Combine(db, "msgstore.db"), @"
CREATE TABLE chat_list (_id INTEGER PRIMARY KEY, key_remote_jid TEXT, subject TEXT, creation INTEGER, sort_timestamp INTEGER,
  last_read_message_table_id INTEGER, message_table_id INTEGER, unseen_message_count INTEGER);
CREATE TABLE messages (_id INTEGER PRIMARY KEY, key_remote_jid TEXT, key_from_me INTEGER, key_id TEXT, status INTEGER, data TEXT,
  timestamp INTEGER, send_timestamp INTEGER, media_wa_type INTEGER, media_size INTEGER, media_name TEXT, media_caption TEXT,
  media_url TEXT, media_duration INTEGER, origin INTEGER, latitude REAL, longitude REAL, remote_resource TEXT, thumb_image BLOB,
  raw_data BLOB, starred INTEGER);
CREATE TABLE group_participants (_id INTEGER PRIMARY KEY, gjid TEXT, jid TEXT);
CREATE TABLE message_thumbnails (key_remote_jid TEXT, key_id TEXT, thumbnail BLOB);
INSERT INTO chat_list VALUES (1, '" + Bob + @"', NULL, 1600000000000, 1600000200000, 0, 2, 1);
INSERT INTO chat_list VALUES (2, 'g1@g.us', 'Family', 1600000000000, 0, 0, 5, 0);
INSERT INTO chat_list VALUES (3, 'b1@broadcast', 'List', 1600000000000, 1600000700000, 0, 7, 0);
INSERT INTO chat_list VALUES (4, 'status@broadcast', NULL, 1600000000000, 1600000000000, 0, NULL, 0);
INSERT INTO messages (_id, key_remote_jid, key_from_me, key_id, status, data, timestamp, media_wa_type, starred)
  VALUES (1, '" + Bob + @"', 1, 'K1', 13, 'Hi Bob', 1600000100000, 0, 1);
INSERT INTO messages (_id, key_remote_jid, key_from_me, key_id, status, data, timestamp, media_wa_type)
  VALUES (2, '" + Bob + @"', 0, 'K2', 0, 'Hi Ann', 1600000200000, 0);
INSERT INTO messages (_id, key_remote_jid, key_from_me, key_id, status, timestamp, media_wa_type, media_name, media_caption, starred)
  VALUES (3, '" + Bob + @"', 0, 'K3', 0, 1600000300000, 1, 'IMG-1.jpg', 'Look', 1);
INSERT INTO messages (_id, key_remote_jid, key_from_me, key_id, status, timestamp, media_wa_type, media_size)
  VALUES (4, 'g1@g.us', 0, 'K4', 6, 1600000400000, 0, 1);
INSERT INTO messages (_id, key_remote_jid, key_from_me, key_id, status, data, timestamp, media_wa_type, remote_resource)
  VALUES (5, 'g1@g.us', 0, 'K5', 0, 'Hello all', 1600000500000, 0, '" + Carl + @"');
INSERT INTO messages (_id, key_remote_jid, key_from_me, key_id, status, timestamp, media_wa_type, media_name, remote_resource)
  VALUES (6, 'g1@g.us', 0, 'K6', 0, 1600000600000, 2, 'AUD-1.opus', '" + Carl + @"');
INSERT INTO messages (_id, key_remote_jid, key_from_me, key_id, status, timestamp, media_wa_type, media_name)
  VALUES (7, 'b1@broadcast', 1, 'K7', 13, 1600000700000, 3, 'VID-1.mp4');
INSERT INTO messages (_id, key_remote_jid, key_from_me, key_id, status, timestamp, media_wa_type, media_name, media_caption, remote_resource)
  VALUES (8, 'g1@g.us', 0, 'K8', 0, 1600000800000, 9, 'report.pdf', 'report', '" + Carl + @"');
INSERT INTO group_participants (gjid, jid) VALUES ('g1@g.us', '" + Carl + @"'), ('g1@g.us', '" + Bob + @"'), ('g1@g.us', '');
INSERT INTO message_thumbnails VALUES ('" + Bob + @"', 'K3', @thumb);",
                new SQLiteParameter("@thumb", Backup.Jpeg(40, 20)));
            // wa.db gives names and numbers for Bob and Carl only; it has no row for the group,
            // broadcast or status JIDs.
            Backup.Sql(Path.Combine(db, "wa.db"), @"
CREATE TABLE wa_contacts (jid TEXT, raw_contact_id INTEGER, display_name TEXT, number TEXT, given_name TEXT, family_name TEXT, wa_name TEXT);
INSERT INTO wa_contacts VALUES ('" + Bob + @"', 7, 'Bob', '+1 555 000 2222', 'Bob', NULL, NULL);
INSERT INTO wa_contacts VALUES ('" + Carl + "', 8, 'Carl', '+1 555 000 3333', 'Carl', NULL, NULL);");
            // media_info pairs each media path as the message store names it (a_path) with the
            // path inside this folder (p_path). The tests expect each attachment's localpath to be
            // dir joined with p_path.
            Backup.Sql(Path.Combine(db, "ws_app.db"), @"
CREATE TABLE media_info (a_path TEXT, p_path TEXT);
INSERT INTO media_info VALUES ('Media/WhatsApp Images/IMG-1.jpg', 'Media/IMG-1.jpg'), ('Media/WhatsApp Audio/AUD-1.opus', 'Media/AUD-1.opus'),
  ('Media/WhatsApp Video/VID-1.mp4', 'Media/VID-1.mp4'), ('Media/WhatsApp Documents/report.pdf', 'Media/report.pdf');");
            // Only the p_path files exist on disk. The image is 64 by 32, and the other files are
            // a few bytes each, enough for existence and content checks.
            Backup.File(Path.Combine(dir, "Media", "IMG-1.jpg"), Backup.Jpeg(64, 32));
            Backup.File(Path.Combine(dir, "Media", "AUD-1.opus"), new byte[] { 1, 2, 3 });
            Backup.File(Path.Combine(dir, "Media", "VID-1.mp4"), new byte[] { 4, 5, 6 });
            Backup.File(Path.Combine(dir, "Media", "report.pdf"), Encoding.ASCII.GetBytes("%PDF-1.4"));
            return dir;
        }

        /// <summary>
        /// Turns Unix milliseconds into a local DateTime, the form in which the tests expect chat
        /// and message times; for example, Ms(1600000200000) is the expected time of chat 1.
        /// </summary>
        static DateTime Ms(long milliseconds)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).LocalDateTime;
        }

        [Fact]
        public void ChatListGivesEachChatItsMembersTimesAndCounts()
        {
            WhatsAppManager manager = Backup.LoadThreads(false, NewBackup());

            Assert.Equal(SyncState.LoadCompleted, manager.Threads.SyncState);
            // All four chat_list rows become threads, including the status row.
            Assert.Equal(4, manager.Threads.Count);
            WhatsAppThread bob = Backup.Thread(manager, 1), group = Backup.Thread(manager, 2);
            Assert.Equal(SmsChatType.SingleChat, bob.Record.chatType);
            Assert.Equal("Bob", bob.Record.numberInfos.Single().ContactName);
            Assert.Equal("+1 555 000 2222", bob.Record.numberInfos.Single().Number);
            // The time of chat 1 is its sort_timestamp, and its snippet is the text of message 2,
            // the row that message_table_id 2 points at.
            Assert.Equal(Ms(1600000200000), bob.Record.time);
            Assert.Equal("Hi Ann", bob.Record.snippet);
            // Chat 1 already counts its three messages, _id 1 to 3, before any message load.
            Assert.Equal(3, bob.Items.Count);

            Assert.Equal("Family", group.ContactName);
            Assert.Equal(SmsChatType.GroupChat, group.Record.chatType);
            // The group has three participant rows, but the one with an empty jid gives no member;
            // Carl and Bob take their names from wa.db, in row order.
            Assert.Equal(new[] { "Carl", "Bob" }, group.Record.numberInfos.Select(n => n.ContactName));
            // The group's sort_timestamp is 0, and its expected time is its creation value,
            // 1600000000000, instead.
            Assert.Equal(Ms(1600000000000), group.Record.time);
            Assert.Equal(SmsChatType.BroadcastList, Backup.Thread(manager, 3).Record.chatType);
            Assert.Equal(SmsChatType.StatusMsg, Backup.Thread(manager, 4).Record.chatType);

            // Totals over all chats: 8 message rows, 2 of them starred (_id 1 and 3), and 4 media
            // messages, one of each kind. Message 4, with media_wa_type 0, counts as no
            // attachment.
            Assert.Equal(8, manager.MsgCount);
            Assert.Equal(2, manager.StarredMsgList.Count);
            Assert.Equal(4, manager.Attachments.Count);
            Assert.Equal(1, manager.PhotoAttachments.Count);
            Assert.Equal(1, manager.AudioAttachments.Count);
            Assert.Equal(1, manager.VideoAttachments.Count);
            Assert.Equal(1, manager.OthersAttachments.Count);
        }

        [Fact]
        public void FolderWithoutDatabasesGivesAnEmptyChatList()
        {
            WhatsAppManager manager = Backup.LoadThreads(false, Backup.NewFolder());

            // A folder with no Databases folder still completes its chat-list load, with no
            // threads, rather than failing.
            Assert.Equal(0, manager.Threads.Count);
            Assert.Equal(SyncState.LoadCompleted, manager.Threads.SyncState);
        }

        [Fact]
        public void ChatListWithoutItsTableFails()
        {
            string dir = NewBackup();
            Backup.Sql(Path.Combine(dir, "Databases", "msgstore.db"), "DROP TABLE chat_list");
            WhatsAppManager manager = new WhatsAppManager(dir, false, false);

            // With chat_list dropped from an otherwise complete backup, the load ends with
            // Cancelled set in its event arguments and the list in Failed state.
            AsyncCompletedEventArgs e = Backup.Run(c => manager.Threads.Load(c, null));

            Assert.True(e.Cancelled);
            Assert.Equal(SyncState.Failed, manager.Threads.SyncState);
        }

        [Fact]
        public void MessagesOfAChatCarryTextSenderDirectionAndMedia()
        {
            string dir = NewBackup();
            WhatsAppManager manager = Backup.LoadThreads(false, dir);
            WhatsAppThread bob = Backup.Thread(manager, 1), group = Backup.Thread(manager, 2);

            // Each thread's messages load apart from the chat list, one thread at a time.
            Backup.Run(c => bob.Items.Load(c, null));
            Backup.Run(c => group.Items.Load(c, null));

            WhatsAppMsgItem[] items = Backup.Messages(bob.Items);
            Assert.Equal(3, bob.Items.Count);
            Assert.Equal("Hi Bob", items[0].Body);
            Assert.True(items[0].IsFromMe);
            // Message 1 is from me, has status 13 and is expected as Sent; message 2, not from me,
            // is expected as Received.
            Assert.Equal(SmsSendState.Sent, items[0].SendState);
            Assert.Equal(Ms(1600000100000), items[0].Time);
            Assert.False(items[1].IsFromMe);
            Assert.Equal(SmsSendState.Received, items[1].SendState);
            // Message 3 has no data text, so its body is expected to be its media caption, Look.
            Assert.Equal("Look", items[2].Body);
            WhatsAppAttachment image = (WhatsAppAttachment)items[2].Attachments[0];
            Assert.Equal("IMG-1.jpg", image.FileName);
            // localpath is dir joined with the p_path from media_info, not with the a_path form.
            Assert.Equal(Path.Combine(dir, "Media/IMG-1.jpg"), image.Record.localpath);

            WhatsAppMsgItem[] groupItems = Backup.Messages(group.Items);
            // The first group message, _id 4, is the GroupCreated notice. Messages 5 and 6 are
            // Carl's text and audio, and his name and number come from wa.db through
            // remote_resource.
            Assert.Equal(MsgType.Notice, groupItems[0].MsgType);
            Assert.Equal(MsgNoticeType.GroupCreated, groupItems[0].NoticeType);
            Assert.Equal("Carl", groupItems[1].ContactName);
            Assert.Equal("+1 555 000 3333", groupItems[1].Number);
            Assert.Equal(MediaType.Audio, ((WhatsAppAttachment)groupItems[2].Attachments[0]).MediaType);
            // The group holds four messages, _id 4, 5, 6 and 8, so the document message is the
            // fourth.
            Assert.Equal(4, group.Items.Count);
        }

        [Fact]
        public void StarredMessagesComeWithTheirChatAndAttachment()
        {
            WhatsAppManager manager = Backup.LoadThreads(false, NewBackup());

            AsyncCompletedEventArgs e = Backup.Run(c => manager.StarredMsgList.Load(c, null));

            WhatsAppMsgItem[] starred = Backup.Messages(manager.StarredMsgList);
            Assert.False(e.Cancelled);
            Assert.Equal(SyncState.LoadCompleted, manager.StarredMsgList.SyncState);
            // Only messages 1 and 3 are starred. They come back in _id order, both in chat 1, and
            // the second one carries the image.
            Assert.Equal(new[] { "Hi Bob", "Look" }, starred.Select(m => m.Body));
            Assert.All(starred, m => Assert.Equal(1, m.ThreadId));
            Assert.Equal("IMG-1.jpg", ((WhatsAppAttachment)starred[1].Attachments[0]).FileName);
        }

        [Fact]
        public void MessagesAndStarredLoadWhenTheContactLookupFails()
        {
            string dir = NewBackup();
            // With wa_name removed, wa_contacts lacks one of its columns, and message 5 is also
            // starred. The chat list, the group's messages and the starred list are still expected
            // to load in full.
            Backup.Sql(Path.Combine(dir, "Databases", "wa.db"), "ALTER TABLE wa_contacts DROP COLUMN wa_name");
            Backup.Sql(Path.Combine(dir, "Databases", "msgstore.db"), "UPDATE messages SET starred = 1 WHERE _id = 5");
            WhatsAppManager manager = Backup.LoadThreads(false, dir);
            WhatsAppThread group = Backup.Thread(manager, 2);

            Backup.Run(c => group.Items.Load(c, null));
            Backup.Run(c => manager.StarredMsgList.Load(c, null));

            Assert.Equal(4, group.Items.Count);
            Assert.Equal("Hello all", ((WhatsAppMsgItem)group.Items[1]).Body);
            // Message 5 joins the starred list after the two that were starred in the original
            // data.
            Assert.Equal(new[] { "Hi Bob", "Look", "Hello all" }, Backup.Messages(manager.StarredMsgList).Select(m => m.Body));
        }

        [Fact]
        public void LoadsWaitingOnAnotherLoadEndWhenItFails()
        {
            // The helper makes the messages of chat 1 and the starred list look busy in another
            // load, which it ends as Cancelled after 300 ms. The test passes when both new loads
            // still call their completion handlers.
            Backup.LoadWhileAnotherLoadEnds(Backup.LoadThreads(false, NewBackup()), SyncState.Cancelled);
        }

        [Fact]
        public void AttachmentPagesHoldEachKindPageByPage()
        {
            WhatsAppManager manager = Backup.LoadThreads(false, NewBackup());
            // With three per page, the four attachments fill page 1 with three and page 2 with
            // one.
            manager.SetPerPageCount(AttachmentKind.All, 3);

            WhatsAppAttachmentPageList all = manager.GetAttachmentsByKind(AttachmentKind.All);
            // Loading page 2 alone leaves page 1 unloaded; page 2 holds report.pdf, the last of
            // the four.
            Backup.Run(c => all.Load(2, c, null));
            Assert.False(all.IsPageLoaded(1));
            Assert.True(all.IsPageLoaded(2));
            Assert.Equal(new[] { "report.pdf" }, all.GetList(2).Cast<WhatsAppAttachment>().Select(a => a.FileName));

            foreach (AttachmentKind kind in new[] { AttachmentKind.Photo, AttachmentKind.Audio, AttachmentKind.Video, AttachmentKind.Others })
            {
                Backup.Run(c => manager.GetAttachmentsByKind(kind).Load(1, c, null));
            }
            WhatsAppAttachment photo = (WhatsAppAttachment)manager.PhotoAttachments.GetList(1).Cast<WhatsAppAttachment>().Single();
            // The title is the file name without its extension. The sender Bob and thread 1 come
            // from message 3, and the caption from its media_caption.
            Assert.Equal("IMG-1", photo.Title);
            Assert.Equal("IMG-1.jpg", photo.FileName);
            Assert.Equal("Bob", photo.Sender.ContactName);
            Assert.Equal("Look", photo.Caption);
            Assert.Equal(1, photo.ThreadId);
            Assert.Equal("AUD-1.opus", ((WhatsAppAttachment)manager.AudioAttachments.GetList(1)[0]).FileName);
            // The video belongs to thread 3, the broadcast list, because message 7 is in chat
            // b1@broadcast.
            Assert.Equal(3, ((WhatsAppAttachment)manager.VideoAttachments.GetList(1)[0]).ThreadId);
            Assert.Equal(new[] { "report.pdf" }, manager.OthersAttachments.GetList(1).Cast<WhatsAppAttachment>().Select(a => a.FileName));
        }

        [Fact]
        public void MediaPathIsTakenFromTheThumbnailBlobWhenTheNameIsMissing()
        {
            string dir = NewBackup();
            byte[] blob = Encoding.ASCII.GetBytes("0123456789xpt\0\u0005file://Media/WhatsApp Images/IMG-1.jpg\u0077\u0002\0 xpt");
            // With media_name and media_caption cleared, this blob in thumb_image is the only link
            // from message 3 to its file.
            Backup.Sql(Path.Combine(dir, "Databases", "msgstore.db"),
                "UPDATE messages SET media_name = NULL, media_caption = NULL, thumb_image = @blob WHERE _id = 3", new SQLiteParameter("@blob", blob));
            WhatsAppThread bob = Backup.Thread(Backup.LoadThreads(false, dir), 1);

            Backup.Run(c => bob.Items.Load(c, null));

            WhatsAppAttachment image = (WhatsAppAttachment)((WhatsAppMsgItem)bob.Items[2]).Attachments[0];
            // The path found in the blob is still mapped through media_info to p_path, and the
            // file name is taken from it.
            Assert.Equal(Path.Combine(dir, "Media/IMG-1.jpg"), image.Record.localpath);
            Assert.Equal("IMG-1.jpg", image.FileName);
        }
    }
}
