/*
 * Moves the app's settings between AppSettings and macOS user defaults. LoadSettings picks the
 * database folder and makes sure it exists. That folder is the saved one or the Personal special
 * folder, or a Database folder under the application base directory in developer mode. It then
 * reads per-site groups of flags, where each group's username and password are read only when its
 * remember flag is set. SaveSettings writes the same keys back. The private helpers wrap
 * NSUserDefaults access under one lock and choose between the standard defaults and a named suite.
 */
using System;

using AppKit;
using Foundation;

namespace RalvoVo
{
    public static partial class Preferences
    {
        /// <summary>
        /// Serializes every helper below that touches NSUserDefaults, so contains, remove and clear
        /// operations cannot interleave.
        /// </summary>
        static readonly object locker = new object();

        /// <summary>
        /// Main calls this before creating the delegate, so the App loaded later sees filled
        /// settings; its keys must stay in step with SaveSettings.
        /// </summary>
        public static void LoadSettings()
        {
            // When ALNOTRO_SETTINGS is absent, env is null. A null env only fails the "developer"
            // check, so the saved folder is kept.
            var env = Environment.GetEnvironmentVariable("ALNOTRO_SETTINGS")?.ToLowerInvariant();

            // Database directory by default in Documents folder
            string s = PlatformGet<string>(nameof(AppSettings.DBFolder), "");
            // An empty saved value counts as unset. On a first run with no DBFolder key, the
            // Personal special folder is used; DoNotVerify returns that path without checking that
            // it exists.
            if (!string.IsNullOrEmpty(s))
                AppSettings.DBFolder = s;
            else
                AppSettings.DBFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal, System.Environment.SpecialFolderOption.DoNotVerify);

            // Override via environment -> Database folder beside the application
            if (env == "developer")
            {
                // This overrides any saved folder: developer mode always uses a Database folder
                // under the application base directory.
                s = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database");
                AppSettings.DBFolder = s;
            }
            try
            {
                // Succeeds quietly when the folder already exists; on failure the fallback path is
                // assigned but not itself created or checked here.
                System.IO.Directory.CreateDirectory(AppSettings.DBFolder);
            }
            catch
            {
                // fall back to Documents if the path can't be created
                AppSettings.DBFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal, System.Environment.SpecialFolderOption.DoNotVerify);
            }

            s = PlatformGet<string>(nameof(AppSettings.DBName), "");
            // No saved name gives the default file name AlnoTro.db.
            if (s != string.Empty)
                AppSettings.DBName = s;
            else
                AppSettings.DBName = "AlnoTro.db";

            // This group uses the literal keys DGRemember, DGUsername and DGPassword rather than
            // nameof, and SaveSettings writes the same strings; renaming one side alone loses the
            // stored values.
            AppSettings.RememberMe = PlatformGet("DGRemember", false);
            AppSettings.Anon = PlatformGet(nameof(AppSettings.Anon), false);
            // With the flag off, DGUser and DGPass are not touched and keep whatever values
            // AppSettings already held.
            if (AppSettings.RememberMe)
            {
                try
                {
                    AppSettings.DGUser = PlatformGet<string>("DGUsername", "");
                    AppSettings.DGPass = PlatformGet<string>("DGPassword", "");
                }
                catch
                {
                    // ignore
                }
            }

            // Each site group below follows one pattern: a remember flag, then gather flags whose
            // second argument is the default when nothing is stored, then credentials only when
            // remembered. Defaults differ per group, e.g. FGatherICW defaults to true while the
            // other ICW flags default to false.
            AppSettings.ARememberMe = PlatformGet(nameof(AppSettings.ARememberMe), false);
            AppSettings.AAutoReport = PlatformGet(nameof(AppSettings.AAutoReport), true);
            AppSettings.AGatherSegmentInfo = PlatformGet(nameof(AppSettings.AGatherSegmentInfo), true);
            AppSettings.AGatherICW = PlatformGet(nameof(AppSettings.AGatherICW), false);
            AppSettings.AGatherTree = PlatformGet(nameof(AppSettings.AGatherTree), true);
            AppSettings.AGatherEthnicity = PlatformGet(nameof(AppSettings.AGatherEthnicity), false);
            if (AppSettings.ARememberMe)
            {
                try
                {
                    AppSettings.AUsername = PlatformGet<string>(nameof(AppSettings.AUsername), "");
                    AppSettings.APassword = PlatformGet<string>(nameof(AppSettings.APassword), "");
                }
                catch
                {
                    // ignore
                }
            }

            AppSettings.MRememberMe = PlatformGet(nameof(AppSettings.MRememberMe), false);
            AppSettings.MAutoReport = PlatformGet(nameof(AppSettings.MAutoReport), true);
            AppSettings.MGatherChromosome = PlatformGet(nameof(AppSettings.MGatherChromosome), true);
            AppSettings.MGatherICW = PlatformGet(nameof(AppSettings.MGatherICW), false);
            AppSettings.MGatherTriag = PlatformGet(nameof(AppSettings.MGatherTriag), false);
            AppSettings.MGatherTree = PlatformGet(nameof(AppSettings.MGatherTree), true);
            if (AppSettings.MRememberMe)
            {
                try
                {
                    AppSettings.MUsername = PlatformGet<string>(nameof(AppSettings.MUsername), "");
                    AppSettings.MPassword = PlatformGet<string>(nameof(AppSettings.MPassword), "");
                }
                catch
                {
                    // ignore
                }
            }

            AppSettings.TRememberMe = PlatformGet(nameof(AppSettings.TRememberMe), false);
            AppSettings.TAutoReport = PlatformGet(nameof(AppSettings.TAutoReport), true);
            AppSettings.TGatherChromosome = PlatformGet(nameof(AppSettings.TGatherChromosome), true);
            AppSettings.TGatherICW = PlatformGet(nameof(AppSettings.TGatherICW), false);
            AppSettings.TGatherTriag = PlatformGet(nameof(AppSettings.TGatherTriag), false);
            if (AppSettings.TRememberMe)
            {
                try
                {
                    AppSettings.TUsername = PlatformGet<string>(nameof(AppSettings.TUsername), "");
                    AppSettings.TPassword = PlatformGet<string>(nameof(AppSettings.TPassword), "");
                }
                catch
                {
                    // ignore
                }
            }

            AppSettings.FRememberMe = PlatformGet(nameof(AppSettings.FRememberMe), false);
            AppSettings.FAutoReport = PlatformGet(nameof(AppSettings.FAutoReport), true);
            AppSettings.FGatherChromosome = PlatformGet(nameof(AppSettings.FGatherChromosome), true);
            AppSettings.FGatherICW = PlatformGet(nameof(AppSettings.FGatherICW), true);
            AppSettings.FGatherTree = PlatformGet(nameof(AppSettings.FGatherTree), true);
            if (AppSettings.FRememberMe)
            {
                try
                {
                    AppSettings.FUsername = PlatformGet<string>(nameof(AppSettings.FUsername), "");
                    AppSettings.FPassword = PlatformGet<string>(nameof(AppSettings.FPassword), "");
                }
                catch
                {
                    // ignore
                }
            }

            AppSettings.GRememberMe = PlatformGet(nameof(AppSettings.GRememberMe), false);
            AppSettings.GAutoReport = PlatformGet(nameof(AppSettings.GAutoReport), true);
            AppSettings.GGatherChromosome = PlatformGet(nameof(AppSettings.GGatherChromosome), true);
            AppSettings.GGatherICW = PlatformGet(nameof(AppSettings.GGatherICW), false);
            AppSettings.GGatherTriag = PlatformGet(nameof(AppSettings.GGatherTriag), false);
            AppSettings.GGatherTree = PlatformGet(nameof(AppSettings.GGatherTree), true);
            if (AppSettings.GRememberMe)
            {
                try
                {
                    AppSettings.GUsername = PlatformGet<string>(nameof(AppSettings.GUsername), "");
                    AppSettings.GPassword = PlatformGet<string>(nameof(AppSettings.GPassword), "");
                    // GKit is read only under GRememberMe, though SaveSettings writes it in every
                    // case.
                    AppSettings.GKit = PlatformGet<string>(nameof(AppSettings.GKit), "");
                }
                catch
                {
                    // ignore
                }
            }

            // The saved site logins are kept as one JSON list under their own key.
            AppSettings.Credentials = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<DatabaseCore.DNA_Credential>>(PlatformGet(nameof(AppSettings.Credentials), "[]"));
        }

        /// <summary>
        /// Writes every setting back under the same keys LoadSettings reads. A password is
        /// written only with its remember flag set; otherwise it is stored empty.
        /// </summary>
        public static void SaveSettings()
        {
            PlatformSet(nameof(AppSettings.DBFolder), AppSettings.DBFolder);
            PlatformSet(nameof(AppSettings.DBName), AppSettings.DBName);

            // Writes the key DGRemember from RememberMe, the same literal key LoadSettings reads
            // back into RememberMe.
            PlatformSet("DGRemember", AppSettings.RememberMe);
            PlatformSet(nameof(AppSettings.Anon), AppSettings.Anon);
            // The username is stored whatever the remember flag says; only the password is
            // blanked.
            PlatformSet("DGUsername", AppSettings.DGUser);
            PlatformSet("DGPassword", AppSettings.RememberMe ? AppSettings.DGPass : "");

            PlatformSet(nameof(AppSettings.ARememberMe), AppSettings.ARememberMe);
            PlatformSet(nameof(AppSettings.AAutoReport), AppSettings.AAutoReport);
            PlatformSet(nameof(AppSettings.AGatherSegmentInfo), AppSettings.AGatherSegmentInfo);
            PlatformSet(nameof(AppSettings.AGatherICW), AppSettings.AGatherICW);
            PlatformSet(nameof(AppSettings.AGatherTree), AppSettings.AGatherTree);
            PlatformSet(nameof(AppSettings.AGatherEthnicity), AppSettings.AGatherEthnicity);
            PlatformSet(nameof(AppSettings.AUsername), AppSettings.AUsername);
            PlatformSet(nameof(AppSettings.APassword), AppSettings.ARememberMe ? AppSettings.APassword : "");

            PlatformSet(nameof(AppSettings.MRememberMe), AppSettings.MRememberMe);
            PlatformSet(nameof(AppSettings.MAutoReport), AppSettings.MAutoReport);
            PlatformSet(nameof(AppSettings.MGatherChromosome), AppSettings.MGatherChromosome);
            PlatformSet(nameof(AppSettings.MGatherICW), AppSettings.MGatherICW);
            PlatformSet(nameof(AppSettings.MGatherTriag), AppSettings.MGatherTriag);
            PlatformSet(nameof(AppSettings.MGatherTree), AppSettings.MGatherTree);
            PlatformSet(nameof(AppSettings.MUsername), AppSettings.MUsername);
            PlatformSet(nameof(AppSettings.MPassword), AppSettings.MRememberMe ? AppSettings.MPassword : "");

            PlatformSet(nameof(AppSettings.TRememberMe), AppSettings.TRememberMe);
            PlatformSet(nameof(AppSettings.TAutoReport), AppSettings.TAutoReport);
            PlatformSet(nameof(AppSettings.TGatherChromosome), AppSettings.TGatherChromosome);
            PlatformSet(nameof(AppSettings.TGatherICW), AppSettings.TGatherICW);
            PlatformSet(nameof(AppSettings.TGatherTriag), AppSettings.TGatherTriag);
            PlatformSet(nameof(AppSettings.TUsername), AppSettings.TUsername);
            PlatformSet(nameof(AppSettings.TPassword), AppSettings.TRememberMe ? AppSettings.TPassword : "");

            PlatformSet(nameof(AppSettings.FRememberMe), AppSettings.FRememberMe);
            PlatformSet(nameof(AppSettings.FAutoReport), AppSettings.FAutoReport);
            PlatformSet(nameof(AppSettings.FGatherChromosome), AppSettings.FGatherChromosome);
            PlatformSet(nameof(AppSettings.FGatherICW), AppSettings.FGatherICW);
            PlatformSet(nameof(AppSettings.FGatherTree), AppSettings.FGatherTree);
            PlatformSet(nameof(AppSettings.FUsername), AppSettings.FUsername);
            PlatformSet(nameof(AppSettings.FPassword), AppSettings.FRememberMe ? AppSettings.FPassword : "");

            PlatformSet(nameof(AppSettings.GRememberMe), AppSettings.GRememberMe);
            PlatformSet(nameof(AppSettings.GAutoReport), AppSettings.GAutoReport);
            PlatformSet(nameof(AppSettings.GGatherChromosome), AppSettings.GGatherChromosome);
            PlatformSet(nameof(AppSettings.GGatherICW), AppSettings.GGatherICW);
            PlatformSet(nameof(AppSettings.GGatherTriag), AppSettings.GGatherTriag);
            PlatformSet(nameof(AppSettings.GGatherTree), AppSettings.GGatherTree);
            PlatformSet(nameof(AppSettings.GUsername), AppSettings.GUsername);
            PlatformSet(nameof(AppSettings.GPassword), AppSettings.GRememberMe ? AppSettings.GPassword : "");
            PlatformSet(nameof(AppSettings.GKit), AppSettings.GKit);
            // Stored as one JSON string under the Credentials key, matching the list LoadSettings
            // deserializes with "[]" as its default.
            PlatformSet(nameof(AppSettings.Credentials), Newtonsoft.Json.JsonConvert.SerializeObject(AppSettings.Credentials));
        }

        /// <summary>
        /// The indexer yields null when no value exists for the key, so this reports presence
        /// without looking at the value's type.
        /// </summary>
        static bool PlatformContainsKey(string key, string sharedName)
        {
            lock (locker)
            {
                var defaults = GetUserDefaults(sharedName);
                return (defaults[key] != null);
            }
        }

        static void PlatformRemove(string key, string sharedName)
        {
            lock (locker)
            {
                // The wrapper is disposed after use, and the key is removed only when a value is
                // present.
                using (var defaults = GetUserDefaults(sharedName))
                {
                    if (defaults[key] != null)
                        defaults.RemoveObject(key);
                }
            }
        }

        static void PlatformClear(string sharedName)
        {
            lock (locker)
            {
                using (var defaults = GetUserDefaults(sharedName))
                {
                    // The loop runs over a dictionary snapshot, so removing keys from the defaults
                    // does not disturb it; keys that are not NSString are skipped and stay stored.
                    var dict = defaults.ToDictionary();

                    foreach (var keyDict in dict.Keys)
                    {
                        if (keyDict is NSString nsstringKey)
                            defaults.RemoveObject(nsstringKey.ToString());
                    }
                }
            }
        }

        static NSUserDefaults GetUserDefaults(string sharedName)
        {
            // A null, empty or whitespace name selects the standard defaults. Any other name opens
            // the suite of that name, so the same key can hold different values per suite.
            var defaults = string.IsNullOrWhiteSpace(sharedName) ?
                NSUserDefaults.StandardUserDefaults : new NSUserDefaults(sharedName, NSUserDefaultsType.SuiteName);
            return defaults;
        }
    }
}
