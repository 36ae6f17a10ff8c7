/*
 * The values are explicit ints. All is 0, so a default-initialised field of this type reads as
 * All.
 */
namespace JALNERO.SocialApp.WhatsApp
{
    /// <summary>
    /// Attachment type
    /// </summary>
    public enum AttachmentKind : int
    {
        All = 0,
        Photo = 1,
        Audio = 2,
        Video = 3,
        Others = 4
    }
}
