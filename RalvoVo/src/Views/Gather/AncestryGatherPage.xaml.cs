/*
 * Drives the Ancestry gathering screen. A web view sign-in or sign-out hands session cookies to a
 * GatherAncestry instance (dc), whose profile list fills the profile picker. Buttons then run
 * match gathering, reports, resets and a GF sync for the selected profile. Gathering, reporting
 * and syncing share one pattern: Buttons_Off, a CancellationTokenSource whose Cancel is stored in
 * _cancelWork for the Cancel button, and a Progress callback that drives the status label and bar.
 * They end with Buttons_On on success, cancellation or failure. dc must come from a login or
 * logout click, and profileList must be filled, before any action works, since actions index
 * profileList by comboProfile.SelectedIndex.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

using DatabaseCore;
using DNAParse;
using RalvoVo.CustomViews;
using RalvoVo.Utilities;

namespace RalvoVo.Views.Gather
{
    public partial class AncestryGatherPage : ContentPage
    {
        /// <summary>
        /// Per-kit statistics for the selected profile, refilled by GatherStats and shown through
        /// lstStats.
        /// </summary>
        public ObservableCollection<KitStat> ks { get; set; }
        /// <summary>
        /// dc.pil sorted by name; its order matches the picker's item list, so
        /// comboProfile.SelectedIndex indexes straight into it.
        /// </summary>
        public List<ProfileItem> profileList;
      
        /// <summary>
        /// Empty means the report covers all kits; ReportCommand sets it to one kit's name only for
        /// the length of one RunReport call.
        /// </summary>
        string filter = string.Empty;

        /// <summary>
        /// Null until the first login or logout click; each click replaces it with a new instance.
        /// </summary>
        protected GatherAncestry dc;

        /// <summary>
        /// Cancels the running gather, report or sync; null when none is running, so the Cancel
        /// button then does nothing.
        /// </summary>
        private Action _cancelWork;

        public int CredSelected = 1;

        public string username, password;

        bool _hidden;
        bool needmfa = false;

        public AncestryGatherPage()
        {
            InitializeComponent();
            // Lets bindings resolve against this page's public members, such as ks and the
            // commands.
            BindingContext = this;

            // Starts with the action buttons disabled, because no profile exists until a login has
            // finished.
            Buttons_Off();

            // Restores the switches from AppSettings; the *_Toggled handlers at the end write
            // changes back.
            SwitchAutoReport.IsToggled = AppSettings.AAutoReport;
            SwitchSegmentInfo.IsToggled = AppSettings.AGatherSegmentInfo;
            SwitchICW.IsToggled = AppSettings.AGatherICW;
            SwitchTree.IsToggled = AppSettings.AGatherTree;
            SwitchEthnicity.IsToggled = AppSettings.AGatherEthnicity;

            labelStatus.IsVisible = true;
            gridStatus.IsVisible = true;
            RefreshFolderStatus();

            ks = new ObservableCollection<KitStat>();
        }

        public async Task Init()
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Refreshes the folder label in case AppSettings.DBFolder or DBName changed while another
        /// page was shown.
        /// </summary>
        protected void OnAppearing (object sender, EventArgs args)
        {
             base.OnAppearing();
             RefreshFolderStatus();
        }

        private void RefreshFolderStatus()
        {
            lblFolder.Text = "You are currently storing your data in '" + AppSettings.DBFolder + "' in database file '" + AppSettings.DBName + "'.";
        }

        /// <summary>
        /// Acts only once dc exists and the index points inside profileList. That excludes the -1 a
        /// picker reports when nothing is selected.
        /// </summary>
        private async void comboProfile_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (dc != null && comboProfile.SelectedIndex >= 0 && comboProfile.SelectedIndex < profileList.Count)
            {
                ProfileItem pi = profileList[comboProfile.SelectedIndex];
                // dc.pil is unsorted, so the entry is found by guid rather than by the picker
                // index.
                ProfileItem piv = dc.pil.Find(obj => obj.guid == pi.guid);
                textGMP.Text = piv.guid;
                await GatherStats(piv.guid);
            }
        }

        /// <summary>
        /// Loads per-kit statistics for one profile guid into ks; failures are logged, and the list
        /// stays empty.
        /// </summary>
        private async Task GatherStats(string guid)
        {
            try
            {
                ks.Clear();
                // Awaiting here lets other selection changes run their own GatherStats meanwhile.
                List<KitStat> ksl = await dc.GatherStats(guid);
                // Cleared again: a selection made while these loaded has added its rows meanwhile.
                ks.Clear();
                foreach (KitStat ksi in ksl)
                {
                    ks.Add(ksi);
                }
                // Rebinds the list view to ks after it has been refilled.
                lstStats.ItemsSource = ks;
            }
            catch (Exception ex)
            {
                // The true argument appends, so the debug file collects errors across runs.
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "AncestryDebug.txt"), true))
                {
                    sw.WriteLine("Error gathering stats — " + ex.Message);
                }
            }
        }


        /// <summary>
        /// Keeps a cM entry numeric. Empty text becomes "0", and text that fails to parse as a
        /// double is reverted. For example, typing "12a" after "12" restores "12".
        /// </summary>
        private void cMChanged(object sender, TextChangedEventArgs e)
        {
            double output;

            if (string.IsNullOrEmpty(e.NewTextValue)) ((Entry)sender).Text = 0.ToString();
            else if (!Double.TryParse(e.NewTextValue, out output)) ((Entry)sender).Text = e.OldTextValue;
        }

        // ************************ STARTS HERE ***********************

        private async void WebLogin_Clicked(object sender, EventArgs args)
        {
            // Each login starts with a fresh GatherAncestry, so earlier cookies and profiles on dc
            // are dropped.
            dc = new GatherAncestry(AppSettings.DBFolder, AppSettings.DBName,AppSettings.Token);
            // Lets the Navigated handler treat a landing on the sign-in page as the end of a
            // logout instead of a login still in progress.
            loggingOut = false;

            WebPage = new WebViewPage(new Uri("https://www.ancestry.com/account/signin?signUpReturnUrl=https%3A%2F%2Fwww.ancestry.com"));
            // The handler fires on every navigation inside the web view until it is detached.
            WebPage.webview.Navigated += WebPage_webviewNavigated;
            await Application.Current.MainPage.Navigation.PushAsync(WebPage,false);
        }

        private async void WebLogout_Clicked(object sender, EventArgs args)
        {
            dc = new GatherAncestry(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);
            loggingOut = true;

            WebPage = new WebViewPage(new Uri("https://www.ancestry.com/account/signout?returnUrl=https%3A%2F%2Fwww.ancestry.com"));
            WebPage.webview.Navigated += WebPage_webviewNavigated;
            await Application.Current.MainPage.Navigation.PushAsync(WebPage,false);
        }

        private WebViewPage WebPage;

        bool loggingOut;

        /// <summary>
        /// Sorts each navigation into one of three cases by URL. A sign-out URL, or a sign-in page
        /// reached while logging out, finishes a logout. Any page other than sign-in means the
        /// login succeeded. A sign-in page during a login means the user is still typing, so it
        /// waits for the next navigation.
        /// </summary>
        private async void WebPage_webviewNavigated(object sender, WebNavigatedEventArgs e)
        {
            Uri uri = new Uri(((UrlWebViewSource)WebPage.webview.Source).Url);

            // The loggingOut check is needed because sign-out returns to the sign-in page, which
            // would otherwise look like an unfinished login.
            if (uri.PathAndQuery.Contains("signout") || uri.PathAndQuery.Contains("cs/logout") || (uri.PathAndQuery.Contains("signin") && loggingOut))
            {
                // we are logging out
                await dc.Logout();
                // Detached before popping, so later navigations of the closing page cannot run
                // this handler again.
                WebPage.webview.Navigated -= WebPage_webviewNavigated;
                await Application.Current.MainPage.Navigation.PopAsync();
                return;
            }
            else if (!uri.PathAndQuery.Contains("signin"))
            {
                // Copies the browser's session cookies into dc, so its requests run as the
                // signed-in user.
                string cook = GatherUtility.GetCookie(WebPage, "https://www.ancestry.com");
                dc.SetCookies(cook);
                WebPage.webview.Navigated -= WebPage_webviewNavigated;
                await Application.Current.MainPage.Navigation.PopAsync();
            }
            else
            {
                return;
            }

            try
            {
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Login successful. Gathering profiles...";
                labelStatus.TextColor = CommonFields.GreenTextColor;

                // Yields so the status text can render before the profile request starts.
                await Task.Yield();

                // A new CancellationToken can never be canceled, so the Cancel button does not
                // stop profile gathering.
                await dc.GatherProfiles(new CancellationToken());

                // UpdateProfiles already builds profileList and the picker items; the lines below
                // rebuild them the same way from dc.pil.
                UpdateProfiles();

                profileList = dc.pil.OrderBy(x => x.name).ToList();

                List<String> names = new List<string>();
                foreach (ProfileItem pi in profileList)
                {
                    names.Add(pi.name);
                }

                comboProfile.ItemsSource = names;
                // Selecting the first name makes it the default profile for every action that
                // reads comboProfile.SelectedIndex.
                comboProfile.SelectedIndex = 0;

                labelStatus.FormattedText = "You are logged into Ancestry.";

                await Task.Yield();

                Buttons_On();

                // _hidden starts false, so the first call after login hides the login area and
                // turns the collapse button 180 degrees.
                await ToggleLogin();

                await Task.Yield();
            }
            catch (Exception ex)
            {
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Problem accessing Ancestry. Please retry later.";
                labelStatus.TextColor = CommonFields.RedTextColor;
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "AncestryDebug.txt"), true))
                {
                    sw.WriteLine("Error logging in (web login) — " + ex.Message + " / " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Rebuilds profileList and the picker from dc.pil and enables the actions. Any exception,
        /// such as dc being null, only shows the red retry message.
        /// </summary>
        public void UpdateProfiles()
        {
            try
            {
                profileList = dc.pil.OrderBy(x => x.name).ToList();

                List<String> names = new List<string>();
                foreach (ProfileItem pi in profileList)
                {
                    names.Add(pi.name);
                }

                comboProfile.ItemsSource = names;
                comboProfile.SelectedIndex = 0;

                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "You are logged into Ancestry.";
                labelStatus.TextColor = CommonFields.GreenTextColor;
                Buttons_On();
            }
            catch
            {
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Problem accessing Ancestry. Please retry later.";
                labelStatus.TextColor = CommonFields.RedTextColor;
            }
        }

        /// <summary>
        /// Puts the page into its busy state: actions and resets are disabled, Cancel is enabled
        /// and the progress bar is shown.
        /// </summary>
        private void Buttons_Off()
        {
            gridStatus.IsVisible = true;

            buttonGatherMatches.IsEnabled = false;
            buttonRunReport.IsEnabled = false;
            buttonCancel.IsEnabled = true;
            DNAProgressBar.IsVisible = true;
            DNAProgressBar.ProgressColor = CommonFields.GreenFillColor;
            buttonResetSegmentInfo.IsEnabled = false;
            buttonResetICW.IsEnabled = false;
            buttonResetEthnicity.IsEnabled = false;
            buttonResetTree.IsEnabled = false;
            buttonSyncToGF.IsEnabled = false;
        }

        /// <summary>
        /// Reverses Buttons_Off and hides the time-remaining label and the progress bar.
        /// </summary>
        private void Buttons_On()
        {
            gridStatus.IsVisible = true;

            buttonGatherMatches.IsEnabled = true;
            buttonRunReport.IsEnabled = true;
            buttonCancel.IsEnabled = false;
            labelRemaining.IsVisible = false;
            DNAProgressBar.IsVisible = false;
            buttonResetSegmentInfo.IsEnabled = true;
            buttonResetICW.IsEnabled = true;
            buttonResetEthnicity.IsEnabled = true;
            buttonResetTree.IsEnabled = true;
            // Sync stays disabled unless a GF token is stored in AppSettings.Token.
            if (!String.IsNullOrEmpty(AppSettings.Token)) buttonSyncToGF.IsEnabled = true;
        }

        /// <summary>
        /// Gathers matches for the selected profile with the chosen extras and cM range. If the
        /// auto-report switch is on, it runs the reports afterwards.
        /// </summary>
        private async void Matches_Clicked(object sender, EventArgs args)
        {
            Buttons_Off();

            labelStatus.FormattedText = "Gathering Ancestry data...";
            labelStatus.TextColor = CommonFields.GreenTextColor;
            await Task.Yield();
            try
            {
                // decimal.TryParse sets its out value to 0 on failure, so bad text reads as 0.
                decimal mincM = 0, maxcM;

                DateTime startTime = DateTime.UtcNow;
                DateTime lastTimeOne = DateTime.UtcNow;
                DateTime lastTimeTen = DateTime.UtcNow;

                int prevOne = 1;
                int prevTen = 10;

                TimeSpan timeSpentOne = TimeSpan.FromSeconds(0);
                TimeSpan timeSpentTen = TimeSpan.FromSeconds(0);

                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                // The closure captures this run's source, so Cancel_Clicked cancels only this run.
                _cancelWork = () => cancellationTokenSource.Cancel();

                // Progress was built on the UI thread, so this callback runs there and can touch
                // the labels directly.
                var progressReport = new Progress<ProgressClass>(i =>
                {
                    float percComplete = i.percent;

                    labelStatus.FormattedText = $"{i.message} — {percComplete:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
                    // Percent arrives as 0 to 100, while the bar expects 0 to 1.
                    DNAProgressBar.Progress = percComplete / 100;

                    try
                    {
                        var timeSpent = DateTime.UtcNow - startTime;
                        // Starts from the average rate so far. At 10% after 20 s, est = 20 / 10 ×
                        // 90 = 180 s. At 0% the division gives infinity.
                        var est = (timeSpent.TotalSeconds / percComplete) * (100 - percComplete);

                        if (percComplete > 1)
                        {
                            // Measures the last whole-percent step only when the integer percent
                            // has moved past the previous one.
                            if ((int)percComplete > prevOne)
                            {
                                timeSpentOne = DateTime.UtcNow - lastTimeOne;
                                lastTimeOne = DateTime.UtcNow;
                            }
                            // Averages with 100 times the last one-percent step. With est 180 s
                            // and a 2 s step, (180 + 200) / 2 = 190 s.
                            est += timeSpentOne.TotalSeconds * 100;
                            est /= 2;
                            prevOne = (int)percComplete;
                        }

                        if (percComplete > 10)
                        {
                            // Compares tens digits, so the ten-percent step is timed only when,
                            // say, 19% moves to 20%.
                            if ((int)percComplete / 10 > prevTen / 10)
                            {
                                timeSpentTen = DateTime.UtcNow - lastTimeTen;
                                lastTimeTen = DateTime.UtcNow;
                            }
                            // Averages again with 10 times the last ten-percent step, giving more
                            // weight to recent speed.
                            est += timeSpentTen.TotalSeconds * 10;
                            est /= 2;
                            prevTen = (int)percComplete;
                        }

                        // If still at the start, or reach a point that's too close to the end, skip updating the ETC
                        if (!Double.IsInfinity(est))
                        {
                            // FromSeconds throws for NaN or out-of-range values; the empty catch
                            // below then just skips this update.
                            TimeSpan tsEst = TimeSpan.FromSeconds(est);
                            // Days are shown only when the estimate reaches a full day.
                            if (tsEst.Days > 0) labelRemaining.FormattedText = $"Time remaining is {tsEst:d\\.hh\\:mm\\:ss}.";
                            else labelRemaining.FormattedText = $"Time remaining is {tsEst:hh\\:mm\\:ss}.";
                            labelRemaining.IsVisible = true;
                        }
                    } 
                    catch 
                    { }
                });

                CancellationToken token = cancellationTokenSource.Token;

                // Reads the profile by picker index; an empty profileList makes this throw, and
                // the general catch logs it.
                ProfileItem pi = profileList[comboProfile.SelectedIndex];

                // Copies the switches onto dc, which reads them while gathering.
                dc.RunChromo = SwitchSegmentInfo.IsToggled;
                dc.RunICW = SwitchICW.IsToggled;
                dc.RunTree = SwitchTree.IsToggled;
                dc.RunEthnicity = SwitchEthnicity.IsToggled;

                decimal.TryParse(txtMin.Text, out mincM);
                dc.mincM = mincM;
                decimal.TryParse(txtMax.Text, out maxcM);
                // A max of 0, whether typed or left by a failed parse, becomes 99999.
                if (maxcM == 0) maxcM = 99999;
                dc.maxcM = maxcM;

                // A reversed range is swapped on dc: min 50, max 20 becomes 20 to 50.
                if (dc.mincM > dc.maxcM)
                {
                    decimal tmp = dc.mincM;
                    dc.mincM = dc.maxcM;
                    dc.maxcM = tmp;
                }

                await DoMatchWork(pi.guid, token, progressReport);
                await Task.Yield();
            }
            catch (OperationCanceledException)
            {
                // Reached when the token is canceled inside DoMatchWork.
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Canceled gathering Ancestry data.";
                labelStatus.TextColor = CommonFields.RedTextColor;
                Buttons_On();
                await Task.Yield();
                return;
            }
            catch (Exception ex)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "AncestryDebug.txt"), true))
                {
                    sw.WriteLine("Error gathering Ancestry data — " + ex.Message);
                }
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = "Error gathering Ancestry data.";
                labelStatus.TextColor = CommonFields.RedTextColor;
                // Keeps the error visible for 15 s with the buttons still disabled.
                await Task.Delay(15000);
                Buttons_On();
                await Task.Yield();
                return;
            }
            finally
            {
                // Runs after each outcome, including the early returns in the catch blocks, so a
                // later Cancel click cannot reach this finished run.
                _cancelWork = null;
            }

            gridStatus.IsVisible = true;
            labelStatus.FormattedText = "Finished gathering Ancestry data.";
            labelStatus.TextColor = CommonFields.GreenTextColor;
            Buttons_On();
            await Task.Yield();

            // The report runs with the same picker selection and cM inputs as the gather that just
            // finished.
            if (SwitchAutoReport.IsToggled)
            {
               await RunReport();
            }
        }


        /// <summary>
        /// Asks for confirmation, then syncs the selected kit's matches to GF using the stored
        /// token. ICW data is included when the ICW switch is on.
        /// </summary>
        private async void GFSync_Clicked(object sender, EventArgs args)
        {
            labelStatus.TextColor = CommonFields.GreenTextColor;

            // The question mentions ICW only when the ICW switch is on.
            bool shouldGather = await DisplayAlert("Sync to GF", "Sync Matches" + (SwitchICW.IsToggled ? "/ICW" : "") + " for this kit?", "Yes", "No");
            if (shouldGather)
            {
                Buttons_Off();

                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () => cancellationTokenSource.Cancel();

                var progressReportGF = new Progress<ProgressClass>(i =>
                {
                    float percComplete = i.percent;
                    gridStatus.IsVisible = true;
                    labelStatus.FormattedText = $"Syncing to GF {i.message} — {percComplete:N1}% complete ({i.cnt} of {i.tot})";
                    DNAProgressBar.Progress = percComplete / 100;
                });

                try
                {
                    CancellationToken token = cancellationTokenSource.Token;

                    ProfileItem pi = profileList[comboProfile.SelectedIndex];
                    decimal mincM = 0, maxcM;

                    decimal.TryParse(txtMin.Text, out mincM);
                    dc.mincM = mincM;
                    decimal.TryParse(txtMax.Text, out maxcM);
                    if (maxcM == 0) maxcM = 99999;
                    
                    // Passes the parsed range and the ICW switch directly as arguments, along with
                    // the token from AppSettings.
                    await DoGFSyncWork(pi.guid, AppSettings.Token, token, progressReportGF, mincM, maxcM, SwitchICW.IsToggled);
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
        
        private async void Report_Clicked(object sender, EventArgs args)
        {
            await RunReport();
        }

        /// <summary>
        /// Runs the reports for the selected profile. It follows the same busy, cancel and progress
        /// pattern as gathering, so it can be awaited after a gather or from ReportCommand.
        /// </summary>
        private async Task RunReport()
        {
            Buttons_Off();
            await Task.Yield();

            try
            {
                decimal mincM = 0, maxcM;

                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                _cancelWork = () => cancellationTokenSource.Cancel();
                CancellationToken token = cancellationTokenSource.Token;

                // Reads the profile at the current picker index; an empty profileList throws here
                // and the general catch handles it.
                ProfileItem pi = profileList[comboProfile.SelectedIndex];

                dc.RunICW = SwitchICW.IsToggled;
                dc.RunTree = SwitchTree.IsToggled;
                dc.RunEthnicity = SwitchEthnicity.IsToggled;

                decimal.TryParse(txtMin.Text, out mincM);
                dc.mincM = mincM;
                decimal.TryParse(txtMax.Text, out maxcM);
                if (maxcM == 0) maxcM = 99999;
                dc.maxcM = maxcM;

                if (dc.mincM > dc.maxcM)
                {
                    decimal tmp = dc.mincM;
                    dc.mincM = dc.maxcM;
                    dc.maxcM = tmp;
                }

                labelStatus.FormattedText = "Running reports...";
                labelStatus.TextColor = CommonFields.GreenTextColor;
                await Task.Yield();

                var progressReport = new Progress<ProgressClass>(i =>
                {
                    float percComplete = i.percent;
                    gridStatus.IsVisible = true;
                    labelStatus.FormattedText = $"Running report {i.message} — {percComplete:N1}% complete ({i.cnt} of {i.tot})";
                    DNAProgressBar.Progress = percComplete / 100;
                });

                // Passes the local min and max and the current filter; an empty filter covers all
                // kits.
                await DoReportWork(pi.guid, token, progressReport, pi.name, mincM, maxcM, filter);
                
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
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "AncestryDebug.txt"), true))
                {
                    sw.WriteLine("Error running reports — " + ex.Message);
                }
                await Task.Yield();
                gridStatus.IsVisible = true;
                // Shows the exception message itself, not a fixed error text.
                labelStatus.FormattedText = ex.Message;
                labelStatus.TextColor = CommonFields.RedTextColor;
                // Holds the error visible for 15 s before the buttons come back.
                await Task.Delay(15000);
                Buttons_On();
                await Task.Yield();
                return;
            }
            finally
            {
                _cancelWork = null;
            }

            gridStatus.IsVisible = true;
            labelStatus.FormattedText = "Finished creating Ancestry reports.";
            labelStatus.TextColor = CommonFields.GreenTextColor;
            Buttons_On();
            await Task.Yield();
        }

        private async Task DoMatchWork(String guid, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            await dc.GatherMatches(guid, token, progressReport);
        }

        private async Task DoReportWork (String guid, CancellationToken token, IProgress<ProgressClass> progressReport, string name, decimal mincM, decimal maxcM, string filter = null)

        {
            await dc.RunReports(guid, token, progressReport, name, mincM, maxcM, filter);
        }

        private async Task DoGFSyncWork(String guid, String gfToken, CancellationToken token, IProgress<ProgressClass> progressReport, decimal mincM, decimal maxcM, bool includeICW)
        {
            await dc.SyncToGF(guid, gfToken, token, progressReport, mincM, maxcM, includeICW);
        }

        /// <summary>
        /// Cancels whatever action last stored its cancel delegate; when none is running, nothing
        /// happens.
        /// </summary>
        private void Cancel_Clicked(object sender, EventArgs args)
        {
            _cancelWork?.Invoke();
        }

        /// <summary>
        /// The clicked button's ClassId tells dc.Reset which gathered data to reset for the
        /// selected profile. Errors only show their message.
        /// </summary>
        private async void Reset_Clicked(object sender, EventArgs args)
        {
            try
            {
                Button button = (Button)sender;
                ProfileItem pi = profileList[comboProfile.SelectedIndex];

                await dc.Reset(pi.guid, button.ClassId);
            }
            catch (Exception ex)
            {
                gridStatus.IsVisible = true;
                labelStatus.FormattedText = ex.Message;
                labelStatus.TextColor = CommonFields.RedTextColor;
            }
        }

        /// <summary>
        /// Shows or hides the login area.
        /// </summary>
        private async void CollapseBtn_Clicked(object sender, EventArgs e)
        {
            await ToggleLogin();
        }

        public ICommand GatherCommand => new Command(e =>
        {
            var item = e as KitStat;
        });

        /// <summary>
        /// Tap targets next to each switch flip it; the change raises the switch's Toggled event
        /// like a direct toggle.
        /// </summary>
        void TPSwitchSegmentInfo(System.Object sender, System.EventArgs e)
        {
            SwitchSegmentInfo.IsToggled = !SwitchSegmentInfo.IsToggled;
        }

        void TPSwitchICW(System.Object sender, System.EventArgs e)
        {
            SwitchICW.IsToggled = !SwitchICW.IsToggled;
        }

        void TPSwitchTrees(System.Object sender, System.EventArgs e)
        {
            SwitchTree.IsToggled = !SwitchTree.IsToggled;
        }
  
        void TPSwitchEthnicity(System.Object sender, System.EventArgs e)
        {
            SwitchEthnicity.IsToggled = !SwitchEthnicity.IsToggled;
        }

        /// <summary>
        /// The getter builds a new Command each time it is read. The command runs the full report
        /// path restricted to the tapped kit.
        /// </summary>
        public ICommand ReportCommand => new Command(async (e) =>
        {
            var item = e as KitStat;

            // Set filter for single kit report
            filter = item.name;

            // Run the report
            await RunReport();

            // Reset filter back to null for normal processing
            filter = string.Empty;

        });

        /// <summary>
        /// Flips the login area's visibility and turns the collapse button over 150 ms to match: 0
        /// degrees when shown, 180 when hidden.
        /// </summary>
        async Task ToggleLogin()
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
        /// Each of these handlers saves one switch to AppSettings, so the constructor restores it
        /// next time.
        /// </summary>
        private void SwitchAutoReport_Toggled(object sender, ToggledEventArgs e)
        {
            AppSettings.AAutoReport = SwitchAutoReport.IsToggled;
        }

        private void SwitchSegmentInfo_Toggled(object sender, ToggledEventArgs e)
        {
            AppSettings.AGatherSegmentInfo = SwitchSegmentInfo.IsToggled;
        }

        private void SwitchICW_Toggled(object sender, ToggledEventArgs e)
        {
            AppSettings.AGatherICW = SwitchICW.IsToggled;
        }

        private void SwitchTree_Toggled(object sender, ToggledEventArgs e)
        {
            AppSettings.AGatherTree = SwitchTree.IsToggled;
        }

        private void SwitchEthnicity_Toggled(object sender, ToggledEventArgs e)
        {
            AppSettings.AGatherEthnicity = SwitchEthnicity.IsToggled;
        }
    }
}
