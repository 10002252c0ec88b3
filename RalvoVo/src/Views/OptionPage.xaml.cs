/*
 * Login page that checks the entered credentials against a subscription server, stores the
 * resulting level, token and remembered credentials in AppSettings, and opens HomePage on success.
 * Page_Appearing and the login button both lead to Login, which calls Subscribed; Subscribed posts
 * the credentials as JSON through PostAsJsonAsync and maps the reply to a status string that
 * decides queue sizes and whether scheduling runs. For the status Angel, Login starts a
 * BackgroundWorker whose loop wakes about every half hour, reads saved schedules from the
 * database, records a history row for each schedule due that minute and queues a gather on the
 * matching company factory. Login builds the five DGCQueueing factories before starting that
 * worker, and Dispose cancels it.
 */
using RalvoVo.Utilities;
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Application = Xamarin.Forms.Application;
using System.Threading.Tasks;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Reflection;
using RalvoVo.CustomViews;
using DatabaseCore;
using System.Linq;
using System.Threading;
using System.Dynamic;
using DNAParse;
using System.ComponentModel;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OptionPage : ContentPage, IDisposable
    {
        /// <summary>
        /// Copied from the entry fields at the start of each Login and passed to Subscribed.
        /// </summary>
        private string username, password;
        /// <summary>
        /// Set on the first appearance; later appearances only reset the status text and, without
        /// RememberMe, the fields, and never log in automatically.
        /// </summary>
        private bool IsAlreadyLoaded;

        /// <summary>
        /// Runs the schedule loop; Login swaps in a fresh worker before each attempt and starts it
        /// only for the Angel level, and Dispose cancels it and sets it to null.
        /// </summary>
        private BackgroundWorker schedulesWorker;
        #region subscription classes

        /// <summary>
        /// Token from the last authentication reply, empty when the reply has none; Login copies it
        /// to AppSettings.Token for subscribing levels.
        /// </summary>
        public string Token = string.Empty;

        private string MacVersion = string.Empty;

        /// <summary>
        /// Exception message and stack trace from the last failed Subscribed call, shown by Login
        /// when the status is Error.
        /// </summary>
        private string ServerError = string.Empty;

        #endregion

        /// <summary>
        /// Builds the worker, pre-fills remembered credentials, clears any stored token and
        /// subscribes to Appearing, where the first automatic login can happen.
        /// </summary>
        public OptionPage()
        {
            InitializeComponent();
            schedulesWorker = new BackgroundWorker();
            schedulesWorker.WorkerSupportsCancellation = true;
            // DoWork handlers are synchronous, so the async loop is blocked on with Wait; the
            // worker thread stays occupied until the loop sees CancellationPending or throws.
            schedulesWorker.DoWork += (s, e) => SchedulesWorker_DoWork(s, e).Wait();

            try
            {
                // With RememberMe set, the stored credentials fill the fields so Page_Appearing
                // can log in without input.
                if (AppSettings.RememberMe)
                {
                    UserName.Text = AppSettings.DGUser;
                    Password.Text = AppSettings.DGPass;
                    SwitchRemember.IsToggled = true;
                    btnLogin.Focus();
                }

                // Clearing here means no token is available until a Login reply provides one.
                AppSettings.Token = string.Empty;
            }
            catch { }

            // The entry assembly's version is shown on the page and is also sent by Subscribed as
            // ClientVersion.
            var version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            labelStatus.FormattedText =
                    "Please enter your AlnoTro login details.";
            labelHeader.Text = "AlnoTro";
            versionHeader.Text = "Client Version " + version;

            Appearing += Page_Appearing;
        }

        /// <summary>
        /// CancelAsync only raises CancellationPending; a running loop stops at its next check,
        /// which may come one full sleep later.
        /// </summary>
        public void Dispose()
        {
            if (schedulesWorker != null)
            {
                schedulesWorker.CancelAsync();
                schedulesWorker.Dispose();
                schedulesWorker = null;
            }
        }

        /// <summary>
        /// An async void event handler; exceptions from Login are caught inside Login.
        /// </summary>
        private async void Page_Appearing(object sender, EventArgs e)
        {
            if (IsAlreadyLoaded)
            {
                labelStatus.FormattedText =
                    "Please enter your AlnoTro login details.";
                if (!AppSettings.RememberMe)
                {
                    UserName.Text = string.Empty;
                    Password.Text = string.Empty;
                }
                return;
            }

            IsAlreadyLoaded = true;
            // Auto-login happens once, only when both fields hold text and RememberMe is on; an
            // empty user name just gets focus.
            if (UserName.Text == string.Empty) UserName.Focus();
            else
                if ((Password.Text != string.Empty) && AppSettings.RememberMe)
                    await Login();
        }

        private async void Login_Clicked(object sender, EventArgs args)
        {
            await Login();
        }

        /// <summary>
        /// The demo pair skips the server; otherwise the fields must pass
        /// CommonUtility.IsUserAndPasswordValid before Subscribed is called. The demo and
        /// invalid-input paths return inside the try, so AppSettings.SaveSettings at the end runs
        /// only after a server answer or an exception.
        /// </summary>
        private async Task Login()
        {
            try
            {
                username = UserName.Text;
                password = Password.Text;
                AppSettings.UserLevel = string.Empty;
                // The fixed demo pair navigates straight to HomePage with level Demo and turns
                // RememberMe off, without contacting the server.
                if (username == "demo" && password == "demo")
                {
                    AppSettings.UserLevel = "Demo";
                    AppSettings.RememberMe = false;
                    await Application.Current.MainPage.Navigation.PushAsync(new HomePage(), false);
                    return;
                }
                else
                {
                    if (!CommonUtility.IsUserAndPasswordValid(username, password))
                    {
                        labelStatus.IsVisible = true;
                        labelStatus.FormattedText = "Please enter username and password";
                        labelStatus.TextColor = CommonFields.RedTextColor;
                        return;
                    }
                    // Replacing the worker before each attempt means a repeated login never calls
                    // RunWorkerAsync on a busy worker, which BackgroundWorker rejects with an
                    // exception.
                    if (schedulesWorker != null)
                    {
                        // the cancelled loop ends at its next pass; a new loop runs on a new worker
                        schedulesWorker.CancelAsync();
                        schedulesWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
                        schedulesWorker.DoWork += (s, e) => SchedulesWorker_DoWork(s, e).Wait();
                    }

                    // Subscribed runs synchronously, so this line waits for the full HTTP round
                    // trip before the page updates.
                    string status = Subscribed(username, password);
                    // Anon is cleared for any status other than Gold or Angel, including Invalid
                    // and Error; this code never sets it true.
                    if (status != "Gold" && status != "Angel")
                    {
                        AppSettings.Anon = false;
                    }
                    // The switch state decides whether the credentials are kept for the next start
                    // or wiped.
                    AppSettings.RememberMe = SwitchRemember.IsToggled;
                    if (SwitchRemember.IsToggled)
                    {
                        AppSettings.DGUser = UserName.Text;
                        AppSettings.DGPass = Password.Text;
                    }
                    else
                    {
                        AppSettings.DGUser = string.Empty;
                        AppSettings.DGPass = string.Empty;
                    }
                    // Subscriber, Angel and Gold all get the token and fresh queue factories; only
                    // Angel also gets scheduling and the background loop.
                    if (status == "Subscriber" || status == "Angel" || status == "Gold")
                    {
                        labelStatus.IsVisible = true;
                        labelStatus.FormattedText = "You are " + Util.ChooseIndefiniteArticle(status) + " " + status + ".";
                        labelStatus.TextColor = CommonFields.GreenTextColor;
                        AppSettings.Token = Token;

                        if (status == "Angel")
                        {
                            // CanSchedule is set true here and is not reset for other levels in
                            // this code.
                            AppSettings.CanSchedule = true;

                            // Angels can have 100 pending
                            AppSettings.MaxQueue = 100;
                        }
                        else
                        {
                            AppSettings.MaxQueue = 1;
                        }

                        // Each factory gets the same limit, 100 for Angel and 1 otherwise; the
                        // schedule loop below pushes work to two of the five.
                        DGCQueueing.AFactory = new DGCFactory(AppSettings.MaxQueue);
                        DGCQueueing.MFactory = new DGCFactory(AppSettings.MaxQueue);
                        DGCQueueing.TFactory = new DGCFactory(AppSettings.MaxQueue);
                        DGCQueueing.FFactory = new DGCFactory(AppSettings.MaxQueue);
                        DGCQueueing.GFactory = new DGCFactory(AppSettings.MaxQueue);
                        // Uses the fresh worker created above, so schedules are checked from this
                        // login until the next login or Dispose cancels it.
                        if (status == "Angel") schedulesWorker.RunWorkerAsync();
                        
                        await Application.Current.MainPage.Navigation.PushAsync(new HomePage(), false);
                    }
                    else if (status == "User")
                    {
                        labelStatus.IsVisible = true;
                        labelStatus.FormattedText =
                        "You need to be a Paid Subscriber." +
                        "Login to AlnoTro, choose Member / Subscriber and subscribe.";
                        labelStatus.TextColor = CommonFields.RedTextColor;

                        // The 5-second delay keeps the message on screen before Login sets
                        // UserLevel and saves settings.
                        await Task.Delay(5000);
                    }
                    else if (status == "Invalid")
                    {
                        labelStatus.IsVisible = true;
                        labelStatus.FormattedText =
                        "Your username or password is incorrect" +
                        ". Status - " + status;
                        labelStatus.TextColor = CommonFields.RedTextColor;

                        await Task.Delay(5000);
                    }
                    else if (status == "Error")
                    {
                        labelStatus.IsVisible = true;
                        // Only this branch shows ServerError, which Subscribed fills in its catch.
                        labelStatus.FormattedText = "There is an error connecting to AlnoTro. Please check your internet connection and try again later. - " + ServerError;
                        labelStatus.TextColor = CommonFields.RedTextColor;
                    }
                    else
                    {
                        // Any other Level string from the server lands here and is shown as
                        // received.
                        labelStatus.IsVisible = true;
                        labelStatus.FormattedText =
                        "There was a problem accessing the AlnoTro servers - " + status;
                        labelStatus.TextColor = CommonFields.RedTextColor;

                        await Task.Delay(5000);
                    }
                    // UserLevel keeps whatever status came back, including Invalid or Error, after
                    // the delays above.
                    AppSettings.UserLevel = status;
                }

            }
            catch (Exception ex)
            {
                labelStatus.IsVisible = true;
                labelStatus.FormattedText = ex.Message;
                labelStatus.TextColor = CommonFields.GreenTextColor;
            }
            AppSettings.SaveSettings();
        }

        /// <summary>
        /// Each pass opens the database named in the current settings, so folder or name changes
        /// take effect on the next pass, then checks every schedule against the current minute and
        /// sleeps until the next half-hour mark.
        /// </summary>
        private async Task SchedulesWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            CancellationToken token = new CancellationToken();
            BackgroundWorker worker = (BackgroundWorker)sender;

            // CancellationPending is checked once per pass, before the database work, so
            // cancellation waits out the current sleep.
            while (!worker.CancellationPending)
            {
                // Checking for scheduled gathers
                DateTime curMin;
                DBManager dbM = new DBManager();

                string dbName = AppSettings.DBName;
                string saveFolder = AppSettings.DBFolder;

                dbM.ExportDir = saveFolder;
                await dbM.InitDB(dbName, false);
                curMin = DateTime.Now;
                // Drops the seconds, e.g. 14:07:42 becomes 14:07, so the run-time comparison below
                // works per minute.
                curMin = curMin.Subtract(TimeSpan.FromSeconds(DateTime.Now.Second));
                var schedules = await dbM.LoadSchedules();
                foreach (var sched in schedules)
                {
                    token.ThrowIfCancellationRequested();
                    // Daily matches every day; Weekly matches when recurValue equals the culture's
                    // full day name such as Tuesday; Monthly matches when recurValue is the day of
                    // the month without a leading zero, e.g. "5" on the 5th.
                    if (sched.recurType == "Daily" ||
                        (sched.recurType == "Weekly" && sched.recurValue == curMin.ToString("dddd")) ||
                        (sched.recurType == "Monthly" && sched.recurValue == DateTime.Today.Day.ToString()))
                    {
                        // runTime must equal the minute in "h:mm tt" form, e.g. "2:00 PM" in
                        // en-US; since later passes wake near a half-hour mark, times ending in
                        // :00 or :30 are the ones normally hit after the first pass.
                        if (sched.runTime == curMin.ToString("h:mm tt"))
                        {
                            // queue the gather and record in table

                            Gather_History h = new Gather_History();
                            // The history row copies the schedule's options and uses curMin as the
                            // request time; h.Id is read after the insert for the queue item.
                            h.company = sched.company;
                            h.gatherChromo = sched.gatherChromo;
                            h.gatherICW = sched.gatherICW;
                            h.gatherTree = sched.gatherTree;
                            h.kitDescription = sched.kitDescription;
                            h.kitIdentifier = sched.kitIdentifier;
                            h.minCM = (decimal)sched.minCM;
                            h.maxCM = (decimal)sched.maxCM;
                            h.requestDate = curMin;
                            h.userID = sched.userID;
                            await dbM.InsertGatherHistory(h);

                            // Looks up a stored login by company and schedule user; when none
                            // matches, credential is null and Login receives null username and
                            // password.
                            DNA_Credential credential = AppSettings.Credentials.Where(x => x.Company == sched.company && x.Username == sched.userID).FirstOrDefault();
                            // Progress reports from the gather are discarded.
                            var progressReport = new Progress<ProgressClass>((i) => { });
                            // Only the first two cases queue a gather; the third case and any
                            // unlisted company leave just the inserted history row.
                            switch (sched.company)
                            {
                                case "Ancestry":
                                    {
                                        // push desc to Factory
                                        DGCQueueing.AFactory.PushDescription(new DGCQueueItem() { GatherHistoryID = h.Id });

                                        // The lambda captures h, dbM and credential from this
                                        // pass; it sets startDate when the factory runs it, then
                                        // finalizes the row with endDate whether or not login
                                        // succeeded.
                                        await DGCQueueing.AFactory.StartNew(async () =>
                                        {
                                            // start collecting from desc in Factory
                                            h.startDate = DateTime.Now;
                                            await dbM.UpdateGatherHistory(h);

                                            GatherAncestry dc = new GatherAncestry(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);

                                            bool valid = await dc.Login(credential?.Username, credential?.Password, token);
                                            if (valid)
                                            {
                                                // Gather options come from the schedule; flags are
                                                // only switched on here, otherwise left as the class
                                                // sets them.
                                                dc.mincM = (decimal)sched.minCM;
                                                dc.maxcM = (decimal)sched.maxCM;
                                                if (sched.gatherICW) dc.RunICW = true;
                                                if (sched.gatherTree) dc.RunTree = true;

                                                await dc.GatherMatches(sched.kitIdentifier, token, progressReport);
                                            }
                                            h.endDate = DateTime.Now;
                                            await dbM.FinalizeGatherHistory(h);

                                            DGCQueueing.AFactory.PopDescription(); // release Factory for next desc
                                        });
                                        break;
                                    }
                                case "MyHeritage":
                                    {
                                        // push desc to Factory
                                        DGCQueueing.MFactory.PushDescription(new DGCQueueItem() { GatherHistoryID = h.Id });

                                        await DGCQueueing.MFactory.StartNew(async () =>
                                        {
                                            // start collecting from desc in Factory
                                            h.startDate = DateTime.Now;
                                            await dbM.UpdateGatherHistory(h);

                                            GatherMH dc = new GatherMH(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);

                                            bool valid = await dc.Login(credential?.Username, credential?.Password, token);
                                            if (valid)
                                            {
                                                dc.mincM = (decimal)sched.minCM;
                                                dc.maxcM = (decimal)sched.maxCM;
                                                // This branch also has chromosome data, and ICW
                                                // additionally turns on RunTriag.
                                                if (sched.gatherChromo) dc.RunChromo = true;
                                                if (sched.gatherICW)
                                                {
                                                    dc.RunICW = true;
                                                    dc.RunTriag = true;
                                                }
                                                if (sched.gatherTree) dc.RunTree = true;

                                                await dc.GatherMatches(sched.kitIdentifier, token, progressReport);
                                            }
                                            h.endDate = DateTime.Now;
                                            await dbM.FinalizeGatherHistory(h);

                                            DGCQueueing.MFactory.PopDescription();  // release Factory for next desc
                                        });
                                        break;
                                    }
                                case "GEDmatch":
                                    break;
                            }
                        }
                    }
                }

                // Example: curMin 14:47 gives min 17 and 30 - 17 = 13, so next30 is 15:00; 14:12
                // gives 14:30; 14:30 gives min 30, remainder 0, and 15:00. The added amount is
                // always 1 to 30 minutes.
                int min = curMin.Minute;
                if (min > 30) min -= 30;
                DateTime next30 = curMin.AddMinutes(30 - (min % 30));
                if (next30 == curMin)
                    next30 = next30.AddMinutes(30);     // if next30 IS curMin (we were delayed), skip another 30 min
                // Measured from the real time, not curMin, so time spent in the pass comes off the
                // wait.
                double sleepTime = next30.Subtract(DateTime.Now).TotalMilliseconds;
                // Clamped at zero in case the pass ran past the target; the int cast holds because
                // the wait is at most 30 minutes.
                await Task.Delay((int)Math.Max(0, sleepTime));
            }
        }

        /// <summary>
        /// Every keystroke stores the folder; the schedule loop reads it on its next pass.
        /// </summary>
        private void Folder_Changed(object sender, TextChangedEventArgs e)
        {
            AppSettings.DBFolder = e.NewTextValue;
            Preferences.SaveSettings();
        }

        /// <summary>
        /// Every keystroke stores the database name; the schedule loop reads it on its next pass.
        /// </summary>
        private void DB_Changed(object sender, TextChangedEventArgs e)
        {
            AppSettings.DBName = e.NewTextValue;
            Preferences.SaveSettings();
        }

        /// <summary>
        /// The catch covers a browser launch failure by showing the label and entry instead of the
        /// button.
        /// </summary>
        private async void Recover_Clicked(object sender, EventArgs args)
        {
            try
            {
                // recover password
                await OpenBrowser(new Uri("https://www.alnotro.example/recover-password.aspx"));
            }
            catch
            {
                // some people report that the Button.IsVisible() = false does not work
                // in this eventuality Label and Entry are used instead
                // they are hidden until needed because an Entry with dummy text
                // is actually visible by default
                btnRecover.IsVisible = false;
                lblRecover.IsVisible = true;
                txtRecover.IsVisible = true;
            }
        }
        private async void Password_Clicked(object sender, EventArgs args)
        {
            try
            {
                // change password
                await OpenBrowser(new Uri("https://www.alnotro.example/Members/ChangePassword.aspx"));
            }
            catch
            {
                // some people report that the Button.IsVisible() = false does not work
                // in this eventuality Label and Entry are used instead
                // they are hidden until needed because an Entry with dummy text
                // is actually visible by default
                btnPassword.IsVisible = false;
                lblPassword.IsVisible = true;
                txtPassword.IsVisible = true;
            }
        }

        /// <summary>
        /// A new Command is built on each read; the parameter must be an absolute URL or the Uri
        /// constructor throws, and the launch task is not awaited.
        /// </summary>
        public ICommand ClickCommand
        {
            get
            {
                return new Command<string>((url) =>
                {
                    Launcher.OpenAsync(new Uri(url));
                });
            }
        }

        /// <summary>
        /// SystemPreferred lets the platform choose an in-app browser where it can; exceptions pass
        /// to the callers' catch blocks.
        /// </summary>
        public async Task OpenBrowser(Uri uri)
        {
            await Browser.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
        }

        /// <summary>
        /// Maps the reply to a status: the message "Invalid login" gives Invalid; otherwise a
        /// non-null Level is returned as is; with no Level, an empty Message gives Invalid and any
        /// other message leaves the default Error. Any exception, including a failed request or bad
        /// JSON, gives Error and fills ServerError.
        /// </summary>
        public string Subscribed(string UserName, string Password)
        {
            string rt = "Error";
            try
            {
                // use the API via a dynamic post to validate the username and credentials. The API is on the subscriber server
                dynamic data = new ExpandoObject();
                data.UserName = UserName;
                data.Password = Password;
                data.ClientSource = "Client";
                data.ClientOS = AppSettings.OS;
                data.ClientVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
                var response = PostAsJsonAsync(Genetic.Family.CLM3D.Sites.Url(@"https://subscriber-auth.example/Auth/Authenticate"), data);
                // Token is read in its own try so a reply without a usable token still yields a
                // status; AppSettings.Token is overwritten on every call, even with an empty
                // value.
                try { Token = response.Token; } catch { Token = string.Empty; }
                AppSettings.Token = Token;
                string message = response.Message;  // this is for Invalid login
                if (message == "Invalid login")
                {
                    rt = "Invalid";
                }
                else
                {
                    if (response.Level != null)
                    {
                        rt = response.Level;
                    }
                    else if (message == string.Empty)
                    {
                        rt = "Invalid";
                    }
                }
            }
            catch (Exception ex)
            {
                ServerError = ex.Message + "/" + ex.StackTrace;
                return ("Error");
            }
            return rt;
        }   // end of Subscribed function

        /// <summary>
        /// Blocks despite the name: it waits on PostAsync and reads the body through Result, then
        /// returns the parsed JSON as a dynamic JSON.NET object whose fields callers read by name.
        /// </summary>
        public static dynamic PostAsJsonAsync(string url, dynamic data)
        {
            // Sets the allowed protocols for the whole process, not just this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;  // had to upgrade security protocol
            var httpClient = new HttpClient();

            // Serializes the ExpandoObject as a JSON object of its members; the content type is
            // set explicitly to application/json.
            var json = new StringContent(JsonConvert.SerializeObject(data));
            json.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            var response = httpClient.PostAsync(url, json);
            response.Wait();
            // The body is read regardless of HTTP status, so an error reply still reaches the
            // deserializer.
            string apiResponse = response.Result.Content.ReadAsStringAsync().Result;

            return JsonConvert.DeserializeObject<dynamic>(apiResponse);
        }

        /// <summary>
        /// Posts an ASCII-encoded body with the given method to the fixed URL, optionally adding a
        /// bearer Authorization header, and returns the raw response text; on any failure it
        /// returns the exception message instead, in the same string.
        /// </summary>
        public async Task<string> PostRequest(string serializeData, string method, string endPoint, string token = null, bool isHeader = false)
        {
            try
            {
                string requestUrl = "https://subscriber-auth.example/Auth/Authenticate";
                var request = (HttpWebRequest)WebRequest.Create(requestUrl);
                var data = Encoding.ASCII.GetBytes(serializeData);

                request.Method = method;
                request.ContentType = "application/json";
                // ContentLength is the byte count of the encoded body, matching what is written to
                // the request stream below.
                request.ContentLength = data.Length;

                if (isHeader)
                {
                    request.Headers.Add("Authorization", "bearer " + token);
                }
                using (var stream = await request.GetRequestStreamAsync())
                {
                    stream.Write(data, 0, data.Length);
                }

                var response = await request.GetResponseAsync();
                var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                return result;

            }
            catch (Exception exception)
            {
                return exception.Message;
            }
        }

    }
}
