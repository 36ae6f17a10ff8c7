/*
 * Holds one member row: an integer id with a number string and a name string, and no methods.
 */
using System.Reflection;

using ZALRELIN.Device;
using ZALRELIN.Device.Base;

namespace JALNERO.SocialApp.WhatsApp.Android
{
    class WhatsappMember
    {
        [Obfuscation]
        public int id;
        [Obfuscation]
        public string number;
        [Obfuscation]
        public string name;
    }//class
}//namespace
