/*
 * Builds the home screen from AppSettings. At the "Demo" user level, it shows a demo welcome and
 * hides the menu, database, settings and file elements. Otherwise it shows where the data is
 * stored, creates the data folder if it is absent, and may start a background database open whose
 * progress is written to lblDB. The background task changes labels only through
 * Device.BeginInvokeOnMainThread. OnAppearing rewrites the folder text each time the page comes
 * back into view, so it tracks the current settings. The two click handlers open the folder in
 * Finder or push the settings page, and any error they hit is swallowed.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using DatabaseCore;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using AppKit;
using RalvoVo.Utilities;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : Xamarin.Forms.ContentPage
    {
        /// <summary>
        /// Static, so the value is shared by every HomePage; CheckDatabaseAsync sets it to false
        /// only after InitDB completes without throwing.
        /// </summary>
        private static bool dbinit = true;

        ViewModels.NavigationViewModel vm;

        public HomePage()
        {
            InitializeComponent();
            // Version.ToString includes every defined component, so it gives four dot-separated
            // numbers when the assembly sets all four.
            string version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            Header.ViewModel.HideBackButton = true;

            vm = new ViewModels.NavigationViewModel(null);

            // Exact, case-sensitive match; any other level, including null, takes the full path
            // below.
            if (AppSettings.UserLevel == "Demo")
            {
                lblWelcome.Text = "Welcome to the AlnoTro Client Demo " + version + ".";
                lblFolder.Text = "You are currently using the demo data. To unlock use with your own data, log in as a subscribed user.";
                lblMenu.IsVisible = false;
                lblDB.IsVisible = false;
                SettingsLink.IsVisible = false;
                FileLink.IsVisible = false;
            }
            else
            {
                lblWelcome.Text = "Welcome to the AlnoTro Client " + version + ".";

                RefreshFolderStatus();

                try
                {
                    // Created here so that both the folder text and the database open below point
                    // at a folder that exists.
                    if (!(System.IO.Directory.Exists(AppSettings.DBFolder)))
                    {
                        System.IO.Directory.CreateDirectory(AppSettings.DBFolder);
                    }
                    // Inside the try, so only synchronous failures land in the alert below;
                    // failures in the background open are handled by CheckDatabaseAsync itself.
                    CheckDatabase();
                }
                catch
                {
                    // Not awaited, so the constructor finishes while the alert is still showing.
                    DisplayAlert("Error checking folder","We were not able to check status of folder '"+AppSettings.DBFolder+"'. Please confirm you have permissions to write to this folder and retry.", "OK");
                }
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (AppSettings.UserLevel != "Demo")
                RefreshFolderStatus();
        }

        private void RefreshFolderStatus()
        {
            lblFolder.Text = "You are currently storing your data in '" + AppSettings.DBFolder + "' in database file '" + AppSettings.DBName + "'.";
        }

        private void CheckDatabase()
        {
            // When initDB is false, no open is attempted and the status label is hidden.
            if (AppSettings.initDB)
            {
                Device.BeginInvokeOnMainThread(() => lblDB.FormattedText = "Initializing database...");
                // Runs on the thread pool and the task is discarded, so the page constructor does
                // not wait for the database; the token passed can never be cancelled.
                _ = Task.Run(() => CheckDatabaseAsync(new System.Threading.CancellationToken()));
            }
            else
                lblDB.IsVisible = false;
        }
        private async Task CheckDatabaseAsync(System.Threading.CancellationToken token)
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    lblDB.FormattedText = "Opening database... (If this shows for more than a few minutes, please contact support.)";
                    lblDB.TextColor = CommonFields.GreenTextColor;
                });

                DBManager db = new DBManager();
                db.ExportDir = AppSettings.DBFolder;

                await Task.Yield();
                await db.InitDB(AppSettings.DBName, true);

                Device.BeginInvokeOnMainThread(() =>
                {
                    lblDB.FormattedText = "Database available.";
                    lblDB.TextColor = CommonFields.GreenTextColor;
                });

                // Reached only if InitDB did not throw.
                dbinit = false;
            }
            catch
            {
                // Any failure in the open ends here with a red message; nothing retries
                // automatically.
                Device.BeginInvokeOnMainThread(() =>
                {
                    lblDB.FormattedText = "Cannot open database.";
                    lblDB.TextColor = CommonFields.RedTextColor;
                });
            }
        }
        private async void OnOpenFolderClicked(object sender, EventArgs args)
        {
            try
            {
                // Open the Mac Finder at the DB Folder
                NSWorkspace.SharedWorkspace.OpenFile(AppSettings.DBFolder);
            }
            catch
            {
                // do nothing, eat the error.
            }
            // The method has no other await, so this only satisfies the async signature.
            await Task.CompletedTask;
        }
        private async void OnOpenSettings(object sender, EventArgs args)
        {
            try
            {
                CommonFields.ActiveMenu = string.Empty;
                await Application.Current.MainPage.Navigation.PushAsync(new SettingsPage(),false);
            }
            catch
            {
                // do nothing, eat the error.
            }
        }
    }
}
