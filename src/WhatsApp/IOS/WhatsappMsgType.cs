/*
 * Names iOS WhatsApp message type codes. Some numbers are skipped, so compare by value, not by
 * position.
 */
namespace JALNERO.SocialApp.WhatsApp.IOS
{
    enum WhatsappMsgType
    {
        Text = 0,
        Image = 1,
        Video = 2,
        Audio = 3,
        vCard = 4,
        Location = 5,
        GroupEvent = 6,
        Document = 8,
        Notice = 10,
        Emotion = 15,
        MessageRemoved = 14
    }
}//namespace
