/*
 * Settings page for the database folder and name, a local website bridge and an anonymity switch,
 * all read from and written to the static AppSettings. The constructor fills the fields and sets
 * the Start and Stop buttons and status text from the token and from whether GFLocal is running.
 * Edits to the folder or name only set AppSettings.initDB; they are stored only by Save after
 * validation, or by the folder picker, and both call Preferences.SaveSettings. Start creates the
 * bridge on port 8080 the first time it is used, and Stop shuts it down, with the buttons switched
 * to match.
 */
using System;
using Xamarin.Forms;
using System.IO;
using Newtonsoft.Json;
using System.Net.Http;

using DatabaseCore;
using GeneGenie.Gedcom;

namespace RalvoVo.Views
{
    public partial class SettingsPage : ContentPage
    {
        string MacVersion = string.Empty;

        public SettingsPage()
        {
            InitializeComponent();
            Header.ViewModel.HideBackButton = true;

            try
            {
                // On WPF the folder field, name field and folder button are enabled here; on other
                // platforms they keep the state set in the markup.
                if (Device.RuntimePlatform == Device.WPF)
                {
                    Folder.IsEnabled = true;
                    DBName.IsEnabled = true;
                    btnFolderPicker.IsEnabled = true;
                }
                Folder.Text = AppSettings.DBFolder;
                DBName.Text = AppSettings.DBName;
                labelWebStatus.IsVisible = true;

                // A null Token is not equal to "", so it reaches GFLocal.Running; the bridge exists
                // only after its first Start.
                if (AppSettings.Token != "")
                {
                    // The null check comes first, so a bridge that has never been started is
                    // treated as not running.
                    if (AppSettings.GFLocal != null && AppSettings.GFLocal.Running)
                    {
                        labelWebStatus.Text = "Click 'Stop' to stop website.";
                        btnStartServer.IsEnabled = false;
                        btnStopServer.IsEnabled = true;
                    }
                    else
                    {
                        labelWebStatus.Text = "Click 'Start' to start website.";
                    }
                }
                else
                {
                    labelWebStatus.Text = "Bridge feature is currently offline.";
                }
            }
            catch
            {
                // Any exception while reading the settings or checking the bridge leaves both
                // server buttons disabled.
                labelWebStatus.Text = "Error accessing Genetic.Family server.";
                btnStartServer.IsEnabled = false;
                btnStopServer.IsEnabled = false;
            }

            labelAnon.IsVisible = false;
            switchAnon.IsVisible = false;

            // An empty token still shows the anonymity controls, even though the status check
            // above treats "" as offline.
            if (AppSettings.Token != null)
            {
                labelAnon.IsVisible = true;
                switchAnon.IsVisible = true;
                switchAnon.IsToggled = AppSettings.Anon;
            }
        }

        /// <summary>
        /// Blocks the caller: it waits on the POST and then on the body read, and returns the body
        /// parsed as a dynamic JSON object. A failed request or an unreadable body comes out as an
        /// exception from Wait or Result.
        /// </summary>
        public static dynamic PostAsJsonAsync(string url, Object data)
        {
            HttpClient client = new HttpClient();

            // convert data to stringcontent
            var content = new StringContent(JsonConvert.SerializeObject(data));

            // This MediaTypeHeaderValue solves 415
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

            var response = client.PostAsync(url, content);

            response.Wait();

            // this reads the cs "result" from response        
            var stringContent = response.Result.Content.ReadAsStringAsync().Result;

            return JsonConvert.DeserializeObject<dynamic>(stringContent);
        }


        /// <summary>
        /// Fires on every keystroke and forces a database re-init; the path is kept only by Save.
        /// </summary>
        private void Folder_Changed(object sender, TextChangedEventArgs e)
        {
            // Ensure the page initDBnow gets the new database.
            AppSettings.initDB = true;
        }

        /// <summary>
        /// Same as Folder_Changed, for the name field; nothing is persisted here.
        /// </summary>
        private void DB_Changed(object sender, TextChangedEventArgs e)
        {
            // Ensure the page initDBnow gets the new database.
            AppSettings.initDB = true;
        }

        /// <summary>
        /// Works on the saved AppSettings folder and name, not on unsaved text in the fields. It
        /// initialises the database and then refreshes it, and the success alert appears only if
        /// both awaits finish.
        /// </summary>
        async void OnFixDatabase(object sender, EventArgs args)
        {
            try
            {
                // Ensure the page initDBnow gets the new database.
                AppSettings.initDB = true;

                var db = new DBManager();
                db.ExportDir = AppSettings.DBFolder;
                await db.InitDB(AppSettings.DBName, false);
                await db.RefreshDB();
            }
            catch
            {
                // Any exception from InitDB or RefreshDB lands here, and the early return skips
                // the success message.
                await DisplayAlert("Error",
                    "The database '" + AppSettings.DBName + "'" +
                    " in '" + AppSettings.DBFolder + "'" +
                    " could not be fixed. Please change the database folder using the settings.",
                    "OK");
                return;
            }

            await DisplayAlert("Success",
                "The database has been successfully fixed.",
                "OK");
        }

        /// <summary>
        /// Uses a directories-only panel. Unlike Save, it stores the chosen folder without the
        /// existence check.
        /// </summary>
        async void OnFolderClicked(object sender, EventArgs args)
        {
            var openPanel = new AppKit.NSOpenPanel();
            openPanel.CanChooseFiles = false;
            openPanel.AllowsMultipleSelection = false;
            openPanel.CanChooseDirectories = true;

            var result = openPanel.RunModal();

            if (result == 1)
            {
                var url = openPanel.Urls[0];
                var fileName = openPanel.Filenames[0];

                if (url != null)
                {
                    var path = url.Path;
                }

                // Setting Folder.Text raises Folder_Changed, which flags re-init; the chosen path
                // is saved here.
                Folder.Text = openPanel.Filenames[0];
                AppSettings.DBFolder = Folder.Text;
                Preferences.SaveSettings();

                // Persists the Xamarin.Forms Application.Properties as well as the settings file
                // written just above.
                await App.Current.SavePropertiesAsync();
            }
        }

        void OnOpenFolderClicked(object sender, EventArgs args)
        {
            // Opens the saved folder, not the field text, through the macOS workspace.
            AppKit.NSWorkspace.SharedWorkspace.OpenFile(AppSettings.DBFolder);
        }

        private async void BtnStartServer_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Created once and reused on later clicks, so a stopped bridge is restarted rather
                // than replaced.
                if (AppSettings.GFLocal == null)
                    AppSettings.GFLocal = new Genetic.Family.CLM3D.GFLocal("8080");

                // The token and the same port, 8080, are passed to Start. The buttons switch only
                // after Start completes without throwing.
                await AppSettings.GFLocal.Start(AppSettings.Token, "8080");
                labelWebStatus.Text = "Click 'Stop' to stop website.";
                btnStartServer.IsEnabled = false;
                btnStopServer.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // A failed start leaves Start enabled, so the user can retry.
                labelWebStatus.Text = "Error starting website: " + ex.Message;
            }
        }

        private async void BtnStopServer_Clicked(object sender, EventArgs e)
        {
            // GFLocal is only created in BtnStartServer_Clicked on this page.
            if (AppSettings.GFLocal != null)
                await AppSettings.GFLocal.Stop();
            // The status text and buttons are reset even when no bridge exists.
            labelWebStatus.Text = "Click 'Start' to start website.";
            btnStartServer.IsEnabled = true;
            btnStopServer.IsEnabled = false;
        }

        private async void BtnSave_Clicked(object sender, EventArgs e)
        {
            // A blank field gives null instead of constructing DirectoryInfo, which throws on an
            // empty path.
            var dir = String.IsNullOrWhiteSpace(Folder.Text) ? null : new DirectoryInfo(Folder.Text);

            if (dir == null || !dir.Exists)
            {
                await DisplayAlert("Error",
                    "The database folder does not exist.",
                    "OK");

                // Restoring the saved values raises the Changed handlers again, which set initDB.
                Revert();

                Folder.Focus();
                return;
            }

            // The extension test is case-sensitive: "People.DB" gives ".DB" and is rejected, while
            // "People.db" passes.
            if (String.IsNullOrWhiteSpace(DBName.Text) ||
                Path.GetExtension(DBName.Text) != ".db")
            {
                await DisplayAlert("Error",
                    "The database name is invalid. Ensure it is non-empty and has a `.db` extension.",
                    "OK");

                // Restores both fields, so a valid edit to the folder is discarded along with the
                // bad name.
                Revert();

                DBName.Focus();
                return;
            }

            // Write data to settings file db for next application startup.
            AppSettings.DBFolder = Folder.Text;
            AppSettings.DBName = DBName.Text;

            Preferences.SaveSettings();

            await DisplayAlert("Success",
                "The database folder and name have been updated.",
                "OK");
        }

        /// <summary>
        /// Saved at once, independent of the Save button.
        /// </summary>
        private void OnAnonToggled(object sender, ToggledEventArgs e)
        {
            AppSettings.Anon = switchAnon.IsToggled;
            AppSettings.SaveSettings();
        }

        /// <summary>
        /// Restores both fields from the stored settings, and each assignment raises its Changed
        /// handler.
        /// </summary>
        void Revert()
        {
            Folder.Text = AppSettings.DBFolder;
            DBName.Text = AppSettings.DBName;
        }
    }
}
