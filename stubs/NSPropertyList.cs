// Stand-in for the missing device library: ZALRELIN.Serialization.NSPropertyList, which hands on
// to plist-cil for binary and XML property lists.
using Claunia.PropertyList;

namespace ZALRELIN.Serialization
{
    /// <summary>
    /// A property list file whose root is a dictionary.
    /// </summary>
    public class NSPropertyList
    {
        NSPropertyList(NSDictionary root)
        {
            this.ContentDict = new NSPropertyDictionary(root);
        }

        public NSPropertyDictionary ContentDict { get; private set; }

        public static NSPropertyList FromFile(string path)
        {
            return new NSPropertyList((NSDictionary)PropertyListParser.Parse(path));
        }
    }

    public class NSPropertyDictionary
    {
        NSDictionary dictionary;

        internal NSPropertyDictionary(NSDictionary dictionary)
        {
            this.dictionary = dictionary;
        }

        public bool ContainsKey(string key)
        {
            return this.dictionary.ContainsKey(key);
        }

        /// <summary>
        /// The value of key as a T, or defaultValue when it is missing or of another type.
        /// </summary>
        public T TryGetValue<T>(string key, T defaultValue)
        {
            NSObject value;
            if (this.dictionary.TryGetValue(key, out value) && value.ToObject() is T)
            {
                return (T)value.ToObject();
            }
            return defaultValue;
        }
    }
}
