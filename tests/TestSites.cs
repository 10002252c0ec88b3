using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Genetic.Family.CLM3D;
using RalvoVo;
using Xamarin.Forms.Platform.MacOS;

namespace AlnoTro.Tests
{
    // The tests' shared helper: free loopback ports, and stubs/Sites started once in this process with
    // ALNOTRO_SITES pointing at it.
    public static class TestSites
    {
        private static string url;

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // A new user: HOME (where the settings file and the database folder live) is a new folder.
        public static string NewHome()
        {
            var home = Directory.CreateTempSubdirectory("alnotro-home").FullName;
            Environment.SetEnvironmentVariable("HOME", home);
            return home;
        }

        // Runs the program with the console commands of the script, as a user types them, and returns
        // the transcript; startup (if any) runs on the UI thread before the first command.
        public static string Run(string script, Action startup = null)
        {
            var output = new StringWriter();
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            ConsoleHost.Startup = startup;
            Console.SetIn(new StringReader(script));
            Console.SetOut(output);
            try
            {
                RalvoVo.MainClass.Main(new string[0]);
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
                // The program keeps some pages in static fields; in the next run, as in a new process,
                // they have no parent.
                var nav = Xamarin.Forms.Application.Current?.MainPage as Xamarin.Forms.NavigationPage;
                if (nav != null)
                    foreach (var page in nav.Navigation.NavigationStack.Concat(nav.Navigation.ModalStack).ToList())
                        page.Parent = null;
            }
            return output.ToString();
        }

        // Opens a page on top of the login page, for jobs that begin behind the subscription check.
        public static void Open(Xamarin.Forms.Page page)
        {
            Xamarin.Forms.Application.Current.MainPage.Navigation.PushAsync(page);
        }

        // Runs the script behind the subscription check: a user of that level (a subscriber unless told) with
        // the GF token (if given); setup runs on the UI thread before Home opens on top of the login page.
        public static string Licensed(string script, Action setup = null, string token = null, string level = "Subscriber")
        {
            Start();
            return Run(script, () =>
            {
                AppSettings.UserLevel = level;
                if (token != null)
                    AppSettings.Token = token;
                setup?.Invoke();
                Open(new RalvoVo.Views.HomePage());
            });
        }

        // Sets the page the Gather menu keeps in a static field (ancgPage, fPage, gPage, mePage, mhPage).
        public static void GatherPage(string field, Xamarin.Forms.Page page)
        {
            typeof(RalvoVo.Views.GatherPage).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, page);
        }

        // A GF bridge on a free port with the token; through it the kit's matches get the tags given as (match, tag).
        public static async Task<GFLocal> Bridge(string token, string kit, params (string match, string tag)[] tags)
        {
            var port = FreePort().ToString();
            var bridge = new GFLocal(port);
            await bridge.Start(token, port);
            foreach (var (match, tag) in tags)
                await new HttpClient().PostAsync("http://localhost:" + port + "/Match/AssociateTag", new StringContent(
                    "{\"Kit1Identifier\":\"" + kit + "\",\"Kit2Identifier\":\"" + match + "\",\"TagText\":\"" + tag + "\"}", Encoding.UTF8, "application/json"));
            return bridge;
        }

        // Another stubs/Sites on its own port, with a copy of the data that edit changes; returns its address.
        public static string StartWith(Action<string> edit)
        {
            var data = Directory.CreateTempSubdirectory("alnotro-data").FullName;
            foreach (var f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
                File.Copy(f, Path.Combine(data, Path.GetFileName(f)));
            edit(data);
            var address = "http://127.0.0.1:" + FreePort();
            Stubs.Sites.Program.Create(new[] { "--urls", address }, data).StartAsync().Wait();
            return address;
        }

        // The same with one data file's JSON changed by edit.
        public static string StartWith(string file, Action<Newtonsoft.Json.Linq.JObject> edit)
        {
            return StartWith(data =>
            {
                var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(data, file)));
                edit(json);
                File.WriteAllText(Path.Combine(data, file), json.ToString());
            });
        }

        // Runs with ALNOTRO_SITES pointing at the sites given (an address from StartWith), then points it back.
        public static string Against(string sites, Func<string> run)
        {
            var old = Environment.GetEnvironmentVariable("ALNOTRO_SITES");
            Environment.SetEnvironmentVariable("ALNOTRO_SITES", sites);
            try
            {
                return run();
            }
            finally
            {
                Environment.SetEnvironmentVariable("ALNOTRO_SITES", old);
            }
        }

        public static string Start()
        {
            lock (typeof(TestSites))
            {
                if (url == null)
                {
                    url = "http://127.0.0.1:" + FreePort();
                    Stubs.Sites.Program.Create(new[] { "--urls", url }, Path.Combine(AppContext.BaseDirectory, "data")).StartAsync().Wait();
                    Environment.SetEnvironmentVariable("ALNOTRO_SITES", url);
                }
                return url;
            }
        }
    }
}
