/*
 * Carries one WhatsApp chat row and copies it into a BaseWhatsappMsgThreadRecord through Fill,
 * with GetChatType deriving the chat kind from the jid suffix. The same jid also becomes the
 * record's contact uid and WhatsApp id.
 */
using System;
using System.Reflection;

using ZALRELIN.Device;
using ZALRELIN.Device.Base;

namespace JALNERO.SocialApp.WhatsApp.Android
{
    class WhatsappChat
    {
        [Obfuscation]
        public int id;
        [Obfuscation]
        public long creation;
        [Obfuscation]
        public long time;
        [Obfuscation]
        public string jid;
        [Obfuscation]
        public SmsChatType chattype;
        [Obfuscation]
        public string chatname;
        [Obfuscation]
        public string snippet;
        [Obfuscation]
        public int unreadcount;
        [Obfuscation]
        public int lastmsgid;
        [Obfuscation]
        public int table_id;
        public void Fill(BaseWhatsappMsgThreadRecord record)
        {
            record.id = this.id;
            record.chatName = this.chatname;
            record.chatType = GetChatType(this.jid);
            record.contactuid = this.jid;
            record.contactwhatsappid = this.jid;
            record.lastmsgid = this.lastmsgid;
            // Any negative creation value marks the record Invalid.
            if (this.creation == -2 || this.creation < 0)
            {
                record.RecoveryState = RecoveryDataItemState.Invalid;
            }

            // This test runs after the creation test, so a negative table_id replaces Invalid with
            // CalculationError.
            if (this.table_id < 0)
            {
                record.RecoveryState = RecoveryDataItemState.CalculationError;
            }

            record.time = DateTimeUtils.DateTimeFrom1970M(time);
            // A zero time falls back to the absolute creation value. With time 0 and creation
            // -3000, the record is Invalid and dated from 3000.
            if (this.time == 0)
            {
                record.time = DateTimeUtils.DateTimeFrom1970M(Math.Abs(this.creation));
            }

            record.snippet = StringUtils.TrimAfter(this.snippet, '\0');
            record.unreadcount = unreadcount;
        }

        private SmsChatType GetChatType(string contactid)
        {
            SmsChatType chtype = SmsChatType.SingleChat;
            if (!String.IsNullOrEmpty(contactid))
            {
                // This test comes first because status@broadcast also ends in @broadcast. It
                // ignores case, while the suffix tests below are case-sensitive.
                if (String.Equals("status@broadcast", contactid, StringComparison.OrdinalIgnoreCase))
                {
                    chtype = SmsChatType.StatusMsg;
                }
                else if (contactid.EndsWith("@broadcast"))
                {
                    chtype = SmsChatType.BroadcastList;
                }
                else if (contactid.EndsWith("@g.us"))
                {
                    chtype = SmsChatType.GroupChat;
                }
            }
            return chtype;
        }
    } //class
} //namespace
