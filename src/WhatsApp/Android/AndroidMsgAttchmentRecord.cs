/*
 * Holds one attachment record read from an Android backup, with the chat id and caption that
 * belong to it.
 */
namespace JALNERO.SocialApp.WhatsApp.Android
{
    /// <summary>
    /// class AndroidMsgAttchmentRecord
    /// </summary>
    internal class AndroidMsgAttchmentRecord
    {
        public ZALRELIN.Device.Base.BaseWhatsappMsgAttachmentRecord record;

        public string chatid;

        public string caption;
    }
}
