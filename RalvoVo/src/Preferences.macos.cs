/*
 * Stores and reads string and bool preferences through the platform user defaults, optionally in a
 * named shared suite. Both methods take the same lock and dispose the defaults object at the end
 * of each call, so a set and a get from different threads do not interleave. Values of other types
 * are not written on set, and on get they are answered with the default.
 */
using Foundation;

namespace RalvoVo
{
    public static partial class Preferences
    {
        /// <summary>
        /// A null value removes the key. Only string and bool values are stored.
        /// </summary>
        static void PlatformSet<T>(string key, T value, string sharedName = null)
        {
            lock (locker)
            {
                using (var defaults = GetUserDefaults(sharedName))
                {
                    // A null value deletes the key, but only if it exists, and then returns
                    // without writing anything.
                    if (value == null)
                    {
                        if (defaults[key] != null)
                            defaults.RemoveObject(key);
                        return;
                    }

                    // This pattern switch has no default branch, so a value of any other type
                    // leaves the key unchanged.
                    switch (value)
                    {
                        case string s:
                            defaults.SetString(s, key);
                            break;
                        case bool b:
                            defaults.SetBool(b, key);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// A key that was never stored gives defaultValue.
        /// </summary>
        static T PlatformGet<T>(string key, T defaultValue, string sharedName = null)
        {
            object value = null;

            lock (locker)
            {
                using (var defaults = GetUserDefaults(sharedName))
                {
                    // A missing key returns the caller's default before any typed read.
                    if (defaults[key] == null)
                        return defaultValue;

                    // The branch is chosen by the runtime type of defaultValue. A null default
                    // falls through to the default branch, where a string T still reads the stored
                    // string.
                    switch (defaultValue)
                    {
                        case bool b:
                            value = defaults.BoolForKey(key);
                            break;
                        default:
                            if (typeof(T) == typeof(string))
                                value = defaults.StringForKey(key);
                            else
                                value = defaultValue;
                            break;
                    }
                }
            }

            // The cast holds because each branch stored either a value read for T's type or
            // defaultValue itself.
            return (T)value;
        }
    }
}
