/*
 * Names iOS group event codes. The values are explicit and not in declaration order, so members
 * must be matched by their numbers.
 */
namespace JALNERO.SocialApp.WhatsApp.IOS
{
    //GroupEventType
    enum GroupEventType
    {
        None = 0,

        GroupNameChanged = 1,
        EncryptTips = 2,
        GroupCreated = 12, //(创建了本群)

        GroupMemberAdded = 2,
        GroupMemberAddedByInviteLink = 15,
        GroupMemberRemoved = 7,

        BroadcastCreated = 8,

        GroupAdminAdded = 10,
        GroupAdminRemoved = 11,

        GroupExited = 3,

        GroupIconChanged = 4,

        GroupDescChanged = 17,
    }
}//namespace
