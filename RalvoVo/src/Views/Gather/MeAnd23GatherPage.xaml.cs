/*
 * Drives a page where the user logs into a DNA-matching service, picks one of the account's
 * profiles, and then gathers shares, matches, ICW, chromosome and triangulation data, syncs to GF
 * or runs reports. All of that work goes through one MeAnd23Parse object that Login_Clicked
 * creates. The action buttons stay disabled until a login succeeds, because the later handlers
 * depend on that object. Each long operation brackets itself with Buttons_Off and Buttons_On and
 * stores its own cancel action in _cancelWork, which Cancel_Clicked invokes. Switch states and
 * remembered credentials are saved to AppSettings and read back when the page is constructed.
 */
using DatabaseCore;
using DNAParse;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using RalvoVo.Utilities;
using RalvoVo.ViewModels;
using RalvoVo.CustomViews;
using System.Threading.Tasks;
using System.Timers;

using GeneGenie.Gedcom;               // add for GeneGenie

using Foundation;

namespace RalvoVo.Views.Gather
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MeAnd23GatherPage : ContentPage
    {
        /// <summary>
        /// Null until the first login attempt passes validation. The share, match, ICW, sync,
        /// report and reset handlers all dereference it.
        /// </summary>
        protected MeAnd23Parse mel = null;

        /// <summary>
        /// Rebuilt in name order after each login and bound to comboProfile. Handlers index it with
        /// comboProfile.SelectedIndex, so both must hold the same list in the same order.
        /// </summary>
        public List<ProfileItem> profileList { get; set; }
        public string Filter { get; set; }

        /// <summary>
        /// Cancels the token source of the operation that is currently running. Each operation sets
        /// it when it starts and clears it in its finally block. comboProfile_SelectedIndexChanged
        /// invokes any existing action before replacing it, so choosing another profile cancels the
        /// work in progress.
        /// </summary>
        private Action _cancelWork;
        /// <summary>
        /// Written by GatherICW and read by DoICWWork, so GatherICW must run first.
        /// </summary>
        protected string shareId = string.Empty;
        /// <summary>
        /// Passed to GetRelativeFinder. Nothing on this page changes it from false.
        /// </summary>
        private bool bQuicker = false;
        /// <summary>
        /// Tracks whether the login area is collapsed. ToggleLogin flips it after it finishes
        /// animating.
        /// </summary>
        private bool _hidden = false;

        /// <summary>
        /// Copied from the entry boxes in Login_Clicked for validation. MeAnd23Parse and Login
        /// receive the entry texts directly.
        /// </summary>
        public string username;
        public string password;

        public MeAnd23GatherPage()
        {
            InitializeComponent();

            // Binding against the page itself lets XAML bindings resolve to members such as
            // profileList and Filter.
            BindingContext = this;

            // All three stay off until Buttons_On runs after a successful login, since their
            // handlers need mel.
            buttonGatherMatches.IsEnabled = false;
            buttonRunReport.IsEnabled = false;
            buttonCancel.IsEnabled = false;

            // Restores values that Login_Clicked saved. These are empty strings if the user last
            // logged in with Remember turned off.
            UserName.Text = AppSettings.TUsername;
            Password.Text = AppSettings.TPassword;
            SwitchRemember.IsToggled = AppSettings.TRememberMe;
            SwitchAutoReport.IsToggled = AppSettings.TAutoReport;
            SwitchChromosome.IsToggled = AppSettings.TGatherChromosome;
            SwitchICW.IsToggled = AppSettings.TGatherICW;
            SwitchTriag.IsToggled = AppSettings.TGatherTriag;

            RefreshFolderStatus();

            // Runs after the remembered values are loaded, so a credential selected in the picker
            // can replace them through comboCredential_SelectedIndexChanged.
            LoadCredentialList();
        }

        public async Task Init()
        {
            // Completes immediately and does no setup of its own.
            await Task.CompletedTask;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs again on every appearance, so a database folder or name changed elsewhere is
            // shown when the user returns.
            RefreshFolderStatus();
        }
        private void RefreshFolderStatus()
        {
            string currentDBFolderPath = AppSettings.DBFolder;
            string currentDBName = AppSettings.DBName;

            lblFolder.Text = "You are currently storing your data in '" + currentDBFolderPath + "' in database file '" + currentDBName + "'.";
        }

        async void Credentials_Clicked(object sender, EventArgs args)
        {
            CredentialPage cred = new CredentialPage("23andMe");
            // The picker is rebuilt when the credential editor closes, so added or removed logins
            // appear without leaving the page.
            cred.Disappearing += (sender2, e2) =>
            {
                LoadCredentialList();
            };
            await Navigation.PushModalAsync(cred);
        }

        private void LoadCredentialList()
        {
            // Index 0 is always "Manual Entry", and saved usernames follow in sorted order. For
            // example, with saved logins "b" and "a" the items are Manual Entry, a, b.
            comboCredential.Items.Clear();
            comboCredential.Items.Add("Manual Entry");
            foreach (var c in AppSettings.Credentials.Where(x => x.Company == "23andMe").OrderBy(x => x.Username))
            {
                comboCredential.Items.Add(c.Username);
            }

            // Tries to restore the last chosen index from CredSelected. If setting it throws, the
            // catch falls back to Manual Entry.
            try
            {
                if (comboCredential.Items.Count >= CredSelected)
                    comboCredential.SelectedIndex = CredSelected;
                else
                    comboCredential.SelectedIndex = 0;
            }
            catch
            {
                comboCredential.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Holds the last chosen picker index. It starts at 1, so the first saved login is
        /// preselected on first load.
        /// </summary>
        public int CredSelected = 1;
        private void comboCredential_SelectedIndexChanged(object sender, EventArgs e)
        {
            // With nothing selected, the picker falls back to Manual Entry when any item exists,
            // and CredSelected is left as it was.
            if (comboCredential.SelectedItem == null)
            {
                if (comboCredential.Items != null && comboCredential.Items.Count >= 1)
                    comboCredential.SelectedIndex = 0;
                return;
            }

            CredSelected = comboCredential.SelectedIndex;

            // Manual Entry blanks both boxes so the user types fresh credentials.
            if (comboCredential.SelectedItem.ToString() == "Manual Entry")
            {

                UserName.Text = string.Empty;
                Password.Text = string.Empty;
            }
            else
            {
                // The lookup matches on username within the "23andMe" credentials; if the same
                // username appears twice, the first match wins.
                var creds = AppSettings.Credentials.Where(x => x.Company == "23andMe" && x.Username == comboCredential.SelectedItem.ToString()).FirstOrDefault();
                if (creds != null)
                {
                    UserName.Text = creds.Username;
                    Password.Text = creds.Password;
                }
            }
        }

        async void Login_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The status is shown before the first yield so the message renders before the
                // network work begins.
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Logging into 23andMe... (Please be patient.)";
                labelStatus.TextColor = CommonFields.GreenTextColor;

                await Task.Yield();

                username = UserName.Text;
                password = Password.Text;
                // A failed check returns before a new MeAnd23Parse is built, so mel keeps whatever
                // it held before.
                if (!CommonUtility.IsUserAndPasswordValid(username, password))
                {
                    labelStatus.FormattedText = "Please enter username and password";
                    labelStatus.TextColor = CommonFields.RedTextColor;
                    return;
                }

                // Each login gets its own token source, so pressing Cancel during login raises
                // OperationCanceledException in the catch below.
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () =>
                {
                    cancellationTokenSource.Cancel();
                };
                CancellationToken token = cancellationTokenSource.Token;

                string strDir = AppSettings.DBFolder;
                string strDBName = AppSettings.DBName;

                // The parser is built from the current database folder and name in AppSettings,
                // and Init is awaited before Login.
                mel = new MeAnd23Parse(UserName.Text, Password.Text, strDir, strDBName);
                await mel.Init();
                profileList = new List<ProfileItem>();

                bool isValid = await mel.Login(UserName.Text, Password.Text, token, true);

                textGMP.Text = mel.psid;

                // Success needs both Login returning true and at least one profile in mel.pil. Any
                // exception while reading the count, such as pil being null, counts as failure.
                try
                {
                    var profileCnt = mel.pil.Count;
                    if (profileCnt <= 0)
                        isValid = false;
                }
                catch
                {
                    isValid = false;
                }

                if (isValid == false)
                {
                    labelStatus.FormattedText = "Login failed.";
                    labelStatus.TextColor = CommonFields.RedTextColor;
                    // Disables the action buttons so nothing can run against the failed session.
                    Buttons_Off();
                    return;
                }

                // The Remember choice is saved on each successful login. When it is off, the
                // stored username and password are overwritten with empty strings.
                AppSettings.TRememberMe = SwitchRemember.IsToggled;
                if (SwitchRemember.IsToggled)
                {
                    AppSettings.TUsername = UserName.Text;
                    AppSettings.TPassword = Password.Text;
                }
                else
                {
                    AppSettings.TUsername = string.Empty;
                    AppSettings.TPassword = string.Empty;
                }

                labelStatus.FormattedText = "Login successful. Gathering profiles...";
                await Task.Yield();

                await mel.GatherProfiles();

                // Copies the gathered profiles into profileList and then replaces the list with a
                // copy sorted by name.
                profileList.Clear();
                foreach (ProfileItem pi in mel.pil)
                {
                    profileList.Add(pi);
                }

                // Clearing ItemsSource first makes the picker drop the old list before it binds to
                // the new instance.
                comboProfile.ItemsSource = null;
                profileList = new List<ProfileItem>(profileList.OrderBy(x => x.name));
                comboProfile.ItemsSource = profileList;
                // A change of index raises comboProfile_SelectedIndexChanged, which switches mel
                // to that profile and starts gathering its shares.
                comboProfile.SelectedIndex = 0;

                labelStatus.FormattedText = "You are logged into 23andMe.";
                await Task.Yield();

                // The buttons are enabled before the login area collapses.
                Buttons_On();

                await ToggleLogin();
            }
            catch (OperationCanceledException)
            {
                labelStatus.FormattedText = "Canceled logging into 23andMe.";
                labelStatus.TextColor = CommonFields.RedTextColor;
            }
            catch (Exception ex)
            {
                labelStatus.FormattedText = ex.Message;
                labelStatus.TextColor = CommonFields.RedTextColor;
            }
            finally
            {
                // Runs on every exit path so Cancel does nothing once this login is over.
                _cancelWork = null;
            }
        }

        async void CollapseBtn_Clicked(object sender, EventArgs e)
        {
            await ToggleLogin();
        }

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
            buttonResetTriag.IsEnabled = false;
            buttonSyncToGF.IsEnabled = false;
        }
        private void Buttons_On()
        {
            gridStatus.IsVisible = true;
            buttonGatherMatches.IsEnabled = true;
            buttonRunReport.IsEnabled = true;
            buttonCancel.IsEnabled = false;
            DNAProgressBar.IsVisible = false;
            buttonResetChromosome.IsEnabled = true;
            buttonResetICW.IsEnabled = true;
            buttonResetTriag.IsEnabled = true;
            
            if (!string.IsNullOrEmpty(AppSettings.Token))
                buttonSyncToGF.IsEnabled = true;
        }


        async void comboProfile_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Skips the -1 index a picker reports when nothing is selected, and any index past the
            // end of the list.
            if (comboProfile.SelectedIndex >= 0 && comboProfile.SelectedIndex < profileList.Count)
            {
                // Stops any running operation before a new token source is registered for this
                // profile.
                _cancelWork?.Invoke();
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () =>
            {
                    cancellationTokenSource.Cancel();
                };
                CancellationToken token = cancellationTokenSource.Token;
                string id = profileList[comboProfile.SelectedIndex].guid;

                textGMP.Text = id;

                Buttons_Off();

                await Task.Yield();

                try
                {
                    // A guid of "0" skips ChangeProfile, which keeps the session on its current
                    // profile.
                    if (id != "0")
                        await mel.ChangeProfile(id, token);

                    // When mel.Version is "Original", share gathering is skipped and the buttons
                    // come straight back.
                    if (mel.Version == "Original")
                    {
                        Buttons_On();
                        return;
                    }

                    // Progress<T> created on the UI thread posts each report back to that thread,
                    // so labels can be set here. For example, percent 37.5 shows "37.5% complete"
                    // and sets the bar to 0.375.
                    Progress<ProgressClass> progressReport = new Progress<ProgressClass>(i =>
                    {
                        float percent = i.percent;
                        labelStatus.FormattedText = $"Gathering shares — {percent:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
                        DNAProgressBar.ProgressColor = CommonFields.GreenFillColor;
                        DNAProgressBar.Progress = percent / 100;
                    });

                    // DoShareWork swallows every exception from GatherShares, including
                    // cancellation. A cancel is therefore only noticed through
                    // ThrowIfCancellationRequested in the loop below.
                    await DoShareWork(token, progressReport);

                    // Because of the post-increment, the loop stops after adding 502 names: the
                    // break happens when cnt was 501 before the increment.
                    List<string> data = new List<string>();
                    int cnt = 0;
                    foreach (ProfileItem share in mel.sil)
                    {
                        token.ThrowIfCancellationRequested();
                        data.Add(share.name);

                        if (cnt++ > 500)
                        {
                            break;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    gridStatus.IsVisible = true;
                    labelStatus.FormattedText = "Canceled gathering shares.";
                    labelStatus.TextColor = CommonFields.RedTextColor;
                    Buttons_On();
                    await Task.Yield();
                    return;
                }
                catch (Exception ex)
                {
                    // The file is opened in append mode, so each error adds a line to the debug
                    // text file in the database folder.
                    using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "23andMeDebug.txt"), true))
                    {
                        sw.WriteLine("Error gathering shares — " + ex.Message);
                    }
                    gridStatus.IsVisible = true;
                    labelStatus.FormattedText = "Error gathering shares.";
                    labelStatus.TextColor = CommonFields.RedTextColor;
                    Buttons_On();
                    await Task.Yield();
                    return;
                }
                finally
                {
                    // Runs before the success lines below, so _cancelWork is already null when the
                    // "Finished" status appears.
                    _cancelWork = null;
                }

                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Finished gathering shares.";
                labelStatus.TextColor = CommonFields.GreenTextColor;
                Buttons_On();
                await Task.Yield();
            }
        }

        async Task DoShareWork(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            try
            {
                // Any failure in GatherShares is discarded here, and the caller continues as if
                // the call succeeded.
                await mel.GatherShares(token, progressReport);
            }
            catch
            { }
        }

        async void Matches_Clicked(object sender, EventArgs args)
        {
            // Persists the Remember switch before starting, then locks the buttons while matches
            // are gathered.
            AppSettings.TRememberMe = SwitchRemember.IsToggled;         
            Buttons_Off();
            labelStatus.FormattedText = "Gathering 23andMe data...";
            labelStatus.TextColor = CommonFields.GreenTextColor;
            await Task.Yield();
            try
            {
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();               
                _cancelWork = () =>
              {
                    cancellationTokenSource.Cancel();
                };
                Progress<ProgressClass> progressReport = new Progress<ProgressClass>(i =>
                {
                    float percent = i.percent;
                    gridStatus.IsVisible = true;
                    labelStatus.FormattedText = $"Gathering matches — {percent:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
                    DNAProgressBar.Progress = percent / 100;
                });

                CancellationToken token = cancellationTokenSource.Token;

                // Reading by SelectedIndex throws when nothing is selected, and the outer catch
                // logs and reports that error.
                ProfileItem selectedShare = profileList[comboProfile.SelectedIndex];

                    // Every 2000 ms GetStatus runs on a thread-pool thread to refresh the ICW and
                    // chromosome indicators. The using block disposes the timer when the work
                    // ends.
                    using (System.Timers.Timer timer = new System.Timers.Timer(2000))
                    {
                    timer.Elapsed += GetStatus;
                    timer.AutoReset = true;
                    timer.Enabled = true;

                    // Copies the switches into mel before the run. GetStatus also reads RunChromo
                    // while the run is in progress.
                    mel.RunChromo = SwitchChromosome.IsToggled;
                    mel.RunICW = SwitchICW.IsToggled;
                    mel.RunTriag = SwitchTriag.IsToggled;

                    try
                    {
                        await DoMatchWork(token, progressReport);
                        await Task.Yield();
                    }
                    catch (OperationCanceledException)
                    {
                        // Stops polling and rethrows so the outer handler shows the cancel message
                        // and restores the buttons.
                        timer.Enabled = false;
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Other errors are shown for 15 seconds and not rethrown. The method then
                        // continues to the "Finished" status and may run the auto-report.
                        timer.Enabled = false;
                        gridStatus.IsVisible = true;
                        labelStatus.FormattedText = ex.Message;
                        labelStatus.TextColor = CommonFields.RedTextColor;
                        await Task.Delay(15000);
                        await Task.Yield();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Canceled gathering 23andMe data.";
                labelStatus.TextColor = CommonFields.RedTextColor;
                Buttons_On();
                await Task.Yield();
                return;
            }
            catch (Exception ex)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "23andMeDebug.txt"), true))
                {
                    sw.WriteLine("Error gathering 23andMe data — " + ex.Message);
                }
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Error gathering 23andMe data.";
                labelStatus.TextColor = CommonFields.RedTextColor;
                Buttons_On();
                await Task.Yield();
                return;
            }
            finally
            {
                _cancelWork = null;
            }

            // indicate that we're all done.
            labelStatusICW.IsVisible = false;
            DNAProgressICW.IsVisible = false;
            labelStatusChromo.IsVisible = false;
            DNAProgressChromo.IsVisible = false;
            gridStatus.IsVisible = true;
            labelStatus.FormattedText = "Finished gathering 23andMe data.";
            labelStatus.TextColor = CommonFields.GreenTextColor;
            Buttons_On();
            await Task.Yield();
            // Auto-report runs only after a run that was not canceled and did not reach the outer
            // error handler.
            if (SwitchAutoReport.IsToggled == true)
          {
                await RunReport();
            }            
        }

        /// <summary>
        /// Runs on the timer thread, so every UI change is marshaled with BeginInvokeOnMainThread.
        /// Missing "ICW" or "Chromosome" keys in PCValues throw, and the empty catches discard
        /// those errors.
        /// </summary>
        void GetStatus(object sender, ElapsedEventArgs e)
        {
            var dc = mel;
            try
            {
                // The bar is shown only when tot is above zero. For example, cnt 30 and tot 120
                // give a progress of 0.25. A tot of 0 hides and resets the ICW indicators.
                if (dc.PCValues["ICW"].tot >= 0)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (dc.PCValues["ICW"].tot > 0)
                        {
                            DNAProgressICW.IsVisible = true;
                            DNAProgressICW.Progress = ((double)dc.PCValues["ICW"].cnt) / dc.PCValues["ICW"].tot;
                            labelStatusICW.Text = dc.PCValues["ICW"].message;
                            labelStatusICW.IsVisible = true;
                        }
                        else
                        {
                            labelStatusICW.Text = "";
                            labelStatusICW.IsVisible = false;
                            DNAProgressICW.IsVisible = false;
                            DNAProgressICW.Progress = 0;
                        }
                    });
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // The chromosome message is shown only when chromosome gathering was
                        // requested. An empty message hides both the label and its bar.
                        if (dc.RunChromo)
                        {
                            if (dc.PCValues["Chromosome"].message.Length > 0)
                            {
                                labelStatusChromo.Text = dc.PCValues["Chromosome"].message;
                                labelStatusChromo.IsVisible = true;
                            }
                            else
                            {
                                labelStatusChromo.Text = "";
                                labelStatusChromo.IsVisible = false;
                                DNAProgressChromo.IsVisible = false;
                            }
                        }
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
            }
        }

        async Task DoMatchWork(CancellationToken token, IProgress<ProgressClass> progressReport)
        {      
            // Forwards bQuicker, which stays false, together with this run's token and progress
            // reporter.
            await mel.GetRelativeFinder(token, progressReport, bQuicker);

        }

        /// <summary>
        /// This sets shareId, which DoICWWork passes on.
        /// </summary>
        async Task GatherICW(CancellationToken token)
        {
            // Reading guid throws when the picker has no selected item.
            ProfileItem selectedShare = (ProfileItem)comboProfile.SelectedItem;
            shareId = selectedShare.guid;

            Progress<ProgressClass> progressReport = new Progress<ProgressClass>(i =>
            {
                float percent = i.percent;
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = $"Gathering ICW — {percent:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
                DNAProgressBar.Progress = percent / 100;
            });

            await DoICWWork(token, progressReport);
            await Task.Yield();
        }

        async Task DoICWWork(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            // GatherICW and GatherICWNew run one after the other with the same shareId, token and
            // progress reporter.
            await mel.GatherICW(shareId, false, token, progressReport);
            await mel.GatherICWNew(shareId, false, true, token, progressReport);
        }

        async void GFSync_Clicked(object sender, EventArgs args)
        {
            labelStatus.TextColor = CommonFields.GreenTextColor;
            // The prompt names only the enabled parts. With both switches on it reads "Sync
            // Matches/ICW/Chromo for this profile?".
            var shouldSync = await DisplayAlert("Sync to GF", "Sync Matches" + (SwitchICW.IsToggled ? "/ICW" : "") + (SwitchChromosome.IsToggled ? "/Chromo" : "") + " for this profile?", "Yes", "No");
            if (!shouldSync)
                return;

            Buttons_Off();
            var cancellationTokenSource = new CancellationTokenSource();
            _cancelWork = () => cancellationTokenSource.Cancel();
            var progressReport = new Progress<ProgressClass>(i =>
            {
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = $"Syncing to GF {i.message} — {i.percent:N1}% complete ({i.cnt} of {i.tot})";
                // The percent is divided by 100 to give the 0–1 range the progress bar uses.
                DNAProgressBar.Progress = i.percent / 100.0f;
            });

            try
            {
                string id = profileList[comboProfile.SelectedIndex].guid;
                // Uses the token from AppSettings. Buttons_On enables this button only when that
                // token is non-empty.
                await mel.SyncToGF(id, AppSettings.Token, cancellationTokenSource.Token, progressReport, 0, 99999, SwitchICW.IsToggled, SwitchChromosome.IsToggled);
            }
            catch (OperationCanceledException)
            {
                labelStatus.FormattedText = "Canceled syncing to GF.";
                labelStatus.TextColor = CommonFields.RedTextColor;
                Buttons_On();
                return;
            }
            catch (Exception ex)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "23andMeDebug.txt"), true))
                {
                    sw.WriteLine("Error syncing to GF — " + ex.Message);
                }
                labelStatus.FormattedText = "Error syncing to GF.";
                labelStatus.TextColor = CommonFields.RedTextColor;
                Buttons_On();
                return;
            }
            finally
            {
                _cancelWork = null;
            }

            labelStatus.FormattedText = "Finished syncing data to GF.";
            labelStatus.TextColor = CommonFields.GreenTextColor;
            Buttons_On();
        }

        async void Report_Clicked(object sender, EventArgs e)
        {
            await RunReport();
        }

        async Task RunReport()
        {
            Buttons_Off();
            // Buttons_Off makes the progress bar visible, and it is hidden again here for report
            // runs.
            DNAProgressBar.IsVisible = false;
            await Task.Yield();

            string id = profileList[comboProfile.SelectedIndex].guid;

            try
            {
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () =>
                {
                    cancellationTokenSource.Cancel();
                };
                Progress<ProgressClass> progressReport = new Progress<ProgressClass>(i =>
                {
                    float percent = i.percent;
                    gridStatus.IsVisible = true;
                    labelStatus.FormattedText = $"Running Reports — {percent:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
                    DNAProgressBar.Progress = percent / 100;
                });
                CancellationToken token = cancellationTokenSource.Token;

                // Runs the reports for the selected profile's guid with this run's token and
                // progress reporter.
                await mel.RunReports(id, token, progressReport, 0, 99999, null);

                await Task.Yield();
                labelStatus.FormattedText = "Finished Creating Reports.";
                labelStatus.TextColor = CommonFields.GreenTextColor;
                await Task.Yield();
            }
            catch (OperationCanceledException)
            {
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Canceled running reports.";
                labelStatus.TextColor = CommonFields.RedTextColor;
                Buttons_On();
                await Task.Yield();
                return;
            }
            catch (Exception ex)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "23andMeDebug.txt"), true))
                {
                    sw.WriteLine("Error creating reports - " + ex.Message);
                }
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Error writing ICW file.";
                labelStatus.TextColor = CommonFields.RedTextColor;
                Buttons_On();
                await Task.Yield();
                return;
            }
            finally
            {
                _cancelWork = null;
            }
            gridStatus.IsVisible = true;
            labelStatus.FormattedText = "Finished creating reports.";
            labelStatus.TextColor = CommonFields.GreenTextColor;
            Buttons_On();
            await Task.Yield();
        }

        void Cancel_Clicked(object sender, EventArgs args)
        {
            // Acts only while an operation has registered a cancel action. The operation's own
            // catch block shows the cancel message and re-enables the buttons.
            if (_cancelWork != null)
            {
                _cancelWork();
                DNAProgressBar.IsVisible = false;
            }
        }

        async void Reset_Clicked(object sender, EventArgs args)
        {
            // Lets several reset buttons share one handler: the clicked button's ClassId is passed
            // to mel.Reset, and its Text labels the status.
            Button bt = (Button)sender;
            ProfileItem pi = profileList[comboProfile.SelectedIndex];
            await mel.Reset(pi.guid, bt.ClassId);
            labelStatus.FormattedText = bt.Text + ": done.";
        }

        void TPSwitchChromosome(object sender, EventArgs e)
        {
            // Tapping the label flips the switch, and the switch's Toggled handler then saves the
            // new value.
            SwitchChromosome.IsToggled = !SwitchChromosome.IsToggled;
        }

        void TPSwitchICW(object sender, EventArgs e)
        {
            SwitchICW.IsToggled = !SwitchICW.IsToggled;
        }

        void TPSwitchTriag(object sender, EventArgs e)
        {
            SwitchTriag.IsToggled = !SwitchTriag.IsToggled;
            // Turning on triangulation also turns on ICW. Turning triangulation off leaves ICW as
            // it is.
            if (SwitchTriag.IsToggled)
                SwitchICW.IsToggled = true;
        }

        private async Task ToggleLogin()
        {
            // Shows or hides the login area and rotates the collapse button between 0 and 180
            // degrees over 150 ms. _hidden is flipped only after the rotation completes.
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

        private void SwitchAutoReport_Toggled(object sender, ToggledEventArgs e)
        {
            // Each switch change is saved at once, so the constructor restores it the next time
            // the page opens.
            AppSettings.TAutoReport = SwitchAutoReport.IsToggled;
        }

        private void SwitchChromosome_Toggled(object sender, ToggledEventArgs e)
        {
            AppSettings.TGatherChromosome = SwitchChromosome.IsToggled;
        }

        private void SwitchICW_Toggled(object sender, ToggledEventArgs e)
        {
            AppSettings.TGatherICW = SwitchICW.IsToggled;
        }

        private void SwitchTriag_Toggled(object sender, ToggledEventArgs e)
                    {
            AppSettings.TGatherTriag = SwitchTriag.IsToggled;
        }
    }
}
