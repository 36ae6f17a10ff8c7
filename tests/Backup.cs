using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using Xunit;
using ZALRELIN.Device;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JALNERO.SocialApp.WhatsApp.Tests
{
    /// <summary>
    /// Writes backup folders at run time and waits on the library's tasks.
    /// </summary>
    static class Backup
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wa-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Runs SQL statements against a database file, made with its folder when missing.
        /// </summary>
        public static void Sql(string dbPath, string sql, params SQLiteParameter[] parameters)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath));
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + dbPath + ";Pooling=False"))
            {
                connection.Open();
                using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                {
                    command.Parameters.AddRange(parameters);
                    command.ExecuteNonQuery();
                }
            }
        }

        public static void File(string path, byte[] content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, content);
        }

        /// <summary>
        /// Starts a load and waits for its completion handler.
        /// </summary>
        public static AsyncCompletedEventArgs Run(Func<SyncCompletedHandler, IAsyncTask> start)
        {
            AsyncCompletedEventArgs result = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                start(delegate(object sender, AsyncCompletedEventArgs e)
                {
                    result = e;
                    done.Set();
                });
                Assert.True(done.Wait(20000), "the task did not complete");
            }
            return result;
        }

        /// <summary>
        /// Opens a manager on the folder and loads its chat list.
        /// </summary>
        public static WhatsAppManager LoadThreads(bool isIOS, string dir)
        {
            WhatsAppManager manager = new WhatsAppManager(dir, isIOS, false);
            AsyncCompletedEventArgs e = Run(c => manager.Threads.Load(c, null));
            Assert.Null(e.Error);
            Assert.False(e.Cancelled);
            return manager;
        }

        /// <summary>
        /// Marks chat 1's messages and the starred list as being loaded by another task, starts a
        /// load of each, and waits for it to complete once that other load ends in the given state.
        /// </summary>
        public static void LoadWhileAnotherLoadEnds(WhatsAppManager manager, SyncState end)
        {
            WhatsAppThread thread = Thread(manager, 1);
            IAsyncTask other = null;
            Run(c => other = thread.Items.Load(c, null));
            thread.LoadTask = other;
            thread.Items.SyncState = SyncState.Loading;
            manager.StarredMsgList.SyncState = SyncState.Loading;

            System.Threading.Tasks.Task.Delay(300).ContinueWith(t => thread.Items.SyncState = end);
            Run(c => thread.Items.Load(c, null));
            System.Threading.Tasks.Task.Delay(300).ContinueWith(t => manager.StarredMsgList.SyncState = end);
            Run(c => manager.StarredMsgList.Load(c, null));
        }

        public static WhatsAppThread Thread(WhatsAppManager manager, int id)
        {
            return (WhatsAppThread)manager.Threads.Find(id);
        }

        public static WhatsAppMsgItem[] Messages(WhatsAppMsgItemList list)
        {
            List<WhatsAppMsgItem> items = new List<WhatsAppMsgItem>();
            foreach (WhatsAppMsgItem item in list)
            {
                items.Add(item);
            }
            return items.ToArray();
        }

        /// <summary>
        /// A small JPEG of the given size.
        /// </summary>
        public static byte[] Jpeg(int width, int height)
        {
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(width, height))
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }
    }
}
