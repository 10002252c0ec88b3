/*
 * Keeps process-wide state in static fields: the database location, each site's login and gather
 * choices, the session token and user rights, and shared helpers.
 */
using System.Collections.Generic;
using DatabaseCore;
using Genetic.Family.CLM3D;

namespace RalvoVo
{
    /// <summary>
    /// Process-wide settings. Preferences.LoadSettings fills them at start-up and SaveSettings
    /// writes them back.
    /// </summary>
    public static class AppSettings
    {
        /// <summary>
        /// These have no initial value, so they stay null until LoadSettings fills them.
        /// </summary>
        public static string DBFolder;
        public static string DBName;

        public static bool RememberMe = false;
        public static string DGUser = "";
        public static string DGPass = "";

        /// <summary>
        /// Each site's settings follow one pattern under a letter prefix: remember-me, automatic
        /// report, which data to gather, and the login.
        /// </summary>
        public static bool ARememberMe = false;
        public static bool AAutoReport = true;
        public static bool AGatherSegmentInfo = true;
        public static bool AGatherICW = false;
        public static bool AGatherTree = true;
        public static bool AGatherEthnicity = false;
        public static string AUsername = "";
        public static string APassword = "";

        public static bool MRememberMe = false;
        public static bool MAutoReport = true;
        public static bool MGatherChromosome = true;
        public static bool MGatherICW = false;
        public static bool MGatherTriag = false;
        public static bool MGatherTree = true;
        public static string MUsername = "";
        public static string MPassword = "";

        public static bool TRememberMe = false;
        public static bool TAutoReport = true;
        public static bool TGatherChromosome = true;
        public static bool TGatherICW = false;
        public static bool TGatherTriag = false;
        public static string TUsername = "";
        public static string TPassword = "";

        public static bool FRememberMe = false;
        public static bool FAutoReport = true;
        public static bool FGatherChromosome = true;
        /// <summary>
        /// Unlike the other prefixes, this one gathers ICW by default.
        /// </summary>
        public static bool FGatherICW = true;
        public static bool FGatherTree = true;
        public static string FUsername = "";
        public static string FPassword = "";

        public static bool GRememberMe = false;
        public static bool GAutoReport = true;
        public static bool GGatherChromosome = true;
        public static bool GGatherICW = false;
        public static bool GGatherTriag = false;
        public static bool GGatherTree = true;
        public static string GUsername = "";
        public static string GPassword = "";
        /// <summary>
        /// Only this prefix keeps a kit as well as a login.
        /// </summary>
        public static string GKit = "";

        /// <summary>
        /// Empty until a login; the bridge controllers read and replace their token through an
        /// environment variable, not through this field.
        /// </summary>
        public static string Token = "";
        public static string UserLevel = "";
        public static bool Anon = false;
        public static bool CanSchedule = false;
        /// <summary>
        /// Defaults to 1; DGCFactory takes a count like this as the number of gathers it lets run
        /// at once.
        /// </summary>
        public static int MaxQueue = 1;
        public static string OS;

        /// <summary>
        /// Starts true so the first Home page initialises the database.
        /// </summary>
        public static bool initDB = true;

        public static SaveFunction SaveSettings;

        /// <summary>
        /// Starts empty and is shared by the whole process, and List&lt;T&gt; itself takes no lock.
        /// </summary>
        public static List<DNA_Credential> Credentials = new List<DNA_Credential>();

        public static GFLocal GFLocal;
    }
}
