/*
 * Reads a WhatsApp backup folder through WhatsAppManager and prints the account, each chat with
 * its members and messages, the starred messages and the first page of attachments of each kind.
 * It also saves the attachments and thumbnails of chat messages into the output folder. Every load
 * is an asynchronous task that Wait turns into a blocking call, so the steps run strictly one
 * after another. Main sets the static output field before any Save runs. For iOS backups it then
 * lists the contact store.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using JALNERO.SocialApp.WhatsApp;
using JALNERO.SocialApp.WhatsApp.IOS;
using ZALRELIN.Device;
using ZALRELIN.Device.Base;

namespace WhatsAppExample
{
    /// <summary>
    /// Prints what a backup holds and saves its attachments:
    /// WhatsAppExample.exe BACKUP-FOLDER android|ios [business] OUTPUT-FOLDER
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Set once by Main from the last argument; Save builds every file path from it.
        /// </summary>
        static string output;

        static int Main(string[] args)
        {
            // Fewer than three arguments can't name both a backup folder and an output folder.
            if (args.Length < 3)
            {
                Console.WriteLine("usage: WhatsAppExample.exe BACKUP-FOLDER android|ios [business] OUTPUT-FOLDER");
                return 2;
            }
            // Any second argument other than "ios", including a misspelling, is treated as
            // Android.
            bool isIOS = args[1] == "ios";
            // With exactly three arguments the third is the output folder, so "business" is only
            // looked for when there are four or more; e.g. "b ios out" gives isBusiness false and
            // output "out".
            bool isBusiness = args.Length > 3 && args[2] == "business";
            // The output is always the last argument, whether or not "business" is given.
            output = args[args.Length - 1];
            Directory.CreateDirectory(output);

            WhatsAppManager manager = new WhatsAppManager(args[0], isIOS, isBusiness);
            AccountInfo account = manager.CurrentAccount;
            if (account != null)
            {
                Console.WriteLine("Account: {0} {1} \"{2}\"", account.FullUserName, account.PhoneNumber, account.StatusText);
            }

            // Threads are loaded before the counts below are read, so the totals reflect the
            // loaded data.
            Wait(c => manager.Threads.Load(c, null));
            Console.WriteLine("{0} chats, {1} messages, {2} starred, attachments: {3} ({4} photo, {5} audio, {6} video, {7} others)",
                manager.Threads.Count, manager.MsgCount, manager.StarredMsgList.Count, manager.Attachments.Count,
                manager.PhotoAttachments.Count, manager.AudioAttachments.Count, manager.VideoAttachments.Count, manager.OthersAttachments.Count);
            foreach (WhatsAppThread thread in manager.Threads)
            {
                Console.WriteLine();
                Console.WriteLine("Chat {0} \"{1}\" ({2}), {3} messages", thread.Id, thread.ContactName, thread.Record.chatType, thread.Items.Count);
                foreach (MsgNumber member in thread.Record.numberInfos)
                {
                    Console.WriteLine("  member {0} {1}", member.ContactName, member.Number);
                }
                // A chat's messages are loaded only when that chat is reached, one chat at a time.
                Wait(c => thread.Items.Load(c, null));
                // Attachments are saved only here; the starred list below is printed with save set
                // to false.
                PrintMessages(thread.Items, true);
            }

            Console.WriteLine();
            Console.WriteLine("Starred:");
            Wait(c => manager.StarredMsgList.Load(c, null));
            PrintMessages(manager.StarredMsgList, false);

            foreach (AttachmentKind kind in Enum.GetValues(typeof(AttachmentKind)))
            {
                WhatsAppAttachmentPageList pages = manager.GetAttachmentsByKind(kind);
                // Only page 1 is requested; if the load fails or is cancelled, IsPageLoaded below
                // is false and the kind is skipped.
                Wait(c => pages.Load(1, c, null));
                Console.WriteLine();
                Console.WriteLine("{0} attachments, page 1:", kind);
                if (!pages.IsPageLoaded(1))
                {
                    continue;
                }
                foreach (WhatsAppAttachment attachment in pages.GetList(1))
                {
                    Console.WriteLine("  {0} in chat {1} from {2}", attachment.FileName, attachment.ThreadId,
                        attachment.Sender == null ? "" : attachment.Sender.ContactName);
                }
            }

            if (isIOS)
            {
                // The two halves are joined into one name; the next line places the file in a
                // subfolder named by its first two characters.
                string contactsFile = isBusiness ? "d7246a707f51dd" + "f8b17ee2dddabd9e0a4da5c552" : "b8548dc30aa1030d" + "f0ce18ef08b882cf7ab5212f";
                PrintContacts(Path.Combine(args[0], contactsFile.Substring(0, 2), contactsFile));
            }
            return 0;
        }

        /// <summary>
        /// Prints each message; with save, also saves each attachment's file and thumbnail.
        /// </summary>
        static void PrintMessages(WhatsAppMsgItemList items, bool save)
        {
            foreach (WhatsAppMsgItem item in items)
            {
                // The sender column is "me ->" for own messages, otherwise the contact name, or
                // the number when there is no name, followed by "<-".
                Console.WriteLine("  {0:yyyy-MM-dd HH:mm} {1} {2} {3} {4}", item.Time, item.IsFromMe ? "me ->" : (item.ContactName ?? item.Number) + " <-",
                    item.MsgType, item.NoticeType == MsgNoticeType.None ? "" : item.NoticeType.ToString(), item.Body);
                foreach (WhatsAppAttachment attachment in item.Attachments)
                {
                    Console.WriteLine("    attachment {0} ({1}, {2} bytes)", attachment.FileName, attachment.MimeType, attachment.Size);
                    if (save)
                    {
                        Save(attachment);
                    }
                }
            }
        }

        static void Save(WhatsAppAttachment attachment)
        {
            // Prefixing the attachment id keeps two attachments with the same file name from
            // overwriting each other.
            string name = attachment.Id + "-" + attachment.FileName;
            // The task's completion handler releases Wait; a failure is printed there, and the
            // thumbnail step still runs.
            Wait(c => attachment.Get(new FileWriter(Path.Combine(output, name)), c, null));
            // The thumbnail is fitted into 128 by 128; null means there is no thumbnail, and using
            // accepts a null.
            using (Image thumbnail = attachment.GetThumbnailImage(new Size(128, 128)))
            {
                if (thumbnail != null)
                {
                    thumbnail.Save(Path.Combine(output, attachment.Id + "-thumb.jpg"), ImageFormat.Jpeg);
                }
            }
        }

        /// <summary>
        /// Lists the iOS address book that WhatsApp keeps.
        /// </summary>
        static void PrintContacts(string path)
        {
            // The store is disposed even when it doesn't exist.
            using (IWhatsappContactDB contacts = new WhatsAppContactDAL(path, new Version(1, 0), false))
            {
                if (!contacts.Exists)
                {
                    return;
                }
                Console.WriteLine();
                Console.WriteLine("Contacts ({0}):", contacts.GetWhatsappContactsCount());
                foreach (BaseWhatsappContactRecord contact in contacts.GetItems())
                {
                    Console.WriteLine("  {0} {1} \"{2}\"", contact.fullname, contact.phonenumber, contact.statetext);
                }
            }
        }

        /// <summary>
        /// Starts a task and waits for its completion handler; a null task has nothing to wait for.
        /// </summary>
        static void Wait(Func<SyncCompletedHandler, IAsyncTask> start)
        {
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                // The handler may run on another thread; it prints any error and then signals
                // done, whether the task succeeded, failed or was cancelled.
                if (start(delegate(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
                {
                    if (e.Error != null)
                    {
                        Console.WriteLine("    failed: {0}", e.Error.Message);
                    }
                    done.Set();
                }) != null)
                {
                    // Waits only when a task was returned, since a null task never calls the
                    // handler and waiting would block forever.
                    done.WaitOne();
                }
            }
        }

        /// <summary>
        /// Writes what it is handed to a file.
        /// </summary>
        class FileWriter : IFileConsumer
        {
            string path;

            public FileWriter(string path)
            {
                this.path = path;
            }

            public void Accept(Stream content, string mimeType)
            {
                // File.Create overwrites any existing file at this path.
                using (FileStream file = File.Create(this.path))
                {
                    content.CopyTo(file);
                }
            }
        }
    }
}
