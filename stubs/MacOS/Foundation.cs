// Stands in for Xamarin.Mac's Foundation: the members 002 calls (NSObject, NSUserDefaults, the shared cookie store).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }

    public class NSObject : IDisposable
    {
        public NSObject()
        {
        }

        /// <summary>
        /// The handle is ignored, while the real constructor wraps the native object it points to.
        /// </summary>
        public NSObject(IntPtr handle)
        {
        }

        public void Dispose()
        {
        }
    }

    public class NSString : NSObject
    {
        readonly string value;

        public NSString(string value)
        {
            this.value = value;
        }

        public override string ToString()
        {
            return value;
        }

        public override bool Equals(object obj)
        {
            return obj is NSString s && s.value == value;
        }

        public override int GetHashCode()
        {
            return value == null ? 0 : value.GetHashCode();
        }
    }

    public class NSNumber : NSObject
    {
        public NSNumber(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public override string ToString()
        {
            return Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class NSNotification : NSObject
    {
    }

    public class NSUrl : NSObject
    {
        public NSUrl(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public enum NSUserDefaultsType
    {
        UserName,
        SuiteName
    }

    /// <summary>
    /// Keeps each domain's values in ~/.alnotro/defaults.json (one object per domain) and writes the file on every change.
    /// </summary>
    public class NSUserDefaults : NSObject
    {
        static readonly object fileLock = new object();
        static NSUserDefaults standard;
        readonly string domain;

        /// <summary>
        /// The type is ignored: for either kind, the name becomes this instance's domain key in the
        /// file.
        /// </summary>
        public NSUserDefaults(string name, NSUserDefaultsType type)
        {
            domain = name;
        }

        public static NSUserDefaults StandardUserDefaults
        {
            get { return standard ?? (standard = new NSUserDefaults("standard", NSUserDefaultsType.SuiteName)); }
        }

        static string filePath;

        /// <summary>
        /// ~/.alnotro/defaults.json unless set (tests point it to a temporary file).
        /// </summary>
        public static string FilePath
        {
            get { return filePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alnotro", "defaults.json"); }
            set { filePath = value; }
        }

        public NSObject this[string key]
        {
            get
            {
                var v = Get(key);
                if (v == null)
                    return null;
                if (v.Type == JTokenType.String)
                    return new NSString((string)v);
                return new NSNumber(((JValue)v).Value);
            }
            set
            {
                // Any object other than an NSNumber is stored as its ToString text and read back
                // as an NSString, where the real defaults keep the object's type.
                if (value == null)
                    RemoveObject(key);
                else if (value is NSNumber n)
                    Set(key, new JValue(n.Value));
                else
                    Set(key, new JValue(value.ToString()));
            }
        }

        public string StringForKey(string key)
        {
            var v = Get(key);
            return v == null ? null : (string)v;
        }

        /// <summary>
        /// Only a stored JSON boolean counts, so unlike the real defaults, a number such as 1 or a
        /// string such as YES reads as false.
        /// </summary>
        public bool BoolForKey(string key)
        {
            var v = Get(key);
            return v != null && v.Type == JTokenType.Boolean && (bool)v;
        }

        public void SetString(string value, string key)
        {
            Set(key, new JValue(value));
        }

        public void SetBool(bool value, string key)
        {
            Set(key, new JValue(value));
        }

        public void RemoveObject(string key)
        {
            lock (fileLock)
            {
                var all = Load();
                if ((all[domain] as JObject)?.Remove(key) == true)
                    Save(all);
            }
        }

        /// <summary>
        /// Gives only this domain's own keys, not the merged view of all searched domains that the
        /// real defaults give.
        /// </summary>
        public Dictionary<NSObject, NSObject> ToDictionary()
        {
            lock (fileLock)
            {
                var d = new Dictionary<NSObject, NSObject>();
                if (Load()[domain] is JObject o)
                    foreach (var p in o.Properties())
                        d[new NSString(p.Name)] = this[p.Name];
                return d;
            }
        }

        JToken Get(string key)
        {
            lock (fileLock)
            {
                var v = (Load()[domain] as JObject)?[key];
                return v == null || v.Type == JTokenType.Null ? null : v;
            }
        }

        void Set(string key, JToken value)
        {
            lock (fileLock)
            {
                var all = Load();
                if (!(all[domain] is JObject o))
                    all[domain] = o = new JObject();
                o[key] = value;
                Save(all);
            }
        }

        static JObject Load()
        {
            if (!File.Exists(FilePath))
                return new JObject();
            using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(FilePath))) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }

        static void Save(JObject all)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, all.ToString(Formatting.Indented));
        }
    }

    public class NSHttpCookie : NSObject
    {
        /// <summary>
        /// Takes the domain first and has no path, while the real constructors take name and value
        /// first and the path before the domain.
        /// </summary>
        public NSHttpCookie(string domain, string name, string value)
        {
            Domain = domain;
            Name = name;
            Value = value;
        }

        public string Domain { get; }
        public string Name { get; }
        public string Value { get; }
    }

    /// <summary>
    /// The cookies that the console's web view received, under each site's own host.
    /// </summary>
    public class NSHttpCookieStorage : NSObject
    {
        static readonly NSHttpCookieStorage shared = new NSHttpCookieStorage();
        readonly List<NSHttpCookie> cookies = new List<NSHttpCookie>();

        public static NSHttpCookieStorage SharedStorage
        {
            get { return shared; }
        }

        public NSHttpCookie[] Cookies
        {
            get
            {
                lock (cookies)
                    return cookies.ToArray();
            }
        }

        public void SetCookie(NSHttpCookie cookie)
        {
            lock (cookies)
            {
                cookies.RemoveAll(c => c.Domain == cookie.Domain && c.Name == cookie.Name);
                cookies.Add(cookie);
            }
        }

        public void DeleteCookie(NSHttpCookie cookie)
        {
            lock (cookies)
                cookies.RemoveAll(c => c.Domain == cookie.Domain && c.Name == cookie.Name);
        }

        internal void Clear()
        {
            lock (cookies)
                cookies.Clear();
        }
    }

    public class NSAttributedString : NSObject
    {
        public NSAttributedString(string str, AppKit.NSFont font, AppKit.NSColor foregroundColor, AppKit.NSColor backgroundColor,
            AppKit.NSColor strokeColor, AppKit.NSColor underlineColor, AppKit.NSColor strikethroughColor,
            AppKit.NSUnderlineStyle underlineStyle, AppKit.NSUnderlineStyle strikethroughStyle,
            AppKit.NSParagraphStyle paragraphStyle, float strokeWidth)
        {
            Value = str;
        }

        public string Value { get; }
    }
}
