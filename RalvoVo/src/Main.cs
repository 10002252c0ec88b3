/*
 * Starts the macOS app: Main initializes AppKit, loads saved preferences, installs AppDelegate and
 * enters the event loop, writing any startup exception to a file. The delegate's constructor first
 * runs a blocking version check against a settings service, which may open an installer download
 * and quit, then builds the main window. DidFinishLaunching later initializes Xamarin.Forms, wires
 * settings saving, loads the App and registers the grid renderer. PostAsJsonAsync posts JSON and
 * returns the parsed reply as a dynamic object.
 */
using System;
using System.Diagnostics;
using System.Net;

using AppKit;
using Foundation;
using Xamarin.Forms;
using Xamarin.Forms.Platform.MacOS;
using OfficeOpenXml;
using Syncfusion.Licensing;
using Syncfusion.SfDataGrid.XForms.MacOS;
using Microsoft.CSharp;
using Newtonsoft.Json;

namespace RalvoVo
{
    static class MainClass
    {
        public static void Main(string[] args)
        {
            try
            {
                // Must come first: LoadSettings reads NSUserDefaults and the delegate creates
                // AppKit objects, and both need an initialized AppKit.
                NSApplication.Init();

                Preferences.LoadSettings();

                // The delegate must be set before NSApplication.Main, which runs the event loop
                // and calls back into it; its constructor runs here, so the update check happens
                // before the loop starts.
                NSApplication.SharedApplication.Delegate = new AppDelegate();
                NSApplication.Main(args);
            }
            catch (Exception e)
            {
                // The second argument true appends, so errors from repeated failed launches pile
                // up instead of replacing each other.
                using (var sw = new System.IO.StreamWriter("/tmp/AlnoTro-StartupError.txt", true))
                {
                    sw.WriteLine($"{DateTime.UtcNow} Startup error — {e.Message} / {e.InnerException?.Message} / {e.StackTrace}");
                }
            }
        }
    }

    [Register("AppDelegate")]
    public class AppDelegate : FormsApplicationDelegate
    {
        NSWindow window;

        public AppDelegate()
        {
            CheckForUpdate();

            var style = NSWindowStyle.Closable | NSWindowStyle.Titled |
                        NSWindowStyle.Resizable;

            // With FrameAutosaveName set below, AppKit restores the last frame saved under "main",
            // so this 1200x876 rectangle at 50,50 applies only when none is saved.
            var rect = new CoreGraphics.CGRect(50, 50, 1200, 876);

            window = new NSWindow(rect, style, NSBackingStore.Buffered, false);
            window.Title = "AlnoTro Client";
            window.TitleVisibility = NSWindowTitleVisibility.Hidden;
            window.FrameAutosaveName = "main";

            ExcelPackage.LicenseContext = LicenseContext.Commercial;
        }

        public override NSWindow MainWindow
        {
            get { return window; }
        }

        public override void DidFinishLaunching(NSNotification notification)
        {
            // Forms must be initialized before the App is created and loaded.
            Forms.Init();

            // Lets shared code persist settings through AppSettings.SaveSettings, which forwards
            // here to Preferences.SaveSettings.
            AppSettings.SaveSettings = new SaveFunction(Preferences.SaveSettings);
            LoadApplication(new App());
            base.DidFinishLaunching(notification);

            ExcelPackage.LicenseContext = LicenseContext.Commercial;
            SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
            SfDataGridRenderer.Init();
        }

        public void CheckForUpdate()
        {
            try
            {
                var vGed = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;

                // Both queries block in turn. The reply's Data field is read as a version string;
                // a missing or malformed one throws inside Version and lands in the empty catch,
                // so startup goes on without a prompt.
                var releaseAnswer = PostAsJsonAsync(Genetic.Family.CLM3D.Sites.Url("https://settings.example/Setting/QuerySystem"), new { SettingKey = "DGCMac3" });
                var betaAnswer = PostAsJsonAsync(Genetic.Family.CLM3D.Sites.Url("https://settings.example/Setting/QuerySystem"), new { SettingKey = "DGCMac3_Beta" });
                var vDGC = new Version((string)releaseAnswer.Data);
                var vDGCB = new Version((string)betaAnswer.Data);

                // Release is checked first. Matching it means no prompt even when a newer beta
                // exists, and the beta is offered only when the running version is above the
                // release but below the beta. For example, running 3.2 with release 3.1 and beta
                // 3.3 offers the beta, while running 3.0 offers release 3.1.
                if (vGed == vDGC)
                {
                    return;
                }
                else if (vGed < vDGC)
                {
                    var alert = new NSAlert()
                    {
                        MessageText = "Update Available",
                        InformativeText = $"AlnoTro software has a new version {vDGC} available to download. Click OK to install the updated version now or cancel to continue using version {vGed}."
                    };
                    alert.AddButton("OK");
                    alert.AddButton("Cancel");
                    var iRetVal = alert.RunModal();
                    // 1000 is AppKit's return value for the first added button, here OK.
                    if (iRetVal == 1000)
                    {
                        // OK Pressed
                        Process.Start("https://downloads.example/App3/AlnoTroInstaller.pkg");
                        NSApplication.SharedApplication.Terminate(this);
                    }
                    else
                    {
                        // Cancel Pressed
                    }
                }
                else if (vGed < vDGCB)
                {
                    var alert = new NSAlert()
                    {
                        MessageText = "Beta Update Available",
                        InformativeText = $"AlnoTro software has a new beta {vDGCB} available to download. Click OK to install the updated version now or cancel to continue using version {vGed}."
                    };
                    alert.AddButton("OK");
                    alert.AddButton("Cancel");
                    var iRetVal = alert.RunModal();
                    if (iRetVal == 1000)
                    {
                        // OK Pressed
                        Process.Start("https://downloads.example/App3/Beta/AlnoTroInstaller.pkg");
                        NSApplication.SharedApplication.Terminate(this);
                    }
                    else
                    {
                        // Cancel Pressed
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Despite the name, this blocks the caller, since Wait and Result make it synchronous. The
        /// body is serialized with Newtonsoft and labeled application/json, replacing
        /// StringContent's default text/plain. The reply text is parsed into a dynamic object whose
        /// members the caller reads by name.
        /// </summary>
        public static dynamic PostAsJsonAsync(string url, dynamic data)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var httpClient = new System.Net.Http.HttpClient();

            System.Net.Http.StringContent httpContent = new System.Net.Http.StringContent(JsonConvert.SerializeObject(data));
            httpContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

            var task = httpClient.PostAsync(url, httpContent);
            task.Wait();

            string responseString = task.Result.Content.ReadAsStringAsync().Result;

            // Now convert the string back to a dynamic object
            return (JsonConvert.DeserializeObject<dynamic>(responseString));
        }
    }
}
