/*
 * Runs a page that logs into GEDmatch through a GMParse instance, lists the account's profiles,
 * and lets the user gather matches, run reports, sync to GF and reset data for the chosen kit. A
 * successful Login_Clicked must come first: it creates dc, fills profileList and the profile
 * picker, and enables the action buttons, and the gather, report, sync and reset handlers all
 * dereference dc. Each long action makes its own CancellationTokenSource and stores a cancel
 * delegate in _cancelWork for the Cancel button. Each one reports through a
 * Progress<ProgressClass> callback that updates the status label and bar, and Buttons_Off and
 * Buttons_On bracket the run. Switch states are written to AppSettings as they change and copied
 * onto dc before each run. Errors from these actions are appended to debug text files in the
 * database folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Timers;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using DatabaseCore;
using DNAParse;

using RalvoVo.Utilities;

// https://codeburst.io/better-progress-for-asynchronous-tasks-with-progress-and-cancellationtokens-24e218b616b5

namespace RalvoVo.Views.Gather
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GEDmatchGatherPage : ContentPage
    {
        /// <summary>
        /// Parser and session object built by Login_Clicked. It stays null until a login attempt
        /// reaches it, so comboProfile_SelectedIndexChanged checks for null before using it.
        /// </summary>
        protected GMParse dc;
        /// <summary>
        /// True while the login area is collapsed. ToggleLogin flips it after the rotation
        /// animation finishes.
        /// </summary>
        bool _hidden;
        /// <summary>
        /// Profiles from dc.pil, sorted by name. The profile picker is filled from this list in the
        /// same order, so comboProfile.SelectedIndex is used directly as an index into it.
        /// </summary>
        public List<ProfileItem> profileList;
        Action _cancelWork; // Will be null if no async work is in progress.

        /// <summary>
        /// Trimmed credentials captured at login. They are also used to find or update the stored
        /// GEDmatch credential when Remember is on.
        /// </summary>
        public string username;
        public string password;

        /// <summary>
        /// Get ObservableConnection
        /// </summary>
        public ObservableCollection<KitStat> ks { get; set; }


        /// <summary>
        /// Text typed into entryProfile wins over the picker and is returned as is. Otherwise this
        /// returns the selected profile's guid, and null when nothing is typed or selected.
        /// </summary>
        public string KitNumber
        {
            get
            {
                if (!string.IsNullOrEmpty(entryProfile.Text))
                {
                    return entryProfile.Text;
                }
                else if (comboProfile.SelectedIndex != -1)
                {
                    var p = profileList[comboProfile.SelectedIndex];
                    return p.guid;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Same precedence as KitNumber. With manual entry, both properties return the same typed
        /// text, so reports receive it as both the kit and the name.
        /// </summary>
        public string KitName
        {
            get
            {
                if (!string.IsNullOrEmpty(entryProfile.Text))
                {
                    return entryProfile.Text;
                }
                else if (comboProfile.SelectedIndex != -1)
                {
                    var p = profileList[comboProfile.SelectedIndex];
                    return p.name;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Name filter handed to the reports. It is empty for a full run, and ReportCommand sets it
        /// to one KitStat name only for the length of that run.
        /// </summary>
        string filter = string.Empty;

        /// <summary>
        /// BindingContext is the page itself, so XAML bindings resolve against its public members
        /// such as ks and the two commands. Buttons_Off runs first because no dc exists yet.
        /// </summary>
        public GEDmatchGatherPage()
        {
            InitializeComponent();
            BindingContext = this;

            Buttons_Off();

            // Setup login area
            buttonGatherMatches.IsEnabled = false;
            // Buttons_Off turned Cancel on, but nothing is running yet, so it is switched back off
            // here.
            buttonCancel.IsEnabled = false;
            // Restores the saved login text and switch states from AppSettings.
            UserName.Text = AppSettings.GUsername;
            Password.Text = AppSettings.GPassword;
            SwitchRemember.IsToggled = AppSettings.GRememberMe;
            SwitchAutoReport.IsToggled = AppSettings.GAutoReport;
            SwitchChromosome.IsToggled = AppSettings.GGatherChromosome;
            SwitchICW.IsToggled = AppSettings.GGatherICW;
            SwitchTriag.IsToggled = AppSettings.GGatherTriag;
            SwitchTree.IsToggled = AppSettings.GGatherTree;

            RefreshFolderStatus();

            // Stats datagrid

            ks = new ObservableCollection<KitStat>();

            // Runs after ks exists, since later selection handlers can touch the stats collection.
            LoadCredentialList();
        }

        /// <summary>
        /// Does no work and returns an already completed task.
        /// </summary>
        public async Task Init()
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Event-handler overload that calls the page's own OnAppearing and then refreshes the
        /// folder label, so the label shows the current AppSettings folder and database name.
        /// </summary>
        protected void OnAppearing(object sender, EventArgs args)
        {
            OnAppearing();
            RefreshFolderStatus();
        }

        private void RefreshFolderStatus()
        {
            lblFolder.Text = $"You are currently storing your data in '{AppSettings.DBFolder}' in database file '{AppSettings.DBName}'.";
        }

        /// <summary>
        /// Opens the credential editor modally for GEDmatch. When that page disappears, the picker
        /// is rebuilt so added or changed usernames show up.
        /// </summary>
        public async void Credentials_Clicked(object sender, EventArgs args)
        {
            var credentialPage = new CredentialPage("GEDmatch");

            credentialPage.Disappearing += (sender2, e2) =>
            {
                LoadCredentialList();
            };

            await Navigation.PushModalAsync(credentialPage);
        }

        /// <summary>
        /// Rebuilds the credential picker. Index 0 is always "Manual Entry", followed by the saved
        /// GEDmatch usernames in alphabetical order.
        /// </summary>
        private void LoadCredentialList()
        {
            comboCredential.Items.Clear();
            comboCredential.Items.Add("Manual Entry");
            var list = (from x in AppSettings.Credentials
                        where x.Company == "GEDmatch"
                        orderby x.Username
                        select x).ToList();

            foreach (var c in list)
            {
                comboCredential.Items.Add(c.Username);
            }

            try
            {
                // Items always holds at least the Manual Entry line, so index 1, the first saved
                // username, is requested. The catch sets index 0 if that assignment throws.
                if (comboCredential.Items.Count >= 1)
                    comboCredential.SelectedIndex = 1;
                else
                    comboCredential.SelectedIndex = 0;
            }
            catch
            {
                comboCredential.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// A null selection, which can follow Items.Clear, snaps back to index 0 when any items
        /// exist. Manual Entry blanks both boxes. A username fills them from the matching stored
        /// credential, and no match leaves them unchanged.
        /// </summary>
        private void comboCredential_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboCredential.SelectedItem == null)
            {
                if ((comboCredential.Items != null) && (comboCredential.Items.Count >= 1))
                    comboCredential.SelectedIndex = 0;
            }
            else
            {
                if (comboCredential.SelectedItem.ToString() == "Manual Entry")
                {
                    UserName.Text = string.Empty;
                    Password.Text = string.Empty;
                }
                else
                {
                    var c = (from x in AppSettings.Credentials
                             where x.Company == "GEDmatch" && x.Username == comboCredential.SelectedItem.ToString()
                             select x).FirstOrDefault();

                    if (c != null)
                    {
                        UserName.Text = c.Username;
                        Password.Text = c.Password;
                    }
                }
            }
        }

        /// <summary>
        /// Picking a profile clears typed text so KitNumber and KitName fall back to the picker.
        /// The dc and range checks stop the handler from acting before login or on a stale index.
        /// On a valid pick, the guid is shown in textGMP and the stats are loaded.
        /// </summary>
        private async void comboProfile_SelectedIndexChanged(object sender, EventArgs e)
        {
            entryProfile.Text = null;

            if (dc != null && comboProfile.SelectedIndex >= 0 && comboProfile.SelectedIndex < profileList.Count)
            {
                var pi = profileList[comboProfile.SelectedIndex];
                textGMP.Text = pi.guid;

                await GatherStats(pi.guid);
            }
        }
        /// <summary>
        /// The picker is disabled while text is typed and enabled again once the entry is empty.
        /// </summary>
        private void entryProfile_TextChanged(object sender, TextChangedEventArgs e)
        {
            comboProfile.IsEnabled = string.IsNullOrEmpty(e.NewTextValue);
        }

        /// <summary>
        /// Clears ks and refills it from dc.GatherStats, then assigns it as the list source. On
        /// failure the message is appended to GEDmatchDebug.txt, and any rows added before the
        /// error remain.
        /// </summary>
        private async Task GatherStats(string guid)
        {
            try
            {
                ks.Clear();

                var stats = await dc.GatherStats(guid);

                foreach (var s in stats)
                {
                    ks.Add(s);
                }

                lstStats.ItemsSource = ks;
            }
            catch (Exception ex)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "GEDmatchDebug.txt"), true))
                {
                    sw.WriteLine($"Error gathering stats — {ex.Message}");
                }
            }

        }

        /// <summary>
        /// Keeps a cM entry numeric. Empty text becomes "0", and text that does not parse as a
        /// double is reverted. For example, typing "12a" after "12" puts "12" back.
        /// </summary>
        private void cMChanged(object sender, TextChangedEventArgs e)
        {
            double test;

            if (string.IsNullOrEmpty(e.NewTextValue))
            {
                ((Entry)sender).Text = "0";
            }
            else if (!Double.TryParse(e.NewTextValue, out test))
                ((Entry)sender).Text = e.OldTextValue;
        }

        #region Logon page
        /// <summary>
        /// Show / Hide login page
        /// </summary>
        /// <returns></returns>
        async Task ToggleLogin()
        {
            // When collapsed, the area is shown and the button rotates back to 0 degrees;
            // otherwise the area is hidden and the button turns to 180 degrees, each over 150 ms.
            if (_hidden)
            {
                LoginArea.IsVisible = true;
                await CollapseBtn.RotateTo(0, 150, Easing.Linear);
            }
            else
            {
                LoginArea.IsVisible = false;
                await CollapseBtn.RotateTo(180, 150, Easing.Linear);
            }

            _hidden = !_hidden;
        }


        /// <summary>
        /// Login to services
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private async void Login_Clicked(object sender, EventArgs args)
        {
            try
            {
                // Shows the status grid before any network work so the user sees the login
                // message.
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Logging into GEDmatch... (Please be patient.)";
                labelStatus.TextColor = CommonFields.GreenTextColor;

                // Yields so the status text can render before the login work starts.
                await Task.Yield();

                // If either box holds null text, this line throws, and the general catch below
                // shows the exception message.
                username = UserName.Text.Trim();
                password = Password.Text.Trim();

                if (CommonUtility.IsUserAndPasswordValid(username, password))
                {
                    // Gives the login its own token, and _cancelWork lets the Cancel button abort
                    // it.
                    var cancellationTokenSource = new CancellationTokenSource();
                    _cancelWork = () => cancellationTokenSource.Cancel();
                    var token = cancellationTokenSource.Token;

                    // A fresh dc is created on every login attempt, taking its run flags from the
                    // current switches. Any previous instance and its state are replaced.
                    dc = new GMParse(AppSettings.DBFolder, AppSettings.DBName, "http://dev.dnaservice.example", string.Empty)
                    {
                        Quick = true,
                        RunTree = SwitchTree.IsToggled,
                        RunICW = SwitchICW.IsToggled,
                        RunChromo = SwitchChromosome.IsToggled
                    };

                    // Init is awaited before Login, on the same instance.
                    await dc.Init();

                    var bResult = await dc.Login(username, password, token);

                    if (bResult)
                    {
                        try
                        {
                            labelStatus.FormattedText = "Login successful.";
                            labelStatus.TextColor = CommonFields.GreenTextColor;
                            await Task.Yield();

                            // The Remember choice is persisted. When it is on, a new credential is
                            // added or the stored password is updated, then settings are saved and
                            // the picker is rebuilt.
                            AppSettings.GRememberMe = SwitchRemember.IsToggled;

                            if (SwitchRemember.IsToggled)
                            {
                                var c = (from x in AppSettings.Credentials
                                         where x.Company == "GEDmatch" && x.Username == username
                                         select x).FirstOrDefault();

                                if (c == null)
                                    AppSettings.Credentials.Add(new DNA_Credential { Company = "GEDmatch", Username = username, Password = password });
                                else
                                {
                                    c.Password = password;
                                }

                                AppSettings.SaveSettings();
                                LoadCredentialList();
                            }

                            labelStatus.FormattedText = "Login successful. Gathering profiles...";
                            await Task.Yield();
                            // GatherProfiles fills dc.pil, which is then sorted by name into
                            // profileList.
                            await dc.GatherProfiles();
                            await Task.Yield();
                            profileList = (from x in dc.pil
                                           orderby x.name
                                           select x).ToList();

                            // Picker entries are the names in profileList order, which keeps
                            // picker index and list index aligned.
                            var data = new List<string>();
                            foreach (var pi in profileList)
                            {
                                data.Add(pi.name);
                            }
                            comboProfile.ItemsSource = data;

                            // Selects the first profile by name.
                            comboProfile.SelectedIndex = 0;
                            labelStatus.FormattedText = "You are logged into GEDmatch.";
                            await Task.Yield();

                            // The action buttons are enabled only after login and profile loading
                            // both succeed.
                            Buttons_On();
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is rethrown so the outer handler reports it as a cancel
                            // rather than as a GEDmatch access problem.
                            throw;
                        }
                        catch
                        {
                            labelStatus.FormattedText = "Problem accessing GEDmatch. Please retry later.";
                            labelStatus.TextColor = CommonFields.RedTextColor;
                        }
                    }
                    else
                    {
                        labelStatus.FormattedText = "Login failed.";
                        labelStatus.TextColor = CommonFields.RedTextColor;

                        // A failed login leaves gather and report disabled.
                        Buttons_Off();
                    }
                }
                else
                {
                    labelStatus.FormattedText = "Please enter username and password";
                    labelStatus.TextColor = CommonFields.RedTextColor;
                }
            }
            catch (OperationCanceledException)
            {
                labelStatus.FormattedText = "Canceled logging into GEDmatch.";
                labelStatus.TextColor = CommonFields.RedTextColor;
            }
            catch (Exception ex)
            {
                labelStatus.FormattedText = ex.Message;
                labelStatus.TextColor = CommonFields.RedTextColor;
            }
            finally
            {
                // Cleared whatever the outcome, so the Cancel button does nothing once the login
                // has ended.
                _cancelWork = null;
            }
        }

        private async void CollapseBtn_Clicked(object sender, EventArgs e)
        {
            await ToggleLogin();
        }

        #endregion

        #region Gather click functions


        /// <summary>
        /// Disable buttons but leave cancel one on.
        /// </summary>
        private void Buttons_Off()
        {
            // Cancel stays enabled so the running work can be stopped, and the main progress bar
            // is shown in green.
            gridStatus.IsVisible = true;
            buttonGatherMatches.IsEnabled = false;
            buttonRunReport.IsEnabled = false;
            buttonCancel.IsEnabled = true;
            DNAProgressBar.IsVisible = true;
            DNAProgressBar.ProgressColor = CommonFields.GreenFillColor;

            buttonResetChromosome.IsEnabled = false;
            buttonResetICW.IsEnabled = false;
            buttonResetTriag.IsEnabled = false;
            buttonResetTree.IsEnabled = false;
            buttonSyncToGF.IsEnabled = false;
        }

        /// <summary>
        /// Re-enable buttons, disable cancel and hide progress bars.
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
            buttonResetTriag.IsEnabled = true;
            buttonResetTree.IsEnabled = true;
            // GF sync is offered only when AppSettings.Token is set; otherwise it stays as
            // Buttons_Off left it.
            if (!string.IsNullOrEmpty(AppSettings.Token))
                buttonSyncToGF.IsEnabled = true;
        }

        private async void Matches_Clicked(object sender, EventArgs args)
        {
            // Disabling the buttons first stops a second gather from starting while this one runs.
            Buttons_Off();

            labelStatus.FormattedText = "Gathering GEDmatch data...";
            labelStatus.TextColor = CommonFields.GreenTextColor;
            await Task.Yield();

            try
            {
                // Defaults cover a failed parse: the minimum becomes 0, and a maximum of 0 is
                // replaced by 99999.
                decimal mincM = 0;
                decimal maxcM = 99999;

                // State for the remaining-time estimate: run start time, plus the time and last
                // percent at each whole-1% and each 10% step.
                var startTime = DateTime.UtcNow;
                var lastTimeOne = DateTime.UtcNow;
                var lastTimeTen = DateTime.UtcNow;
                var prevOne = 1;
                var prevTen = 10;
                TimeSpan timeSpentOne = TimeSpan.FromSeconds(0);
                TimeSpan timeSpentTen = TimeSpan.FromSeconds(0);

                // Setup CancellationToken and cancel work code.
                var cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () => cancellationTokenSource.Cancel();


                // Create progress tracker so we can update the UI
                var progressReport = new Progress<ProgressClass>(i =>
                {
                    // Progress<T> posts this callback to the context it was created on, so these
                    // control updates run on the UI thread.
                    var percent = i.percent;
                    labelStatus.FormattedText = $"{i.message} — {percent:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
                    DNAProgressBar.Progress = percent / 100.0f;

                    // Time left
                    try
                    {
                        var timeSpent = DateTime.UtcNow - startTime;

                        // Base estimate is elapsed time divided by percent done, times percent
                        // remaining. For example, 120 s at 20% gives 120 / 20 × 80 = 480 s.
                        var timeLeftSeconds = (timeSpent.TotalSeconds / percent) * (100.0f - percent);

                        // Past 1%, when the whole percent rises above prevOne, the time the last
                        // 1% took is measured. Half of that step scaled to 100 steps is added to
                        // the estimate, so a 6 s step adds 300 s.
                        if (percent > 1.0)
                        {
                            if ((int)percent > prevOne)
                            {
                                timeSpentOne = DateTime.UtcNow - lastTimeOne;
                                lastTimeOne = DateTime.UtcNow;
                            }

                            timeLeftSeconds += timeSpentOne.TotalSeconds * 100.0 / 2.0;
                            prevOne = (int)percent;
                        }

                        if (percent > 10.0)
                        {
                            // prevTen holds a whole percent and is compared by its tens digit.
                            // When the tens digit rises, the time the last 10% took is measured,
                            // and half of that scaled to 10 steps is added, so a 60 s step adds
                            // 300 s.
                            if ((int)percent / 10 > prevTen / 10)
                            {
                                timeSpentTen = DateTime.UtcNow - lastTimeTen;
                                lastTimeTen = DateTime.UtcNow;
                            }

                            timeLeftSeconds += timeSpentTen.TotalSeconds * 10.0 / 2.0;
                            prevTen = (int)percent;
                        }

                        // At 0% the division gives infinity and no label is written. Other
                        // failures, such as a NaN or out-of-range TimeSpan, are swallowed by the
                        // empty catch.
                        if (!Double.IsInfinity(timeLeftSeconds))
                        {
                            var t = TimeSpan.FromSeconds(timeLeftSeconds);
                            // The day count is shown only when the estimate reaches one day or
                            // more.
                            if (t.Days > 0)
                                labelRemaining.FormattedText = $"Time remaining is {t:d\\.hh\\:mm\\:ss}.";
                            else
                                labelRemaining.FormattedText = $"Time remaining is {t:hh\\:mm\\:ss}.";
                            labelRemaining.IsVisible = true;
                        }
                    }
                    catch { }

                });

                var token = cancellationTokenSource.Token;

                // Switch states are copied onto dc just before the run, so changes made after
                // login take effect.
                dc.RunChromo = SwitchChromosome.IsToggled;
                dc.RunTriag = SwitchTriag.IsToggled;

                // Triangulation forces ICW on, both on the switch and on dc.RunICW below.
                if (dc.RunTriag)
                    SwitchICW.IsToggled = true;

                dc.RunICW = SwitchICW.IsToggled;
                if (dc.RunICW)
                {
                    DNAProgressICW.IsVisible = true;
                    labelStatusICW.IsVisible = true;
                }

                dc.RunTree = SwitchTree.IsToggled;

                // A failed parse leaves the value at 0. A maximum of 0 means no upper limit and
                // becomes 99999.
                Decimal.TryParse(txtMin.Text, out mincM);
                dc.mincM = mincM;

                Decimal.TryParse(txtMax.Text, out maxcM);
                if (maxcM == 0)
                    maxcM = 99999;

                dc.maxcM = maxcM;

                // Reversed bounds are swapped, so min 50 and max 20 becomes 20 to 50.
                if (dc.mincM > dc.maxcM)
                {
                    var tmp = dc.mincM;
                    dc.mincM = dc.maxcM;
                    dc.maxcM = tmp;
                }


                // System.Timers raises Elapsed on a thread-pool thread every 2 s, which is why
                // GetStatus marshals its UI updates. Disposal at the end of the using block stops
                // it.
                using (var timer = new System.Timers.Timer(2000))
                {
                    timer.Elapsed += GetStatus;
                    timer.AutoReset = true;
                    timer.Enabled = true;

                    try
                    {
                        // Work here.
                        await DoMatchWork(KitNumber, token, progressReport);
                        await Task.Yield();
                    }
                    catch (OperationCanceledException)
                    {
                        // Timer is disabled later.
                        timer.Enabled = false;
                        // Rethrown so the outer handler shows the cancel message and re-enables
                        // the buttons.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Timer is disabled later.
                        timer.Enabled = false;

                        gridStatus.IsVisible = true;

                        labelStatus.FormattedText = ex.Message;
                        labelStatus.TextColor = CommonFields.RedTextColor;

                        await Task.Delay(15000); // Give time for the GetStatus thread

                        await Task.Yield();
                    }
                }

                labelRemaining.IsVisible = false;

                await Task.Yield();

            }
            catch (OperationCanceledException)
            {
                // A cancel re-enables the buttons and returns, which skips the finished message
                // and the auto-report.
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = $"Canceled gathering GEDmatch data.";
                labelStatus.TextColor = CommonFields.RedTextColor;

                Buttons_On();

                await Task.Yield();
                return;
            }
            catch (Exception ex)
            {
                // Errors are appended to GEDmatchDebug.txt. The message stays on screen for 5 s
                // before the buttons return.
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "GEDmatchDebug.txt"), true))
                {
                    sw.WriteLine($"Error gathering GEDmatch data — {ex.Message}");
                }

                gridStatus.IsVisible = true;
                labelStatus.FormattedText = $"Error gathering GEDmatch data.";
                labelStatus.TextColor = CommonFields.RedTextColor;
                await Task.Delay(5000);
                Buttons_On();

                await Task.Yield();
                return;
            }
            finally
            {
                // Runs on every exit path, so the Cancel button cannot act on a finished run.
                _cancelWork = null;
            }

            gridStatus.IsVisible = true;
            labelStatus.FormattedText = $"Finished gathering GEDmatch data.";
            labelStatus.TextColor = CommonFields.GreenTextColor;
            Buttons_On();
            await Task.Yield();

            // The auto-report runs only after a gather that neither failed nor was canceled.
            if (SwitchAutoReport.IsToggled)
            {
                await RunReport();
            }
        }

        /// <summary>
        /// Timer callback on a worker thread. It reads dc.PCValues and queues label and bar updates
        /// to the main thread. Each block swallows its own exceptions, so a missing key or a null
        /// dc just skips that update.
        /// </summary>
        void GetStatus(Object source, ElapsedEventArgs e)
        {
            try
            {
                if (SwitchTriag.IsToggled)
                {
                    // ICW progress is shown only when triangulation is on. An empty message hides
                    // the ICW label and bar and resets the bar to 0.
                    if (dc.PCValues["ICW"].tot >= 0)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            labelStatusICW.Text = dc.PCValues["ICW"].message;

                            if (dc.PCValues["ICW"].message.Length > 0)
                            {
                                labelStatusICW.IsVisible = true;

                                labelStatusICW.Text = dc.PCValues["ICW"].message;

                                if (dc.PCValues["ICW"].tot > 0)
                                {
                                    DNAProgressICW.IsVisible = true;
                                    // Multiplying by 1.0 forces floating division, so 30 of 120
                                    // gives a bar value of 0.25.
                                    DNAProgressICW.Progress = (1.0 * dc.PCValues["ICW"].cnt / dc.PCValues["ICW"].tot);
                                }
                            }
                            else
                            {
                                labelStatusICW.IsVisible = false;
                                DNAProgressICW.IsVisible = false;
                                DNAProgressICW.Progress = 0;
                            }
                        });
                    }
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (dc.RunChromo)
                        {
                            if (dc.PCValues["Chromosome"].message.Length >= 0)
                            {
                                // The label shows the raw fraction as text, so 45 of 180 displays
                                // "0.25".
                                labelStatusChromo.Text = (1.0 * dc.PCValues["Chromosome"].cnt / dc.PCValues["Chromosome"].tot).ToString();
                                labelStatusChromo.IsVisible = true;
                            }
                            else
                            {
                                labelStatusChromo.Text = string.Empty;
                                labelStatusChromo.IsVisible = false;
                            }
                        }
                    }
                    catch
                    {
                    }
                });

                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        if (dc.RunTree)
                        {
                            if (dc.PCValues["Tree"].message.Length >= 0)
                            {
                                // The tree label shows dc's current tree message text.
                                labelStatusTree.Text = dc.PCValues["Tree"].message;
                                labelStatusTree.IsVisible = true;
                            }
                            else
                            {
                                labelStatusTree.Text = string.Empty;
                                labelStatusTree.IsVisible = false;
                            }
                        }
                    }
                    catch
                    {

                    }
                });
            }
            catch { }
        }

        private async void GFSync_Clicked(object sender, EventArgs args)
        {
            labelStatus.TextColor = CommonFields.GreenTextColor;
            // The prompt lists the parts to be included, for example "Sync Matches/ICW for this
            // kit?" when only ICW is on.
            var shouldGather = await DisplayAlert("Sync to GF", "Sync Matches" + (SwitchICW.IsToggled ? "/ICW" : "") + (SwitchChromosome.IsToggled ? "/Chromo" : "") + " for this kit?", "Yes", "No");

            if (shouldGather)
            {
                Buttons_Off();

                // Setup CancellationToken and cancel work code.
                var cancellationTokenSource = new CancellationTokenSource();
                // Cancel during the sync invokes this delegate.
                _cancelWork = () => cancellationTokenSource.Cancel();

                // Create progress tracker so we can update the UI
                var progressReportGF = new Progress<ProgressClass>(i =>
                {
                    var percent = i.percent;
                    gridStatus.IsVisible = true;
                    // Unlike the gather progress text, the counts here are shown without number
                    // formatting.
                    labelStatus.FormattedText = $"Syncing to GF {i.message} — {percent:N1}% complete ({i.cnt} of {i.tot})";
                    DNAProgressBar.Progress = percent / 100.0f;
                });

                var token = cancellationTokenSource.Token;

                try
                {
                    decimal mincM = 0;
                    // The bounds are parsed as in the other actions, with a maximum of 0 becoming
                    // 99999. Only mincM is stored on dc; both values are passed to DoGFSyncWork.
                    decimal.TryParse(txtMin.Text, out mincM);
                    dc.mincM = mincM;

                    decimal maxcM = 0;
                    decimal.TryParse(txtMax.Text, out maxcM);
                    if (maxcM == 0)
                        maxcM = 99999;

                    // Runs on the current KitNumber, using the stored AppSettings.Token and the
                    // ICW and chromosome switch states.
                    await DoGFSyncWork(KitNumber, AppSettings.Token, token, progressReportGF, mincM, maxcM, SwitchICW.IsToggled, SwitchChromosome.IsToggled);
                }
                catch (OperationCanceledException)
                {
                    gridStatus.IsVisible = true;
                    labelStatus.FormattedText = $"Canceled syncing to GF.";
                    labelStatus.TextColor = CommonFields.RedTextColor;
                    Buttons_On();
                    await Task.Yield();
                    return;
                }
                catch (Exception ex)
                {
                    using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "AncestryDebug.txt"), true))
                    {
                        sw.WriteLine($"Error syncing to GF — {ex.Message}");
                    }

                    gridStatus.IsVisible = true;
                    labelStatus.FormattedText = $"Error syncing to GF";
                    labelStatus.TextColor = CommonFields.RedTextColor;
                    Buttons_On();

                    await Task.Yield();
                    return;
                }

                gridStatus.IsVisible = true;
                labelStatus.FormattedText = $"Finished syncing data to GF.";
                labelStatus.TextColor = CommonFields.GreenTextColor;
                Buttons_On();
                await Task.Yield();
            }
        }

        private async void Report_Clicked(object sender, EventArgs args)
        {
            await RunReport();
        }

        /// <summary>
        /// Shared by the Report button, the auto-report after a gather, and ReportCommand.
        /// </summary>
        private async Task RunReport()
        {
            Buttons_Off();
            await Task.Yield();

            try
            {
                decimal mincM = 0;
                decimal maxcM = 0;

                // Setup CancellationToken and cancel work code.
                var cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () => cancellationTokenSource.Cancel();

                var token = cancellationTokenSource.Token;

                // With no profile selected, index -1 throws here and the general catch shows the
                // message.
                var pi = profileList[comboProfile.SelectedIndex];

                dc.RunChromo = SwitchChromosome.IsToggled;
                dc.RunICW = SwitchICW.IsToggled;
                dc.RunTree = SwitchTree.IsToggled;

                // Same bound rules as gathering: a failed parse gives 0, a maximum of 0 becomes
                // 99999, and reversed bounds are swapped.
                Decimal.TryParse(txtMin.Text, out mincM);
                dc.mincM = mincM;

                Decimal.TryParse(txtMax.Text, out maxcM);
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

                // Create progress tracker so we can update the UI
                var progressReport = new Progress<ProgressClass>(i =>
                {
                    var percent = i.percent;
                    gridStatus.IsVisible = true;
                    labelStatus.FormattedText = $"Running report {i.message} — {percent:N1}% complete ({i.cnt} of {i.tot})";
                    DNAProgressBar.Progress = percent / 100.0f;
                });

                // Work here.
                await DoReportWork(KitNumber, token, progressReport, KitName, dc.mincM, dc.maxcM, filter);
                await Task.Yield();
            }
            catch (OperationCanceledException)
            {
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = $"Canceled running reports.";
                labelStatus.TextColor = CommonFields.RedTextColor;
                Buttons_On();

                await Task.Yield();
                return;
            }
            catch (Exception ex)
            {
                // Errors are appended to GEDmatchDebug.txt. The message stays on screen for 5 s
                // before the buttons return.
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "GEDmatchDebug.txt"), true))
                {
                    sw.WriteLine($"Error running reports — {ex.Message}");
                }

                await Task.Yield();
                gridStatus.IsVisible = true;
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
            labelStatus.FormattedText = $"Finished creating GEDmatch reports.";
            labelStatus.TextColor = CommonFields.GreenTextColor;
            Buttons_On();
            await Task.Yield();
        }

        async Task DoMatchWork(string guid, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            // Thin wrapper that hands the kit, token and progress sink to dc.GatherMatches.
            await dc.GatherMatches(token, progressReport, guid);
        }

        async Task DoReportWork(string guid, CancellationToken token, IProgress<ProgressClass> progressReport, string name, decimal mincM, decimal maxcM, string filter = null)
        {
            await dc.RunReports(guid, token, progressReport, name, mincM, maxcM, filter);
        }

        async Task DoGFSyncWork(string guid, string gfToken, CancellationToken token, IProgress<ProgressClass> progressReport,
                                decimal mincM, decimal maxcM, bool includeICW, bool includeChromo)
        {
            // Every "dnakit-" in the kit id is replaced with "D-" before syncing, so "dnakit-abc"
            // becomes "D-abc".
            await dc.SyncToGF(guid.Replace("dnakit-", "D-"), gfToken, token, progressReport, mincM, maxcM, includeICW, includeChromo);
        }

        private void Cancel_Clicked(object sender, EventArgs args)
        {
            // _cancelWork is null when no run is active, so a click then does nothing.
            if (_cancelWork != null) _cancelWork();//This is how we call the cancel action set by work
        }

        private void Reset_Clicked(object sender, EventArgs args)
        {
            // The clicked button's ClassId selects what dc.Reset clears for the current KitNumber.
            var b = (Button)sender;
            dc.Reset(KitNumber, b.ClassId);
        }
        #endregion

        #region Accessory button clicks

        private void TPSwitchChromosome(object sender, System.EventArgs e)
        {
            SwitchChromosome.IsToggled = !SwitchChromosome.IsToggled;
        }

        private void TPSwitchICW(object sender, System.EventArgs e)
        {
            SwitchICW.IsToggled = !SwitchICW.IsToggled;
        }

        private void TPSwitchTriag(object sender, System.EventArgs e)
        {
            // Turning triangulation on also turns ICW on. Turning it off leaves ICW as it is.
            SwitchTriag.IsToggled = !SwitchTriag.IsToggled;
            if (SwitchTriag.IsToggled)
                SwitchICW.IsToggled = true;
        }

        private void SwitchTriagToggled(object sender, ToggledEventArgs e)
        {
            // Applies the same rule when the switch itself is toggled.
            if (e.Value)
                SwitchICW.IsToggled = true;
        }

        private void TPSwitchTrees(object sender, System.EventArgs e)
        {
            SwitchTree.IsToggled = !SwitchTree.IsToggled;
        }

        private void TPSwitchEthnicity(object sender, System.EventArgs e)
        {

        }

        public ICommand GatherCommand
        {
            get
            {
                // A new Command is returned on each read.
                return new Command(e =>
                {
                    // Needed to keep AOT from complaining !!
                    var item = e as KitStat;
                });
            }
        }

        public ICommand ReportCommand
        {
            get
            {
                // The parameter is cast to KitStat. That row's name becomes the report filter for
                // one run and is cleared afterward.
                return new Command(async e =>
                {
                    var item = e as KitStat;

                    filter = item.name;
                    await RunReport();
                    filter = string.Empty;
                });
            }
        }

        #endregion


        #region Setting events for Switches

        /// <summary>
        /// These handlers each save one switch's state to AppSettings as soon as it changes, so the
        /// choice carries over to the next time the page opens.
        /// </summary>
        void SwitchAutoReport_Toggled(object sender, ToggledEventArgs e)
        {
            AppSettings.GAutoReport = SwitchAutoReport.IsToggled;
        }

        void SwitchChromosome_Toggled(object sender, ToggledEventArgs e)
        {
            AppSettings.GGatherChromosome = SwitchChromosome.IsToggled;
        }

        void SwitchICW_Toggled(object sender, ToggledEventArgs e)
        {
            AppSettings.GGatherICW = SwitchICW.IsToggled;
        }

        void SwitchTriag_Toggled(object sender, ToggledEventArgs e)
        {
            AppSettings.GGatherTriag = SwitchTriag.IsToggled;
        }

        void SwitchTree_Toggled(object sender, ToggledEventArgs e)
        {
            AppSettings.GGatherTree = SwitchTree.IsToggled;
        }

        #endregion

    }
}
