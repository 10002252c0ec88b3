/*
 * Drives a page that signs in to FTDNA, gathers one kit's match data into the local database, runs
 * reports and syncs to GF, with the heavy work done by the DNAParse.GatherFTDNA session held in
 * dc. Login creates that session, loads the sorted profile list into comboProfile and fills the
 * stats list. Gather, report and sync then read the selected profile and the cM fields and call
 * into dc. Each long operation stores a cancel delegate in _cancelWork for the Cancel button,
 * reports through Progress callbacks, and is bracketed by Buttons_Off and Buttons_On; switch
 * states and credentials persist through AppSettings.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Timers;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Input;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using RalvoVo.Utilities;
using DatabaseCore;

namespace RalvoVo.Views.Gather
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FTDNAGatherPage : ContentPage
    {
        /// <summary>
        /// Session object for the site, built anew on every login attempt; stats, gather, reports,
        /// reset and sync all go through the current one.
        /// </summary>
        protected DNAParse.GatherFTDNA dc;
        /// <summary>
        /// Profiles sorted by name; index i here is item i in comboProfile, because the picker's
        /// strings are built from this list in the same order.
        /// </summary>
        public List<ProfileItem> profileList;
        /// <summary>
        /// Cancel delegate of the running login, gather, report or sync; Cancel_Clicked invokes it,
        /// and login, gather and report set it back to null in their finally blocks.
        /// </summary>
        private Action _cancelWork;
        /// <summary>
        /// Stats of the selected kit, shown in lstStats; GatherStats clears and refills it.
        /// </summary>
        public ObservableCollection<DNAParse.KitStat> ks { get; set; }

        /// <summary>
        /// Trimmed values from the last login attempt; GF sync reuses username.
        /// </summary>
        public string username;
        public string password;

        /// <summary>
        /// True while the login area is collapsed; ToggleLogin flips it.
        /// </summary>
        bool _hidden = false;

        /// <summary>
        /// Report filter, set only while a ReportCommand run is in progress and empty otherwise.
        /// </summary>
        private string filter = String.Empty;
        /// <summary>
        /// Starts in the busy layout but with gather and Cancel off, since nothing can run before a
        /// login, then fills the fields from saved settings and loads the credential picker last.
        /// </summary>
        public FTDNAGatherPage()
        {
            InitializeComponent();

            // The page is its own binding context, so XAML bindings such as ks and the commands
            // resolve against its members.
            BindingContext = this;

            Buttons_Off();
            buttonGatherMatches.IsEnabled = false;
            // Buttons_Off enables Cancel, so it is switched off again here; gathering also waits
            // for a login.
            buttonCancel.IsEnabled = false;

            //load in settings
            UserName.Text = AppSettings.FUsername;
            Password.Text = AppSettings.FPassword;
            SwitchRemember.IsToggled = AppSettings.FRememberMe;
            SwitchAutoReport.IsToggled = AppSettings.FAutoReport;
            SwitchChromosome.IsToggled = AppSettings.FGatherChromosome;
            SwitchICW.IsToggled = AppSettings.FGatherICW;
            SwitchTree.IsToggled = AppSettings.FGatherTree;
            RefreshFolderStatus();

            ks = new ObservableCollection<DNAParse.KitStat>();

            // Selecting an entry raises comboCredential_SelectedIndexChanged, which replaces the
            // username and password loaded above with the chosen credential, or clears them for
            // Manual Entry.
            LoadCredentialList();
        }

        /// <summary>
        /// Does no work; it returns an already completed task.
        /// </summary>
        public async Task Init()
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Refreshes the folder label, so a database folder or name changed elsewhere shows when
        /// the page appears again.
        /// </summary>
        protected void OnAppearing(object sender, EventArgs args)
        {
            base.OnAppearing();
            RefreshFolderStatus();
        }

        private void RefreshFolderStatus()
        {
            this.lblFolder.Text = "You are currently storing your data in '" + AppSettings.DBFolder + "' in database file '" + AppSettings.DBName + "'.";
        }

        private async void Credentials_Clicked(object sender, EventArgs args)
        {
            var credentialPage = new CredentialPage("FTDNA");
            // The list is rebuilt when the modal closes, so credentials added or removed there
            // show up in the picker.
            credentialPage.Disappearing += (sender2, e2) =>
            {
                LoadCredentialList();
            };
            await Navigation.PushModalAsync(credentialPage);
        }

        /// <summary>
        /// "Manual Entry" always sits at index 0, followed by the saved FTDNA usernames in
        /// alphabetical order.
        /// </summary>
        private void LoadCredentialList()
        {
            comboCredential.Items.Clear();

            comboCredential.Items.Add("Manual Entry");
            foreach (DNA_Credential c in AppSettings.Credentials.Where(x => x.Company == "FTDNA").OrderBy(x=>x.Username))
            {
                comboCredential.Items.Add(c.Username);
            }

            try
            {
                // Prefers index 1, the first saved credential; if choosing it fails, the catch
                // falls back to Manual Entry.
                if (comboCredential.Items.Count < 1)
                    comboCredential.SelectedIndex = 0;
                else
                    comboCredential.SelectedIndex = 1;
            }
            catch
            {
                comboCredential.SelectedIndex = 0;
            }
        }

        private void comboCredential_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Clearing Items leaves no selection; resetting to index 0 raises this handler again,
            // this time with Manual Entry selected.
            if (comboCredential.SelectedItem == null)
            {
                if (comboCredential.Items != null && comboCredential.Items.Count >= 1)
                    comboCredential.SelectedIndex = 0;
                return;
            }

            if (comboCredential.SelectedItem.ToString() == "Manual Entry")
            {
                UserName.Text = String.Empty;
                Password.Text = String.Empty;
            }
            else
            {
                // Matches on company and username; with duplicate usernames the first saved entry
                // wins, and an unknown name leaves the fields unchanged.
                var item = AppSettings.Credentials.Where(x => x.Company == "FTDNA" && x.Username == comboCredential.SelectedItem.ToString()).FirstOrDefault();
                if (item != null)
                {
                    UserName.Text = item.Username;
                    Password.Text = item.Password;
                }
            }
        }

        async void comboProfile_SelectedIndexChanged(object sender, EventArgs e)
        {
            // dc is null until the first login attempt, and the index check keeps the picker and
            // profileList in step, e.g. skipping index -1 when nothing is selected.
            if (dc != null && comboProfile.SelectedIndex >= 0 && comboProfile.SelectedIndex < profileList.Count)
                await GatherStats(profileList[comboProfile.SelectedIndex].guid);
        }

        /// <summary>
        /// Loads the stats for one profile guid from dc; it runs on each profile change, after a
        /// gather finishes and after a reset.
        /// </summary>
        private async Task GatherStats(string guid)
        {
            try
            {
                List<DNAParse.KitStat> ksl = await dc.GatherStats(guid);

                // The stats of the kit replace the earlier ones. Errors are only written to the
                // debug file.
                ks.Clear();
                foreach (var ksi in ksl)
                {
                    ks.Add(ksi);
                }

                this.lstStats.ItemsSource = ks;
            }
            catch (Exception ex)
            {
                // Appends to the debug file in the database folder, creating the file if it is
                // absent.
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "FTDNADebug.txt"), true))
                {
                    sw.WriteLine("Error gathering stats — " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Keeps a cM entry numeric: an emptied box becomes "0", and text that does not parse as a
        /// double reverts to the previous value, so typing "12a" after "12" leaves "12". Setting
        /// Text raises this handler again, and "0" or the old value passes.
        /// </summary>
        private void cMChanged(object sender, TextChangedEventArgs e)
        {
            double value;
            if (string.IsNullOrEmpty(e.NewTextValue))
            {
                ((Entry)sender).Text = 0.ToString();
            }
            else if (!double.TryParse(e.NewTextValue, out value))
                ((Entry)sender).Text = e.OldTextValue;
        }

        /// <summary>
        /// Validates input, logs in with a new session, optionally saves the credential, loads
        /// profiles and stats, then enables the action buttons and collapses the login area.
        /// </summary>
        async void Login_Clicked(object sender, EventArgs args)
        {
            try
            {
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Logging into FTDNA... (Please be patient.)";
                labelStatus.TextColor = CommonFields.GreenTextColor;
                // Yielding lets the status text render before the slower work starts.
                await Task.Yield();

                // Trimmed so stray spaces in the fields do not reach validation or the login.
                username = UserName.Text.Trim();
                password = Password.Text.Trim();

                // On invalid input it returns before dc is touched.
                if (!CommonUtility.IsUserAndPasswordValid(username, password))
                {
                    labelStatus.FormattedText = "Please enter username and password";
                    labelStatus.TextColor = CommonFields.RedTextColor;
                    return;
                }

                var cancellationTokenSource = new CancellationTokenSource();
                // Lets Cancel abort the login; the token is handed to dc.Login.
                _cancelWork = () =>
                {
                    cancellationTokenSource.Cancel();
                };
                var token = cancellationTokenSource.Token;

                // Replaces any earlier session with one bound to the current database folder,
                // database name and GF token.
                dc = new DNAParse.GatherFTDNA(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);

                if (! await dc.Login(username, password, token, false))
                {
                    labelStatus.FormattedText = "Login failed. " + dc.ErrorMsg;
                    labelStatus.TextColor = CommonFields.RedTextColor;
                    // After a failed login the action buttons stay off.
                    Buttons_Off();
                    return;
                }
                else
                {
                    try
                    {

                        labelStatus.FormattedText = "Login successful.";
                        labelStatus.TextColor = CommonFields.GreenTextColor;
                        await Task.Yield();

                        // The remember choice is saved whether on or off; only when it is on is
                        // the credential added or its password updated, and then the settings are
                        // written.
                        AppSettings.FRememberMe = SwitchRemember.IsToggled;

                        if (SwitchRemember.IsToggled)
                        {
                            var cred = AppSettings.Credentials.Where(x => x.Company == "FTDNA" && x.Username == username).FirstOrDefault();
                            if (cred == null)
                            {
                                if (username != null && password != null)
                                    AppSettings.Credentials.Add(
                                        new DNA_Credential()
                                        {
                                            Company = "FTDNA",
                                            Username = username,
                                            Password = password
                                        });
                            }
                            else
                            {
                                cred.Password = password;
                            }
                            AppSettings.SaveSettings();
                        }

                        labelStatus.FormattedText = "Login successful. Gathering profiles...";
                        await Task.Yield();

                        await dc.GatherProfiles();

                        // Sorting here fixes the order that comboProfile and every profileList
                        // lookup rely on.
                        profileList = dc.pil.OrderBy(x => x.name).ToList();

                        List<String> data = new List<String>();
                        foreach (var pi in profileList)
                        {
                            data.Add(pi.name);
                        }
                        comboProfile.ItemsSource = data;
                        // Selecting the first profile raises comboProfile_SelectedIndexChanged,
                        // which loads its stats because dc is now set.
                        comboProfile.SelectedIndex = 0;

                        textGMP.Text = dc.eKit;

                        labelStatus.FormattedText = "You are logged into FTDNA.";
                        await Task.Yield();

                        Buttons_On();

                        // _hidden starts false, so the first successful login collapses the login
                        // area.
                        await ToggleLogin();
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so the outer handler shows the cancel message; any other
                        // failure after login reports a generic problem instead.
                        throw;
                    }
                    catch
                    {
                        labelStatus.FormattedText = "Problem accessing FTDNA. Please retry later.";
                        labelStatus.TextColor = CommonFields.RedTextColor;
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                labelStatus.FormattedText = "Canceled logging into FTDNA.";
                labelStatus.TextColor = CommonFields.RedTextColor;
            }
            catch (Exception ex)
            {
                labelStatus.FormattedText = ex.Message;
                labelStatus.TextColor = CommonFields.RedTextColor;
                return;
            }
            finally
            {
                // Cleared so Cancel does nothing once the login ends, whatever the outcome.
                _cancelWork = null;
            }
        }

        /// <summary>
        /// Busy layout: action and reset buttons off, Cancel and the main progress bar on.
        /// </summary>
        private void Buttons_Off()
        {
            gridStatus.IsVisible = true;
            buttonGatherMatches.IsEnabled = false;
            buttonRunReport.IsEnabled = false;
            buttonCancel.IsEnabled = true;

            DNAProgressBar.IsVisible = true;
            DNAProgressBar.ProgressColor = CommonFields.GreenFillColor;

            buttonResetChromosome.IsEnabled = false;
            buttonResetICW.IsEnabled = false;
            buttonResetTree.IsEnabled = false;
            buttonSyncToGF.IsEnabled = false;
        }

        /// <summary>
        /// Idle layout: action and reset buttons on, Cancel off, all progress bars and the time
        /// estimate hidden; GF sync is enabled only when a GF token is stored.
        /// </summary>
        private void Buttons_On()
        {
            gridStatus.IsVisible = true;
            buttonGatherMatches.IsEnabled = true;
            buttonRunReport.IsEnabled = true;
            buttonCancel.IsEnabled = false;


            labelRemaining.IsVisible = false;

            DNAProgressBar.IsVisible = false;

            DNAProgressChromo.IsVisible = false;
            labelStatusChromo.IsVisible = false;

            DNAProgressICW.IsVisible = false;
            labelStatusICW.IsVisible = false;

            DNAProgressTree.IsVisible = false;
            labelStatusTree.IsVisible = false;

            buttonResetChromosome.IsEnabled = true;
            buttonResetICW.IsEnabled = true;
            buttonResetTree.IsEnabled = true;
            if (!String.IsNullOrEmpty(AppSettings.Token))
                buttonSyncToGF.IsEnabled = true;
        }

        /// <summary>
        /// Copies the selected profile, the switches and the cM limits into dc, runs the gather
        /// while a timer polls side progress, then refreshes stats and can chain into a report.
        /// </summary>
        async void Matches_Clicked(object sender, EventArgs args)
        {
            Buttons_Off();

            labelStatus.FormattedText = "Gathering FTDNA data...";
            labelStatus.TextColor = CommonFields.GreenTextColor;
            await Task.Yield();

            try
            {
                decimal mincM = 0;
                decimal maxcM = 99999;
                string guid = String.Empty;
                DateTime startTime = DateTime.UtcNow;
                DateTime lastTimeOne = DateTime.UtcNow;
                DateTime lastTimeTen = DateTime.UtcNow;
                int prevOne = 1;
                int prevTen = 10;
                TimeSpan timeSpentOne = TimeSpan.FromSeconds(0.0);
                TimeSpan timeSpentTen = TimeSpan.FromSeconds(0.0);

                var cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () =>
                {
                    cancellationTokenSource.Cancel();
                };
                // A Progress<T> created here posts its callback to the UI thread, so the callback
                // can set labels directly.
                var progressReport = new Progress<ProgressClass>(i =>
                {
                    float percent = i.percent;
                    labelStatus.FormattedText = string.Format("{0} — {1:N1}% complete ({2:N0} of {3:N0})", i.message, percent, i.cnt, i.tot);
                    DNAProgressBar.Progress = (percent / 100);

                    try
                    {
                        TimeSpan timeSpent = DateTime.UtcNow - startTime;
                        // Linear estimate first: 120 s spent at 20% gives 120 / 20 * 80 = 480 s.
                        // The steps below add half of the last one-percent step scaled to 100
                        // steps, and half of the last ten-percent step scaled to 10 steps. With a
                        // 3 s one-percent step and a 25 s ten-percent step, that is 480 + 150 +
                        // 125 = 755 s.
                        double timeLeftSeconds = (timeSpent.TotalSeconds / percent) * (100 - percent);

                        if (percent > 1)
                        {
                            // A step is timed only when the whole percent rises, e.g. from 4.9 to
                            // 5.0; the first timed step runs from the start of the gather until
                            // 2%.
                            if ((int)percent > prevOne)
                            {
                                timeSpentOne = DateTime.UtcNow - lastTimeOne;
                                lastTimeOne = DateTime.UtcNow;
                            }
                            timeLeftSeconds += (timeSpentOne.TotalSeconds * 100) / 2.0;
                            prevOne = (int)percent;
                        }

                        if (percent > 10)
                        {
                            // Compares tens digits, so moving from 19.8 to 20.1 gives 2 > 1 and
                            // times a new ten-percent step; the first one runs from the start
                            // until 20%.
                            if ((int)percent / 10 > prevTen / 10)
                            {
                                timeSpentTen = DateTime.UtcNow - lastTimeTen;
                                lastTimeTen = DateTime.UtcNow;
                            }
                            timeLeftSeconds += (timeSpentTen.TotalSeconds * 10) / 2.0;
                            prevTen = (int)percent;
                        }

                        // At 0% after some time the division gives infinity, which is skipped. At
                        // 0% with no elapsed time it gives NaN, and NaN or a value beyond
                        // TimeSpan's range makes FromSeconds throw, which the empty catch absorbs.
                        if (!Double.IsInfinity(timeLeftSeconds))
                        {
                            TimeSpan t = TimeSpan.FromSeconds(timeLeftSeconds);
                            // Days appear only when the estimate passes 24 hours, e.g.
                            // "1.02:30:00".
                            if (t.Days > 0)
                                labelRemaining.FormattedText = string.Format("Time remaining is {0:d\\.hh\\:mm\\:ss}.", t);
                            else
                                labelRemaining.FormattedText = string.Format("Time remaining is {0:hh\\:mm\\:ss}.", t);

                            labelRemaining.IsVisible = true;
                        }
                    }
                    catch
                    {
                        // timespan out of range error
                    }
                });

                var token = cancellationTokenSource.Token;

                // If the selection is invalid, the gather runs with an empty guid.
                ProfileItem pi = null;
                try
                {
                    pi = profileList[comboProfile.SelectedIndex];
                    guid = pi.guid;
                }
                catch
                {
                    pi = null;
                    guid = String.Empty;
                }

                dc.RunChromo = SwitchChromosome.IsToggled;
                dc.RunICW = SwitchICW.IsToggled;
                if (dc.RunICW)
                {
                    DNAProgressICW.IsVisible = true;
                    labelStatusICW.IsVisible = true;
                }
                dc.RunTree = SwitchTree.IsToggled;

                // A failed parse yields 0, so a blank minimum means no lower bound; a blank or
                // zero maximum becomes 99999, meaning no upper bound.
                decimal.TryParse(txtMin.Text, out mincM);
                dc.mincM = mincM;

                decimal.TryParse(txtMax.Text, out maxcM);
                if (maxcM == 0)
                    maxcM = 99999;
                dc.maxcM = maxcM;

                decimal minChromo;
                // A blank or invalid entry gives a chromosome threshold of 0.
                decimal.TryParse(this.txtMinChromo.Text, out minChromo);
                dc.ChromoCm = minChromo;

                // Swaps reversed bounds, e.g. 50 and 20 become 20 to 50; a blank maximum is
                // already 99999, so it does not trigger a swap for minimums below that.
                if (dc.mincM > dc.maxcM)
                {
                    var tmp = dc.mincM;
                    dc.mincM = dc.maxcM;
                    dc.maxcM = tmp;
                }

                // Polls the side tasks every 2 seconds. The timer fires on a pool thread, hence
                // the main-thread dispatch in GetStatus, and it is disposed when the block exits,
                // so polling stops with the gather.
                using (System.Timers.Timer timer = new System.Timers.Timer(2000))
                {
                    timer.Elapsed += GetStatus;
                    timer.AutoReset = true;
                    timer.Enabled = true;

                    try
                    {
                        await DoMatchWork(guid, token, progressReport);
                        await Task.Yield();
                    }
                    catch (OperationCanceledException)
                    {
                        // The timer is stopped before the exception goes on to the outer handlers
                        // that show the cancel or error message.
                        timer.Enabled = false;
                        throw;
                    }
                    catch (Exception ex)
                    {
                        timer.Enabled = false;
                        gridStatus.IsVisible = true;
                        labelStatus.FormattedText = ex.Message;
                        labelStatus.TextColor = CommonFields.RedTextColor;
                        throw;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Canceled gathering FTDNA data.";
                labelStatus.TextColor = CommonFields.RedTextColor;
                Buttons_On();
                await Task.Yield();
                return;
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged, shown for 5 seconds, and then the buttons come
                // back.
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "FTDNADebug.txt"), true))
                {
                    sw.WriteLine("Error gathering FTDNA data — " + ex.Message);
                }
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Error gathering FTDNA data.";
                labelStatus.TextColor = CommonFields.RedTextColor;
                await Task.Delay(5000);
                Buttons_On();
                await Task.Yield();
                return;
            }
            finally
            {
                _cancelWork = null;
            }

            gridStatus.IsVisible = true;
            labelStatus.FormattedText = "Finished gathering FTDNA data.";
            Buttons_On();
            // Reloads the stats of the selected profile so the new counts show.
            comboProfile_SelectedIndexChanged(this, EventArgs.Empty);
            await Task.Yield();

            // With auto report on, the report runs right after the gather, using the same
            // selection and limits.
            if (SwitchAutoReport.IsToggled)
            {
                await RunReport();
            }
        }

        /// <summary>
        /// Timer callback that copies the ICW, Chromosome and Tree entries of dc.PCValues onto
        /// their labels and bars; it runs off the UI thread, so every change is dispatched to the
        /// main thread.
        /// </summary>
        void GetStatus(Object source, ElapsedEventArgs e)
        {
            try
            {
                // A negative total leaves the ICW display untouched and 0 hides it; otherwise the
                // bar shows cnt/tot, e.g. 30 of 120 as 0.25.
                if (dc.PCValues["ICW"].tot >= 0)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        labelStatusICW.FormattedText = dc.PCValues["ICW"].message;
                        if (dc.PCValues["ICW"].tot > 0)
                        {
                            DNAProgressICW.IsVisible = true;
                            DNAProgressICW.Progress = (1.0 * dc.PCValues["ICW"].cnt) / dc.PCValues["ICW"].tot;
                            labelStatusICW.IsVisible = true;
                        }
                        else
                        {
                            DNAProgressICW.IsVisible = false;
                            labelStatusICW.IsVisible = false;
                            DNAProgressICW.Progress = 0;
                        }
                    });
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    // These lambdas run later on the main thread, outside the outer try, so each
                    // one catches its own errors.
                    try
                    {
                        if (dc.RunChromo)
                        {
                            // An empty message hides the chromosome label and bar.
                            if (dc.PCValues["Chromosome"].message != String.Empty)
                            {
                                labelStatusChromo.FormattedText = dc.PCValues["Chromosome"].message;
                                labelStatusChromo.IsVisible = true;
                            }
                            else
                            {
                                labelStatusChromo.FormattedText = String.Empty;
                                labelStatusChromo.IsVisible = false;
                                DNAProgressChromo.IsVisible = false;
                            }
                        }
                    }
                    catch
                    {
                        // something happened setting the progress bar
                    }
                });

                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (dc.RunTree)
                        {
                            if (dc.PCValues["Tree"].message != String.Empty)
                            {
                                labelStatusTree.FormattedText = dc.PCValues["Tree"].message;
                                labelStatusTree.IsVisible = true;
                            }
                            else
                            {
                                labelStatusTree.FormattedText = String.Empty;
                                labelStatusTree.IsVisible = false;
                            }
                        }
                    }
                    catch
                    {
                        // something happened setting the progress bar
                    }
                });
            }
            catch
            {

            }
        }

        /// <summary>
        /// Asks for confirmation naming the parts to sync, e.g. "Sync Matches/ICW/Chromo for this
        /// kit?" with both switches on. Then it runs dc.SyncToGF with the logged-in username, the
        /// stored GF token, the cM range and the switch states.
        /// </summary>
        private async void GFSync_Clicked(object sender, EventArgs args)
        {
            labelStatus.TextColor = CommonFields.GreenTextColor;
            bool shouldGather = await DisplayAlert("Sync to GF",
                "Sync Matches" + (SwitchICW.IsToggled ? "/ICW" : "") + (SwitchChromosome.IsToggled ? "/Chromo" : "") +
                " for this kit?",
                "Yes", "No");

            if (shouldGather)
            {
                Buttons_Off();
                var cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () =>
                {
                    cancellationTokenSource.Cancel();
                };

                var progressReportGF = new Progress<ProgressClass>(i =>
                {
                    float percent = i.percent;
                    gridStatus.IsVisible = true;
                    labelStatus.FormattedText = string.Format("Syncing to GF {0} — {1:N1}% complete ({2} of {3})", i.message, percent, i.cnt, i.tot);
                    DNAProgressBar.Progress = (percent / 100);
                });

                try
                {
                    var token = cancellationTokenSource.Token;
                    // Reading the selection here sends an invalid index to the error handler
                    // before anything is synced.
                    var pi = profileList[comboProfile.SelectedIndex];

                    decimal mincM = 0;
                    decimal.TryParse(txtMin.Text, out mincM);
                    dc.mincM = mincM;

                    decimal maxcM = 0;
                    // Same limit rule as gathering: a blank or zero maximum becomes 99999. Unlike
                    // gathering, reversed limits are passed as entered.
                    decimal.TryParse(txtMax.Text, out maxcM);
                    if (maxcM == 0)
                        maxcM = 99999;

                    await DoGFSyncWork(username, AppSettings.Token, token, progressReportGF, mincM, maxcM, SwitchICW.IsToggled, SwitchChromosome.IsToggled);
                }
                catch (OperationCanceledException)
                {
                    gridStatus.IsVisible = true;
                    labelStatus.FormattedText = "Canceled syncing to GF.";
                    labelStatus.TextColor = CommonFields.RedTextColor;
                    Buttons_On();
                    await Task.Yield();
                    return;
                }
                catch (Exception ex)
                {
                    // Sync errors are appended to AncestryDebug.txt in the database folder.
                    using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "AncestryDebug.txt"), true))
                    {
                        sw.WriteLine("Error syncing to GF — " + ex.Message);
                    }
                    gridStatus.IsVisible = true;
                    labelStatus.FormattedText = "Error syncing to GF";
                    labelStatus.TextColor = CommonFields.RedTextColor;
                    Buttons_On();
                    await Task.Yield();
                    return;
                }

                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Finished syncing data to GF.";
                labelStatus.TextColor = CommonFields.GreenTextColor;
                Buttons_On();
                await Task.Yield();
            }
        }

        async void Report_Clicked(object sender, EventArgs args)
        {
            await RunReport();
        }

        /// <summary>
        /// Builds reports for the selected profile with the same switch and cM-limit rules as
        /// gathering, passing the profile name and the current filter. It is used by the Report
        /// button, by the auto-report after a gather and by ReportCommand.
        /// </summary>
        private async Task RunReport()
        {
            Buttons_Off();
            await Task.Yield();

            try
            {
                decimal mincM = 0;
                decimal maxcM = 0;
                string guid = String.Empty;

                var cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () =>
                {
                    cancellationTokenSource.Cancel();
                };
                var token = cancellationTokenSource.Token;

                ProfileItem pi = null;
                try
                {
                    pi = profileList[comboProfile.SelectedIndex];
                    guid = pi.guid;
                }
                catch
                {
                    pi = null;
                    guid = String.Empty;
                }

                dc.RunChromo = SwitchChromosome.IsToggled;
                dc.RunICW = SwitchICW.IsToggled;
                dc.RunTree = SwitchTree.IsToggled;

                decimal.TryParse(txtMin.Text, out mincM);
                dc.mincM = mincM;

                decimal.TryParse(txtMax.Text, out maxcM);

                if (maxcM == 0)
                    maxcM = 99999;

                dc.maxcM = maxcM;

                if (dc.mincM > dc.maxcM)
                {
                    var tmp = dc.mincM;
                    dc.mincM = dc.maxcM;
                    dc.maxcM = tmp;
                }

                labelStatus.FormattedText = "Running reports...";
                labelStatus.TextColor = CommonFields.GreenTextColor;
                await Task.Yield();

                var progressReport = new Progress<ProgressClass>(i =>
                {
                    float percent = i.percent;
                    gridStatus.IsVisible = true;
                    labelStatus.FormattedText = string.Format("Running report {0} — {1:N1}% complete ({2} of {3})", i.message, percent, i.cnt, i.tot);
                    DNAProgressBar.Progress = (percent / 100);
                });

                // pi.name is read here, so without a valid profile selection this call fails and
                // lands in the error handler below.
                await DoReportWork(guid, token, progressReport, pi.name, dc.mincM, dc.maxcM, filter);
                await Task.Yield();
            }
            catch (OperationCanceledException)
            {
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Canceled running report.";
                labelStatus.TextColor = CommonFields.RedTextColor;
                Buttons_On();
                await Task.Yield();
                return;
            }
            catch (Exception ex)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "FTDNADebug.txt"), true))
                {
                    sw.WriteLine("Error running reports — " + ex.Message);
                }
                await Task.Yield();
                gridStatus.IsVisible = true;
                // Unlike gather errors, the raw exception message is shown here.
                labelStatus.FormattedText = ex.Message;
                labelStatus.TextColor = CommonFields.RedTextColor;
                await Task.Delay(5000);
                Buttons_On();
                await Task.Yield();
                return;
            }
            finally
            {
                _cancelWork = null;
            }

            gridStatus.IsVisible = true;
            labelStatus.FormattedText = "Finished creating FTDNA reports.";
            labelStatus.TextColor = CommonFields.GreenTextColor;
            Buttons_On();
            await Task.Yield();
        }

        /// <summary>
        /// Thin wrappers that each forward to the matching dc method.
        /// </summary>
        private async Task DoMatchWork(string guid, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            await dc.GatherMatches(guid, token, progressReport);
        }

        private async Task DoReportWork(string guid, CancellationToken token, IProgress<ProgressClass> progressReport, string name, decimal mincM, decimal maxcM, string filter = null)
        {
            await dc.RunReports(guid, token, progressReport, name, mincM, maxcM, filter);
        }

        private async Task DoGFSyncWork(string guid, string gfToken, CancellationToken token, IProgress<ProgressClass> progressReport, decimal mincM, decimal maxcM, bool includeICW, bool includeChromo)
        {
            await dc.SyncToGF(guid, gfToken, token, progressReport, mincM, maxcM, includeICW, includeChromo);
        }

        /// <summary>
        /// Invokes the cancel delegate of the running operation; with nothing running, it does
        /// nothing.
        /// </summary>
        private void Cancel_Clicked(object sender, EventArgs args)
        {
            if (_cancelWork != null)
                _cancelWork();
        }

        /// <summary>
        /// The button's ClassId names what dc.Reset clears for the selected profile, and the stats
        /// are reloaded afterwards; any failure is ignored silently.
        /// </summary>
        private async void Reset_Clicked(object sender, EventArgs args)
        {
            try
            {
                Button button = (Button)sender;
                var resetType = button.ClassId;
                var pi = profileList[comboProfile.SelectedIndex];

                await dc.Reset(pi.guid, resetType);
                await GatherStats(pi.guid);
            }
            catch { }
        }

        private async void CollapseBtn_Clicked(object sender, EventArgs e)
        {
            await ToggleLogin();
        }

        /// <summary>
        /// Tapping a label flips its switch, which raises the Toggled handler that saves the
        /// setting.
        /// </summary>
        private void TPSwitchChromosome(object sender, EventArgs e)
        {
            SwitchChromosome.IsToggled = !SwitchChromosome.IsToggled;
        }
        private void TPSwitchICW(object sender, EventArgs e)
        {
            SwitchICW.IsToggled = !SwitchICW.IsToggled;
        }
        private void TPSwitchTrees(object sender, EventArgs e)
        {
            SwitchTree.IsToggled = !SwitchTree.IsToggled;
        }
        private void TPSwitchEthnicity(object sender, EventArgs e)
        {
        }

        public ICommand GatherCommand
        {
            get
            {
                return new Command((e) =>
                {
                    var item = e as DNAParse.KitStat;
                });
            }
        }

        /// <summary>
        /// Each read builds a new Command. It narrows the report to one stat row by setting filter
        /// to the row's name, then clears filter so later reports are unfiltered; RunReport handles
        /// its own errors, so the reset runs after it returns.
        /// </summary>
        public ICommand ReportCommand
        {
            get
            {
                return new Command(async (e) =>
                {
                    var item = e as DNAParse.KitStat;
                    filter = item.name;
                    await RunReport();
                    filter = String.Empty;
                });
            }
        }

        /// <summary>
        /// Shows or hides the login area and rotates CollapseBtn over 150 ms: 180 degrees when
        /// collapsed, back to 0 when shown.
        /// </summary>
        private async Task ToggleLogin()
        {
            if (_hidden)
            {
                LoginArea.IsVisible = true;
                await CollapseBtn.RotateTo(0, 150);
            }
            else
            {
                LoginArea.IsVisible = false;
                await CollapseBtn.RotateTo(180, 150);
            }
            _hidden = !_hidden;
        }

        /// <summary>
        /// Each Toggled handler saves its switch to AppSettings at once, so the choice carries over
        /// to the next start.
        /// </summary>
        private void SwitchAutoReport_Toggled(object sender, ToggledEventArgs e)
        {
            AppSettings.FAutoReport = SwitchAutoReport.IsToggled;
        }

        private void SwitchChromosome_Toggled(object sender, ToggledEventArgs e)
        {
            AppSettings.FGatherChromosome = SwitchChromosome.IsToggled;
        }

        private void SwitchICW_Toggled(object sender, ToggledEventArgs e)
        {
            AppSettings.FGatherICW = SwitchICW.IsToggled;
        }

        private void SwitchTree_Toggled(object sender, ToggledEventArgs e)
        {
            AppSettings.FGatherTree = SwitchTree.IsToggled;
        }
    }
}
