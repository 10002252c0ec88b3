/*
 * Holds shared app-wide values: static session state, API route and database names, user-facing
 * message text, navigation and button labels, and fill and text colors. Only ActiveMenu and
 * IsLoggedIn change at run time. Every caller shares them, and nothing synchronizes access.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RalvoVo.Utilities
{
    #region Class - CommonFields
    /// <summary>
    /// CommonFields - constant strings used in across the app 
    /// </summary>
    public class CommonFields
    {
        /// <summary>
        /// Starts empty until a caller records a menu name.
        /// </summary>
        public static string ActiveMenu = "";
        /// <summary>
        /// Starts false; any code may set it, so it holds only what a caller last wrote.
        /// </summary>
        public static bool IsLoggedIn = false;
        public const string AppName = "AlnoTroClient";
        public const string AppDBName = "AlnoTro.db";
        // API links
        public const string BaseUrl = "https://service.example/";
        /// <summary>
        /// Routes have no leading slash because BaseUrl already ends with one, so plain
        /// concatenation gives a well-formed URL.
        /// </summary>
        public const string ApiEndPoint_AuthAuthenticate = "Auth/Authenticate";
        public const string ApiEndPoint_SettingQuerySystem = "Setting/QuerySystem";

        //validate winodw
        public const string Text_EnterUserNameAndPassword = "Please enter username and password";
        //payments
        public const string Demo = "Demo";
        public const string Subscriber = "Subscriber";
        public const string Angel = "Angel";
        public const string Gold = "Gold";
        public const string User = "User";
        public const string Invalid = "Invalid";
        public const string InvalidLogin = "Invalid login";
        public const string Error = "Error";
        public const string UserStatusMessage = "You need to be a Paid Subscriber.Login to AlnoTro, choose Member / Subscriber and subscribe.";
        /// <summary>
        /// Ends with "Status - " so a status value can be appended after it.
        /// </summary>
        public const string InvalidStatusMessage = "Your username or password is incorrect. Status - ";
        public const string ErrorStatusMessage = "There is an error connecting to AlnoTro. Please check your internet connection and try again later.";
        public const string ServerError = "There was a problem accessing the AlnoTro servers - ";
        public const string AncestryLoginMessage = "You are logged into Ancestry";
        public const string NeedDatabase = "Please provide database name";
        public const string NeedDatabasePath = "Please select folder to create database";
        public const string NeedProfile = "Please select the profile to gather all";
        public const string NeedToLogin = "Please login first to gather all";

        //Navigation constant
        public const string Home = "Home";
        public const string Gather = "Gather";
        public const string Autosomal = "Autosomal";
        public const string People = "People";
        public const string Data = "Data";

        public const string YouAreGathering = "Your are gathering all data of ";
        public const string ButtonText_GatherMatchesOverlapping = "Gather Overlapping Matches";
        public const string ButtonText_GatherMatchesAll = "Gather All Matches";
        /// <summary>
        /// Static readonly rather than const because Color is a struct built at run time; FromHex
        /// parses the hex value once, when the type initializes.
        /// </summary>
        public static readonly Color GreenFillColor = Color.FromHex("#8BD666");
        public static readonly Color BlueFillColor = Color.FromHex("#585EA4");
        public static readonly Color GreenTextColor = Color.Green;
        public static readonly Color RedTextColor = Color.Red;


    }
    #endregion
}
