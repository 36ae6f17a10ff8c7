/*
 * Carries one WhatsApp message row and copies it into a BaseWhatsappMessageRecord through Fill.
 * The type comes from WhatsAppDAL.GetMsgType, but a row with status 6 is turned into a notice
 * whose kind is read from media_size. Fill also sets the send state from the direction flag and
 * flags negative times as invalid.
 */
using System;
using System.Reflection;

using ZALRELIN.Device;
using ZALRELIN.Device.Base;

namespace JALNERO.SocialApp.WhatsApp.Android
{
    class WhatsappMsg
    {
        [Obfuscation]
        public int id;
        [Obfuscation]
        public bool isfromme;
        [Obfuscation]
        public int msgstatus;
        [Obfuscation]
        public int msgtype;
        [Obfuscation]
        public long msgtime;
        [Obfuscation]
        public long sendtime;
        [Obfuscation]
        public string fromJID;
        [Obfuscation]
        public string msgname;
        [Obfuscation]
        public string text;
        [Obfuscation]
        public bool starred;
        [Obfuscation]
        public long media_size;
        [Obfuscation]
        public int chatid;
        [Obfuscation]
        public string thumb_image;

        /// <summary>
        /// For notice rows Fill changes this.isfromme, so the object itself is altered, not only
        /// the record.
        /// </summary>
        public void Fill(BaseWhatsappMessageRecord record)
        {
            record.id = id;
            record.number = StringUtils.TrimAfter(fromJID, '\0');
            record.contactName = StringUtils.TrimAfter(msgname, '\0');
            record.msgType = WhatsAppDAL.GetMsgType(this.msgtype);
            if (msgstatus == 6)
            {
                // For notices the direction comes from the sender: a null or empty fromJID counts
                // as from me.
                this.isfromme = String.IsNullOrEmpty(fromJID);
                // This overrides whatever GetMsgType returned above.
                record.msgType = MsgType.Notice;
                // Here media_size holds the notice code rather than a size. Both 5 and 14 give
                // GroupParticipantsRemoved, and any code not listed leaves noticeType unset.
                switch (media_size)
                {
                    case 1:
                        {
                            record.noticeType = MsgNoticeType.GroupCreated;
                            break;
                        }
                    case 11:
                        {
                            record.noticeType = MsgNoticeType.SecurityChange;
                            break;
                        }
                    case 12:
                        {
                            record.noticeType = MsgNoticeType.GroupChangeSubject;
                            break;
                        }
                    case 14:
                        {
                            record.noticeType = MsgNoticeType.GroupParticipantsRemoved;
                            break;
                        }
                    case 27:
                        {
                            record.noticeType = MsgNoticeType.GroupDescriptionChanged;
                            break;
                        }
                    case 5:
                        {
                            record.noticeType = MsgNoticeType.GroupParticipantsRemoved;
                            break;
                        }
                    case 6:
                        {
                            record.noticeType = MsgNoticeType.GroupParticipantPromotedDemoted;
                            break;
                        }
                    default:
                        break;
                }
            }

            // A negative time still yields a date from its absolute value, while the record is
            // flagged Invalid.
            if (msgtime < 0)
            {
                record.RecoveryState = RecoveryDataItemState.Invalid;
            }
            // msgtime is read as milliseconds since 1970, as chat times are.
            record.time = DateTimeUtils.DateTimeFrom1970M(Math.Abs(msgtime));
            record.text = StringUtils.TrimAfter(text, '\0');

            record.isfromme = isfromme;
            // This runs after the notice branch, so a status 6 row with an empty fromJID ends up
            // Sent.
            if (isfromme)
            {
                record.sendstate = SmsSendState.Sent;
            }
            else
            {
                record.sendstate = SmsSendState.Received;
            }
        }
    } //class
} //namespace
