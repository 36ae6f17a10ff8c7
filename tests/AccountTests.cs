/*
 * Checks that the Android account is read from the preferences XML under Databases, and that a
 * folder without that file has no account.
 */
using System.IO;
using Xunit;

namespace JALNERO.SocialApp.WhatsApp.Tests
{
    public class AccountTests
    {
        [Fact]
        public void AndroidAccountComesFromThePreferencesFile()
        {
            string dir = Backup.NewFolder();
            Backup.File(Path.Combine(dir, "Databases", "com.whatsapp_preferences_light.xml"), System.Text.Encoding.UTF8.GetBytes(
                "<?xml version='1.0' encoding='utf-8' standalone='yes' ?>\n<map>\n<boolean name=\"x\" value=\"true\" />\n" +
                "<string name=\"push_name\">Ann</string>\n<string name=\"registration_jid\">15550001111</string>\n" +
                "<string name=\"my_current_status\">Busy</string>\n</map>"));

            // The expected phone number is the registration_jid value with a plus sign in front,
            // so 15550001111 becomes +15550001111.
            AccountInfo account = new WhatsAppManager(dir, false, false).CurrentAccount;

            Assert.Equal("Ann", account.FullUserName);
            Assert.Equal("+15550001111", account.PhoneNumber);
            Assert.Equal("Busy", account.StatusText);
        }

        [Fact]
        public void AndroidFolderWithoutPreferencesHasNoAccount()
        {
            string dir = Backup.NewFolder();
            Directory.CreateDirectory(Path.Combine(dir, "Databases"));

            // A Databases folder with no preferences file still lets the manager be constructed,
            // and CurrentAccount is then null rather than an error.
            Assert.Null(new WhatsAppManager(dir, false, false).CurrentAccount);
        }
    }
}
