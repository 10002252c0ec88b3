/*
 * Drives a macOS Xamarin.Forms page that signs the user into the MyHeritage website through an
 * embedded web view and hands the session cookies to dc. The page then gathers matches, runs
 * reports, syncs, resets parts of a kit and loads exported files for the profile chosen in
 * comboProfile. A successful login fills profileList and the picker in the same name order, so a
 * picker index always selects the matching ProfileItem. Gathering, reporting and syncing disable
 * the buttons with Buttons_Off, store a cancel action in _cancelWork for Cancel_Clicked, report
 * through a Progress callback on the UI thread and restore the buttons with Buttons_On. The gather
 * switches are loaded from AppSettings and written back whenever they are toggled.
 */
using AppKit;
using DatabaseCore;
using RalvoVo.Utilities;
using Foundation;
using Syncfusion.SfDataGrid.XForms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views.Gather
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class MyHeritageGatherPage : ContentPage
  {
    protected DNAParse.GatherMH dc;
    /// <summary>
    /// True while the login area is collapsed; ToggleLogin flips it only after the rotation
    /// animation finishes.
    /// </summary>
    private bool _hidden = false;
    /// <summary>
    /// Profiles sorted by name; the picker's items are built from this list in the same order, so
    /// comboProfile.SelectedIndex indexes straight into it.
    /// </summary>
    public List<ProfileItem> profileList;
    /// <summary>
    /// Set only while a gather, report, sync or file load runs, so Cancel_Clicked reaches the
    /// current operation's token; the finally blocks reset it to null.
    /// </summary>
    private Action _cancelWork = null;
    public string username = string.Empty;
    public string password = string.Empty;
    /// <summary>
    /// Bound through BindingContext = this; GatherStats clears and refills it rather than replacing
    /// it, so the bound list keeps the same collection.
    /// </summary>
    public ObservableCollection<DNAParse.KitStat> ks { get; set; }
    private string filter = string.Empty;
    private WebViewPage WebPage;
    /// <summary>
    /// Chooses the branch in WebPage_webviewNavigated: while true, landing on any login URL counts
    /// as a finished logout instead of a pending sign-in.
    /// </summary>
    private bool loggingOut = false;

    public MyHeritageGatherPage()
    {
      InitializeComponent();
      // The page is its own binding context, so the XAML can bind to ks, GatherCommand and
      // ReportCommand.
      this.BindingContext = this;
      Buttons_Off();
      // Buttons_Off enables Cancel and leaves Gather disabled, which fits a running job; with
      // nothing running yet, Cancel is switched off again here, and both wait for a login or a
      // file load.
      buttonGatherMatches.IsEnabled = false;
      buttonCancel.IsEnabled = false;
      SwitchAutoReport.IsToggled = AppSettings.MAutoReport;
      SwitchChromosome.IsToggled = AppSettings.MGatherChromosome;
      SwitchICW.IsToggled = AppSettings.MGatherICW;
      SwitchTriag.IsToggled = AppSettings.MGatherTriag;
      SwitchTree.IsToggled = AppSettings.MGatherTree;
      RefreshFolderStatus();
      ks = new ObservableCollection<DNAParse.KitStat>();
    }

    public async Task Init()
    {
      await Task.CompletedTask;
    }

    /// <summary>
    /// Has an event-handler signature and calls the base OnAppearing, then refreshes the folder
    /// text so a database folder or name changed elsewhere shows when the page appears.
    /// </summary>
    protected void OnAppearing(object sender, EventArgs args)
    {
      base.OnAppearing();
      RefreshFolderStatus();
    }

    private void RefreshFolderStatus()
    {
      lblFolder.Text = $"You are currently storing your data in '" + AppSettings.DBFolder + "' in database file '" + AppSettings.DBName + "'.";
    }

    private async void comboProfile_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Guards against selection changes before login, when dc is null, and against an index
      // outside profileList, such as -1 for no selection; setting SelectedIndex = 0 after login
      // runs this handler.
      if (dc != null && comboProfile.SelectedIndex >= 0 && comboProfile.SelectedIndex < profileList.Count)
      {
        ProfileItem pi = profileList[comboProfile.SelectedIndex];
        // The same "dnakit-" to "D-" rewrite is used in DoGFSyncWork, so the shown id matches what
        // is sent there; for example "dnakit-X1" is shown as "D-X1".
        textGMP.Text = pi.guid.Replace("dnakit-","D-");
        await GatherStats(pi.guid);
      }
    }

    private async Task GatherStats(string guid)
    {
      try
      {
        // Cleared before the await, so the old profile's rows disappear at once and a failed fetch
        // leaves the list empty.
        ks.Clear();
        List<DNAParse.KitStat> ksl = await dc.GatherStats(guid);
        foreach (DNAParse.KitStat ksi in ksl)
        {
          ks.Add(ksi);
        }
        lstStats.ItemsSource = ks;
      }
      catch (Exception ex)
      {
        // Failures only append a line to MHDebug.txt in the database folder (the second argument
        // true opens it for appending); nothing is shown on screen.
        using (var sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "MHDebug.txt"), true))
        {
          sw.WriteLine("Error gathering stats — " + ex.Message);
        }
      }
    }

    private void cMChanged(object sender, TextChangedEventArgs e)
    {
      // An emptied box is reset to "0". Setting Text raises this handler again with "0", which
      // parses, so the recursion stops after one step.
      if (string.IsNullOrEmpty(e.NewTextValue))
      {
        ((Entry)sender).Text = 0.ToString();
      }
      else
      {
        double x;
        // Any text that is not a valid double, such as "12a", is rejected by restoring the
        // previous text.
        if (!double.TryParse(e.NewTextValue, out x))
          ((Entry)sender).Text = e.OldTextValue;
      }
    }

    private async Task ToggleLogin()
    {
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

    async private void WebLogin_Clicked(object sender, EventArgs args)
    {
      // A fresh instance is made on every login, so state from an earlier session, including its
      // cookies, is not carried over.
      dc = new DNAParse.GatherMH(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);
      loggingOut = false;
      WebPage = new WebViewPage(new Uri("https://www.myheritage.com"));
      // Every navigation inside the web view, including redirects, reaches
      // WebPage_webviewNavigated until one of its branches unsubscribes.
      WebPage.webview.Navigated += WebPage_webviewNavigated;
      await Application.Current.MainPage.Navigation.PushAsync(WebPage, false);
    }

    async private void WebLogout_Clicked(object sender, EventArgs args)
    {
      dc = new DNAParse.GatherMH(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);
      loggingOut = true;
      // Opening the logout URL directly makes the first Navigated event match the "FP/logout" test
      // and close the page.
      WebPage = new WebViewPage(new Uri("https://www.myheritage.com/FP/logout.php"));
      WebPage.webview.Navigated += WebPage_webviewNavigated;
      await Application.Current.MainPage.Navigation.PushAsync(WebPage, false);
    }

    /// <summary>
    /// Branches are tested in order: logout first, then a path containing "site", then a path
    /// containing "login", then anything else, which counts as a finished login only when a cookie
    /// exists. Each finishing branch unsubscribes before popping, so later navigations of the
    /// closing page do not run this handler again.
    /// </summary>
    async private void WebPage_webviewNavigated(object sender, WebNavigatedEventArgs e)
    {
      // Reads the URL back from the web view's source rather than from the event arguments and
      // treats the source as a UrlWebViewSource.
      Uri webUri = new Uri(((UrlWebViewSource)WebPage.webview.Source).Url);
      if (webUri.PathAndQuery.Contains("FP/logout") || (webUri.PathAndQuery.Contains("login") && loggingOut))
      {
        // Reached by the logout URL itself, or by the login page that follows it while loggingOut
        // is set.
        await dc.Logout();
        WebPage.webview.Navigated -= WebPage_webviewNavigated;
        await Application.Current.MainPage.Navigation.PopAsync();
      }
      else if (webUri.PathAndQuery.Contains("site"))
      {
        // Cookies are read for the site root and passed to dc before any request that follows.
        string cookies = GatherUtility.GetCookie(WebPage, "https://www.myheritage.com");
        dc.SetCookies(cookies);
        WebPage.webview.Navigated -= WebPage_webviewNavigated;
        await Application.Current.MainPage.Navigation.PopAsync();

        try
        {
          ProgressStack.IsVisible = true;
          labelStatus.FormattedText = $"Login successful. Gathering profiles...";
          labelStatus.TextColor = CommonFields.GreenTextColor;
          // Yielding lets the status text render before the awaited network calls.
          await Task.Yield();
          // Kits are fetched before profiles, and the profile list is read from dc.pil only after
          // both have completed.
          await dc.GetKits();
          await dc.GatherProfiles();
          await Task.Yield();
          // Sorting by name and then building the picker from this list keeps picker index and
          // list index aligned.
          profileList = dc.pil.OrderBy(x => x.name).ToList<ProfileItem>();
          List<String> names = new List<String>();
          foreach (ProfileItem pi in profileList)
          {
            names.Add(pi.name);
          }
          comboProfile.ItemsSource = names;
          // Selecting the first profile raises comboProfile_SelectedIndexChanged, which fills the
          // stats list for that profile.
          comboProfile.SelectedIndex = 0;
          labelStatus.FormattedText = $"You are logged into MyHeritage.";
          Buttons_On();
          // Collapses the login area once the user is signed in; this assumes it was still open.
          await ToggleLogin();
          await Task.Yield();
        }
        catch (Exception ex)
        {
          // The stack trace is logged as well, but the user only sees a generic retry message.
          using (var sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "MHDebug.txt"), true))
          {
            sw.WriteLine("Error logging in (web login) — " + ex.Message + " / " + ex.StackTrace);
          }
          ProgressStack.IsVisible = true;
          labelStatus.FormattedText = $"Problem accessing MyHeritage. Please retry later.";
          labelStatus.TextColor = CommonFields.RedTextColor;
        }
      }
      else if (webUri.PathAndQuery.Contains("login"))
      {
        // user has clicked in login button, wait for another navigation
        return;
      }
      else
      {
        // user has successfully logged in (earlier web login); without a session cookie this is
        // the sign-in page again (a wrong password), so wait for another navigation
        string cookies = GatherUtility.GetCookie(WebPage, "https://www.myheritage.com");
        // An empty cookie string means no session exists yet, so the handler stays subscribed and
        // waits for the next page.
        if (cookies.Length == 0) return;
        dc.SetCookies(cookies);
        WebPage.webview.Navigated -= WebPage_webviewNavigated;
        await Application.Current.MainPage.Navigation.PopAsync();
        try
        {
          ProgressStack.IsVisible = true;
          labelStatus.FormattedText = $"Login successful. Gathering profiles...";
          labelStatus.TextColor = CommonFields.GreenTextColor;
          await Task.Yield();
          await dc.GetKits();
          await dc.GatherProfiles();
          await Task.Yield();
          profileList = dc.pil.OrderBy(x => x.name).ToList<ProfileItem>();
          List<String> names = new List<String>();
          foreach (ProfileItem pi in profileList)
          {
            names.Add(pi.name);
          }
          comboProfile.ItemsSource = names;
          comboProfile.SelectedIndex = 0;
          labelStatus.FormattedText = $"You are logged into MyHeritage.";
          Buttons_On();
          await ToggleLogin();
          await Task.Yield();
        }
        catch (Exception ex)
        {
          using (var sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "MHDebug.txt"), true))
          {
            sw.WriteLine("Error logging in (web login) — " + ex.Message + " / " + ex.StackTrace);
          }
          ProgressStack.IsVisible = true;
          labelStatus.FormattedText = $"Problem accessing MyHeritage. Please retry later.";
          labelStatus.TextColor = CommonFields.RedTextColor;
        }
      }
    }

    private async void CollapseBtn_Clicked(object sender, EventArgs e)
    {
      await ToggleLogin();
    }

    private void Buttons_Off()
    {
      gridStatus.IsVisible = true;
      buttonGatherMatches.IsEnabled = false;
      buttonRunReport.IsEnabled = false;
      // Cancel is the only action left enabled while a job runs.
      buttonCancel.IsEnabled = true;
      DNAProgressBar.IsVisible = true;
      DNAProgressBar.ProgressColor = CommonFields.GreenFillColor;
      buttonResetChromosome.IsEnabled = false;
      buttonResetICW.IsEnabled = false;
      buttonResetTriag.IsEnabled = false;
      buttonResetTree.IsEnabled = false;
      buttonSyncToGF.IsEnabled = false;
    }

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
      buttonFile.IsEnabled = true;
      buttonResetChromosome.IsEnabled = true;
      buttonResetICW.IsEnabled = true;
      buttonResetTriag.IsEnabled = true;
      buttonResetTree.IsEnabled = true;
      // Sync needs a token, so its button stays disabled when AppSettings.Token is empty.
      if (!string.IsNullOrEmpty(AppSettings.Token))
        buttonSyncToGF.IsEnabled = true;
    }

    async private void Matches_Clicked(object sender, EventArgs args)
    {
      Buttons_Off();
      labelStatus.FormattedText = $"Gathering MyHeritage data...";
      labelStatus.TextColor = CommonFields.GreenTextColor;
      await Task.Yield();
      try
      {
        // The defaults are overwritten by the TryParse calls below, which set 0 when parsing
        // fails.
        decimal mincM = 0, maxcM = 99999;
        var startTime = DateTime.UtcNow;
        var lastTimeOne = DateTime.UtcNow;
        var lastTimeTen = DateTime.UtcNow;
        // Starting at 1 and 10 means the first one-percent step is timed from 2% and the first
        // ten-percent step from 20%.
        var prevOne = 1;
        var prevTen = 10;
        var timeSpentOne = TimeSpan.FromSeconds(0);
        var timeSpentTen = TimeSpan.FromSeconds(0);

        var cancellationTokenSource = new CancellationTokenSource();
        _cancelWork = () => cancellationTokenSource.Cancel();
        // Progress<T> raises this callback on the context it was created on, here the UI thread,
        // so labels can be updated directly.
        var progressReport = new Progress<ProgressClass>(i =>
        {
          float p = i.percent;
          labelStatus.FormattedText = $"{i.message} — {p:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
          DNAProgressBar.Progress = ((double)p) / 100;
          try
          {
            TimeSpan timeSpent = DateTime.UtcNow - startTime;
            // Linear estimate from the average so far: 60 s spent at p = 20 gives 60 / 20 * 80 =
            // 240 s left. With p = 0 the result is infinite or NaN; the infinity test below skips
            // it, and NaN makes TimeSpan.FromSeconds throw into the empty catch.
            var timeLeftSec = timeSpent.TotalSeconds / p * (100 - p);
            if (p > 1)
            {
              // When the whole percent rises, the time since the last rise becomes the latest
              // one-percent duration.
              if ((int)p > prevOne)
              {
                timeSpentOne = DateTime.UtcNow - lastTimeOne;
                lastTimeOne = DateTime.UtcNow;
              }
              // Adds half of that duration times 100: if the last 1% took 2 s, 100 s are added.
              timeLeftSec += timeSpentOne.TotalSeconds * 100 / 2;
              prevOne = (int)p;
            }
            if (p > 10)
            {
              // Integer division detects crossing a tens boundary, for example from 19.x (1) to
              // 20.x (2).
              if ((int)p / 10 > prevTen / 10)
              {
                timeSpentTen = DateTime.UtcNow - lastTimeTen;
                lastTimeTen = DateTime.UtcNow;
              }
              // Adds half of the last ten-percent duration times 10: 20 s gives another 100 s, so
              // the example above shows 440 s, "00:07:20".
              timeLeftSec += timeSpentTen.TotalSeconds * 10 / 2;
              prevTen = (int)p;
            }
            if (!double.IsInfinity(timeLeftSec))
            {
              TimeSpan timeLeft = TimeSpan.FromSeconds(timeLeftSec);
              // The hh specifier shows only the hours component, so runs of a day or more use the
              // format with days to avoid dropping them.
              if (timeLeft.Days > 0)
                labelRemaining.FormattedText = $"Time remaining is {timeLeft:d\\.hh\\:mm\\:ss}.";
              else
                labelRemaining.FormattedText = $"Time remaining is {timeLeft:hh\\:mm\\:ss}.";
              labelRemaining.IsVisible = true;
            }
          }
          catch
          { }

        });

        var token = cancellationTokenSource.Token;
        var pi = profileList[comboProfile.SelectedIndex];

        dc.RunChromo = SwitchChromosome.IsToggled;
        dc.RunTriag = SwitchTriag.IsToggled;
        // Switching ICW on here also fires SwitchICW_Toggled, so the forced setting is saved to
        // AppSettings as well.
        if (dc.RunTriag) { SwitchICW.IsToggled = true; }    // Triangulation also gathers ICW
        dc.RunICW = SwitchICW.IsToggled;
        if (dc.RunICW)
        {
          DNAProgressICW.IsVisible = true;
          labelStatusICW.IsVisible = true;
        }
        dc.RunTree = SwitchTree.IsToggled;

        // An unparsable minimum becomes 0, and an empty or zero maximum becomes 99999; reversed
        // bounds are swapped, so 200 and 100 give 100 to 200.
        decimal.TryParse(txtMin.Text, out mincM);
        dc.mincM = mincM;
        decimal.TryParse(txtMax.Text, out maxcM);
        if (maxcM == 0) maxcM = 99999;
        dc.maxcM = maxcM;
        if (dc.mincM > dc.maxcM)
        {
          decimal tmp = dc.mincM;
          dc.mincM=dc.maxcM;
          dc.maxcM=tmp;
        }

        // Every 2 s GetStatus polls the sub-task status on a timer thread while DoMatchWork runs;
        // disposing the timer at the end of the using block stops the polling.
        using (System.Timers.Timer timer = new System.Timers.Timer(2000))
        {
          timer.Elapsed += new ElapsedEventHandler(GetStatus);
          timer.AutoReset = true;
          timer.Enabled = true;
          try
          {
            await Task.Yield();
            await DoMatchWork(pi.guid, token, progressReport);
          }
          catch (OperationCanceledException)
          {
            // Cancellation is rethrown so the outer handler shows the cancelled message and skips
            // the finish steps.
            timer.Enabled = false;
            // pass it out
            throw;
          }
          catch (Exception ex)
          {
            timer.Enabled = false;
            gridStatus.IsVisible = true;
            labelStatus.FormattedText = ex.Message;
            labelStatus.TextColor = CommonFields.RedTextColor;
            // Other errors stay on screen for 15 s, and then the code goes on to the finish steps
            // and the optional auto-report.
            await Task.Delay(15000);   // message will go away in 15 seconds - not such a critical failure
            await Task.Yield();
          }
        }

        labelRemaining.IsVisible = false;

      }
      catch (OperationCanceledException)
      {
        gridStatus.IsVisible = true;
        labelStatus.FormattedText = $"Canceled gathering MyHeritage data.";
        labelStatus.TextColor = CommonFields.RedTextColor;
        Buttons_On();
        await Task.Yield();
        return;
      }
      catch (Exception ex)
      {
        using (var sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "MyHeritageDebug.txt"), true))
        {
          sw.WriteLine("Error gathering MyHeritage data — " + ex.Message);
        }
        gridStatus.IsVisible = true;
        labelStatus.FormattedText = $"Error gathering MyHeritage data.";
        labelStatus.TextColor = CommonFields.RedTextColor;
        await Task.Delay(5000);
        Buttons_On();
        await Task.Yield();
        return;
      }
      finally
      {
        // Runs on every exit, including the early returns, so Cancel does nothing once the work
        // has ended.
        _cancelWork = null;
      }
      gridStatus.IsVisible = true;
      labelStatus.FormattedText = $"Finished gathering MyHeritage data.";
      labelStatus.TextColor = CommonFields.GreenTextColor;
      Buttons_On();
      await Task.Yield();

      if (SwitchAutoReport.IsToggled)
      {
        await RunReport();
      }
    }

    /// <summary>
    /// Runs on a System.Timers thread, so every UI change is posted with
    /// Device.BeginInvokeOnMainThread. The empty catches absorb any failure of the PCValues
    /// lookups, such as a missing entry, for that tick.
    /// </summary>
    void GetStatus(object sender, ElapsedEventArgs e)
    {
      try
      {
        if (dc.RunICW)
        {
          // A negative total is not shown at all; a total of 0 shows the message but hides the
          // bar, which also avoids dividing by zero.
          if (dc.PCValues["ICW"].tot >= 0)
          {
            Device.BeginInvokeOnMainThread(() =>
            {
              labelStatusICW.FormattedText = dc.PCValues["ICW"].message;
              if (dc.PCValues["ICW"].tot > 0)
              {
                DNAProgressICW.IsVisible = true;
                // Multiplying by 1.0 forces floating-point division: cnt 30 of tot 120 gives 0.25.
                DNAProgressICW.Progress = 1.0 * dc.PCValues["ICW"].cnt / dc.PCValues["ICW"].tot;
              }
              else
              {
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
              // An empty message hides both the label and the bar for that sub-task.
              if (dc.PCValues["Chromosome"].message != string.Empty)
              {
                labelStatusChromo.FormattedText = dc.PCValues["Chromosome"].message;
                labelStatusChromo.IsVisible = true;
              }
              else
              {
                labelStatusChromo.FormattedText = string.Empty;
                labelStatusChromo.IsVisible = false;
                DNAProgressChromo.IsVisible = false;
              }
            }
          }
          catch
          { }
        });
        Device.BeginInvokeOnMainThread(() =>
        {
          try
          {
            if (dc.RunTree)
            {
              if (dc.PCValues["Tree"].message != string.Empty)
              {
                labelStatusTree.FormattedText = dc.PCValues["Tree"].message;
                labelStatusTree.IsVisible = true;
              }
              else
              {
                labelStatusTree.FormattedText = string.Empty;
                labelStatusTree.IsVisible = false;
                DNAProgressTree.IsVisible = false;
              }
            }
          }
          catch
          { }
        });
      }
      catch
      { }
    }

    private async void GFSync_Clicked(object sender, EventArgs args)
    {
      labelStatus.TextColor = CommonFields.GreenTextColor;
      // The question names the optional parts from the current switch states, for example "Sync
      // Matches/ICW for this kit?".
      var shouldGather = await DisplayAlert("Sync to GF", "Sync Matches" + (SwitchICW.IsToggled ? "/ICW" : "") + (SwitchChromosome.IsToggled ? "/Chromo" : "") + " for this kit?", "Yes", "No");
      if (shouldGather)
      {
        Buttons_Off(); 
        var cancellationTokenSource = new CancellationTokenSource();
        _cancelWork = () => cancellationTokenSource.Cancel();
        ProfileItem pi = profileList[comboProfile.SelectedIndex];
        var progressReportGF = new Progress<ProgressClass>(i =>
        {
          float p = i.percent;
          gridStatus.IsVisible = true;
          labelStatus.FormattedText = $"Syncing to GF {i.message} — {p:N1}% complete ({i.cnt} of {i.tot})";
          DNAProgressBar.Progress = ((double)p) / 100;
        });

        try
        {
          var token = cancellationTokenSource.Token;
          // The bounds follow the same rules as in Matches_Clicked, but the cleaned values are
          // passed to DoGFSyncWork as arguments.
          decimal mincM = 0, maxcM = 0;
          decimal.TryParse(txtMin.Text, out mincM);
          dc.mincM = mincM;
          decimal.TryParse(txtMax.Text, out maxcM);
          if (maxcM == 0) maxcM = 99999;
          if (mincM > maxcM)
          {
            decimal tmp = mincM;
            mincM = maxcM;
            maxcM = tmp;
          }
          await DoGFSyncWork(pi.guid, AppSettings.Token, token, progressReportGF, mincM, maxcM, SwitchICW.IsToggled, SwitchChromosome.IsToggled);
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
          using (var sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "AncestryDebug.txt"), true))
          {
            sw.WriteLine("Error syncing to GF — " + ex.Message);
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
    /// Shared by the Report button, ReportCommand and the auto-report after a gather; it reads the
    /// current switches, cM bounds and filter at call time.
    /// </summary>
    private async Task RunReport()
    {
      Buttons_Off();
      await Task.Yield();
      try
      {
        var cancellationTokenSource = new CancellationTokenSource();
        _cancelWork = () => cancellationTokenSource.Cancel();
        var token = cancellationTokenSource.Token;
        var pi = profileList[comboProfile.SelectedIndex];

        dc.RunChromo = SwitchChromosome.IsToggled;
        dc.RunICW = SwitchICW.IsToggled;
        dc.RunTree = SwitchTree.IsToggled;

        // Same bound rules as the gather: a failed parse gives 0, an empty maximum gives 99999,
        // and reversed bounds are swapped.
        decimal mincM = 0, maxcM = 0;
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

        labelStatus.FormattedText = $"Running reports...";
        labelStatus.TextColor = CommonFields.GreenTextColor;
        await Task.Yield();

        var progressReport = new Progress<ProgressClass>(i =>
        {
          gridStatus.IsVisible = true;
          float p = i.percent;
          labelStatus.FormattedText = $"Running report {i.message} — {p:N1}% complete ({i.cnt} of {i.tot})";
          DNAProgressBar.Progress = ((double)p) / 100;
        });
        // The filter is empty unless ReportCommand set it for one stats row.
        await DoReportWork(pi.guid, token, progressReport, pi.name, dc.mincM, dc.maxcM, filter);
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
        using (var sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "MyHeritageDebug.txt"), true))
        {
          sw.WriteLine("Error running reports — " + ex.Message);
        }
        await Task.Yield();
        gridStatus.IsVisible = true;
        // The raw exception message is shown for 5 s before the buttons come back.
        labelStatus.FormattedText = $"{ex.Message}";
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
      labelStatus.FormattedText = $"Finished creating MyHeritage reports.";
      labelStatus.TextColor = CommonFields.GreenTextColor;
      Buttons_On();
      await Task.Yield();
    }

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
      // The kit id is sent in its "D-" form, the same form shown in textGMP.
      await dc.SyncToGF(guid.Replace("dnakit-","D-"), gfToken, token, progressReport, mincM, maxcM, includeICW, includeChromo);
    }

    private void Cancel_Clicked(object sender, EventArgs args)
    {
      if (_cancelWork != null)
        _cancelWork(); // Tell the thread to cancel
    }

    private async void Reset_Clicked(object sender, EventArgs args)
    {
      Button btn = (Button)sender;
      ProfileItem pi = profileList[comboProfile.SelectedIndex];
      // The pressed button's ClassId chooses what to reset, so one handler serves every reset
      // button; the stats are then reloaded to show the change.
      await dc.Reset(pi.guid, btn.ClassId);
      await GatherStats(pi.guid);
    }

    /// <summary>
    /// Tap handlers flip the switch; the switch's Toggled handler then saves the new value.
    /// </summary>
    private void TPSwitchChromosome(object sender, EventArgs e)
    {
      SwitchChromosome.IsToggled = !SwitchChromosome.IsToggled;
    }

    private void TPSwitchICW(object sender, EventArgs e)
    {
      SwitchICW.IsToggled = !SwitchICW.IsToggled;
    }

    private void TPSwitchTriag(object sender, EventArgs e)
    {
      SwitchTriag.IsToggled = !SwitchTriag.IsToggled;
      // Triangulation forces ICW on, the same rule Matches_Clicked applies.
      if (SwitchTriag.IsToggled)
        SwitchICW.IsToggled = true;
    }

    private void TPSwitchTrees(object sender, EventArgs e)
    {
      SwitchTree.IsToggled = !SwitchTree.IsToggled;
    }

    private void TPSwitchEthnicity(object sender, EventArgs e)
    {
    }

    public ICommand GatherCommand => new Command(e =>
    {
      var item = e as DNAParse.KitStat;
    });
    /// <summary>
    /// The row's name is used as the report filter only for this run and is cleared afterwards, so
    /// later reports cover everything.
    /// </summary>
    public ICommand ReportCommand => new Command(async (e) =>
    {
      var item = e as DNAParse.KitStat;
      filter = item.name;
      await RunReport();
      filter = string.Empty;
    });

    async private void File_Clicked(object sender, EventArgs args)
    {
      // Only these three buttons are toggled here, not the full Buttons_Off set.
      buttonGatherMatches.IsEnabled = false;
      buttonCancel.IsEnabled = true;
      buttonFile.IsEnabled = false;
      labelStatus.FormattedText = $"Loading files '"+textMatch.Text+"' and '"+textChromo.Text+"'...";
      labelStatus.TextColor = CommonFields.GreenTextColor;
      await Task.Yield();
      try
      {
        var cancellationTokenSource = new CancellationTokenSource();
        _cancelWork = () => cancellationTokenSource.Cancel();
        // Only the message is shown; the main progress bar is hidden because file loading gives no
        // percentage.
        var progressReport = new Progress<ProgressClass>(i =>
        {
          gridStatus.IsVisible = true;
          labelStatus.FormattedText = $"{i.message}";
          DNAProgressBar.IsVisible = false;
        });

        var token = cancellationTokenSource.Token;
        // The files need no web login, only the database.
        dc = dc ?? new DNAParse.GatherMH(AppSettings.DBFolder, AppSettings.DBName, AppSettings.Token);
        // Runs with an existing dc if a login created one, or with a new instance otherwise.
        await dc.LoadFiles(textMatch.Text, textChromo.Text, token, progressReport);
        labelStatus.FormattedText = $"Files loaded successfully.";
        labelStatus.TextColor = CommonFields.GreenTextColor;
      }
      catch (Exception ex)
      {
        gridStatus.IsVisible = true;
        labelStatus.FormattedText = $"Error loading files — " + ex.Message;
        labelStatus.TextColor = CommonFields.RedTextColor;
        await Task.Yield();
      }
      // Runs after both success and failure, so the buttons are always restored.
      buttonGatherMatches.IsEnabled = true;
      buttonCancel.IsEnabled = false;
      buttonFile.IsEnabled = true;
      await Task.Yield();
    }

    private async void OnMatchPick(object sender, EventArgs args)
    {
      NSOpenPanel openPanel = new NSOpenPanel();
      openPanel.CanChooseFiles = true;
      openPanel.AllowsMultipleSelection = false;
      openPanel.CanChooseDirectories = false;

      nint result = openPanel.RunModal();

      // RunModal returns 1 (the AppKit OK response) when the user confirms; multiple selection is
      // off, so only the first file name is taken.
      if (result == 1)
      { // OK
        textMatch.Text = openPanel.Filenames[0];
        await Application.Current.SavePropertiesAsync();
      }
    }

    private async void OnChromoPick(object sender, EventArgs args)
    {
      NSOpenPanel openPanel = new NSOpenPanel();
      openPanel.CanChooseFiles = true;
      openPanel.AllowsMultipleSelection = false;
      openPanel.CanChooseDirectories = false;

      nint result = openPanel.RunModal();

      if (result == 1)
      { // OK
        textChromo.Text = openPanel.Filenames[0];
        await Application.Current.SavePropertiesAsync();
      }
    }
    
    /// <summary>
    /// Each switch writes its state straight to AppSettings, so the choice is reused when the page
    /// is next constructed.
    /// </summary>
    void SwitchAutoReport_Toggled(System.Object sender, Xamarin.Forms.ToggledEventArgs e)
        {
        AppSettings.MAutoReport = SwitchAutoReport.IsToggled;
        }

    void SwitchChromosome_Toggled(System.Object sender, Xamarin.Forms.ToggledEventArgs e)
        {
        AppSettings.MGatherChromosome = SwitchChromosome.IsToggled;
        }
   
    void SwitchICW_Toggled(System.Object sender, Xamarin.Forms.ToggledEventArgs e)
        {
        AppSettings.MGatherICW = SwitchICW.IsToggled;
        }
    
    void SwitchTriag_Toggled(System.Object sender, Xamarin.Forms.ToggledEventArgs e)
        {
        AppSettings.MGatherTriag = SwitchTriag.IsToggled;
        }
    
    void SwitchTree_Toggled(System.Object sender, Xamarin.Forms.ToggledEventArgs e)
        {
        AppSettings.MGatherTree = SwitchTree.IsToggled;
        }
    }
}
