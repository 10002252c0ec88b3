/*
 * Drives the MyHeritage gather page through console scripts, then checks both the printed
 * transcript and the rows left in the SQLite database. Run gives every test a new HOME and a
 * licensed session with all four gather switches on. It also puts a new page into the Gather
 * menu's static field before the script runs, so clicking MyHeritage shows the instance kept in
 * the static page field. Count opens its own connection to the database file for each query.
 * Matches reads the same JSON data folder that TestSites.Start serves, so expected counts follow
 * that data rather than fixed numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using DNAParse;
using Newtonsoft.Json.Linq;
using RalvoVo;
using RalvoVo.Views.Gather;
using SQLite;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    public class MyHeritageTests
    {
        private const string Site = "https://www.myheritage.com/";
        /// <summary>
        /// The kit that Matches and the SQL checks look up; Matches swaps its "D-" prefix for
        /// "dnakit-" to find the kit's entry in the site JSON.
        /// </summary>
        private const string Kit = "D-A46AEDC1-6664-5C27-B420-6329907C99D2";
        private const string Open = "wait 2\nclick Gather\nclick MyHeritage\nclick Web Login\n";
        /// <summary>
        /// Most scripts start from here: the page is open and the web view has been sent to the
        /// sign-in path with username and password in the query.
        /// </summary>
        private const string SignIn = Open + "browse " + Site + "account/signin?username=helen@example.com&password=heritage1\n";

        /// <summary>
        /// Static and replaced by every Run; the setup callback receives this same object.
        /// </summary>
        private static MyHeritageGatherPage page;

        // The MyHeritage page of a licensed user, every gather switch on and no auto report; setup sees
        // the page before the script runs.
        private static string Run(string script, string token = "", Action<MyHeritageGatherPage> setup = null)
        {
            // A fresh HOME means the settings file and the database folder start empty for each
            // test.
            TestSites.NewHome();
            return TestSites.Licensed(script, () =>
            {
                // Auto report starts off, so report files appear only on request; the gather test
                // toggles it on and expects five CSVs, and the report test expects exactly one.
                AppSettings.MAutoReport = false;
                AppSettings.MGatherChromosome = AppSettings.MGatherICW = AppSettings.MGatherTriag = AppSettings.MGatherTree = true;
                page = new MyHeritageGatherPage();
                // Filling mhPage before Home opens makes the menu's MyHeritage tile show this page
                // rather than building its own.
                TestSites.GatherPage("mhPage", page);
                // setup runs after the page exists but before Home is pushed, so handlers it
                // attaches see every status change the script causes.
                setup?.Invoke(page);
            }, token);
        }

        private static int Count(string sql)
        {
            // The connection is disposed after the single scalar, so each query must return one
            // integer.
            using (var db = new SQLiteConnection(Path.Combine(AppSettings.DBFolder, AppSettings.DBName)))
                return db.ExecuteScalar<int>(sql);
        }

        // The stand-in's matches of the kit from 20 cM up.
        private static List<JToken> Matches()
        {
            var data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "www.myheritage.com.site.json")));
            // Keeps matches of 20 cM or more, the same floor the gather test types into txtMin; a
            // 19.9 cM match would be dropped.
            return data["kits"].First(k => (string)k["id"] == Kit.Replace("D-", "dnakit-"))["matches"].Where(m => (decimal)m["cm"] >= 20).ToList();
        }

        [Fact]
        public void WebLoginFillsTheKitsAndWebLogoutEndsTheSession()
        {
            // The first sign-in uses a wrong password, the second the right one; the script then
            // logs out, browses the logout path and starts a new login.
            var t = Run(Open + "browse " + Site + "account/signin?username=helen@example.com&password=wrong\nshow\n"
                + "browse " + Site + "account/signin?username=helen@example.com&password=heritage1\nshow\n"
                + "click CollapseBtn\nclick Web Logout\nbrowse " + Site + "FP/logout.php\nshow\nclick Web Login\nbrowse " + Site + "\n");
            // shows[0] is everything before the first show, so shows[1] is the output of the first
            // show, after the failed sign-in.
            var shows = t.Split("> show\n");
            // A wrong password leaves the user in the web view.
            Assert.StartsWith("WebViewPage", shows[1]);
            Assert.StartsWith("MyHeritageGatherPage", shows[2]);
            Assert.Contains("0: Helen Carter *", shows[2]);
            Assert.Contains("1: Walter Carter", shows[2]);
            // After logout and a new Web Login, the page part before the first "text:" must end on
            // the sign-in title.
            Assert.StartsWith("MyHeritageGatherPage", shows[3]);
            Assert.EndsWith("title: Sign in", shows[3].Split("text:")[0].Trim());
        }

        [Fact]
        public void ChoosingAKitShowsItsTestIdAndStats()
        {
            // Picking index 1 switches to the second kit before anything has been gathered.
            var t = Run(SignIn + "pick comboProfile 1\nshow\n");
            Assert.Contains("[textGMP] \"D-83B94A96-5DA7-5E24-AF22-671E3439F169\"", t);
            Assert.Contains("[lstStats] 5 rows", t);
            // Nothing has been gathered, so the first stats row reads zero.
            Assert.Contains("0: Matches: 0", t);
        }

        [Fact]
        public void GatherStoresTheKitsMatchesAndDetailsOnceWithTheFixedIds()
        {
            // Collects every FormattedText value labelStatus takes, through the handler that setup
            // attaches.
            var status = new List<string>();
            // Gathering twice checks that a second pass adds no duplicates; switching kits away
            // and back makes the stats list reload from the database.
            var t = Run(SignIn + "type txtMin 20\ntoggle SwitchAutoReport\nclick Gather Matches\nclick Gather Matches\npick comboProfile 1\npick comboProfile 0\nshow\n", "",
                p => p.FindByName<Label>("labelStatus").PropertyChanged += (s, e) => status.Add(((Label)s).FormattedText?.ToString()));
            var matches = Matches();
            Assert.Equal(12, matches.Count);
            // Progress is numbered against the 12 matches above the 20 cM floor, from the first to
            // the last.
            Assert.Contains(status, s => s.StartsWith("Gathering match details") && s.EndsWith("(1 of 12)"));
            Assert.Contains(status, s => s.StartsWith("Gathering match details") && s.EndsWith("(12 of 12)"));
            Assert.Contains("0: Matches: 12", t);
            // 'dnamatch-' fills positions 1 to 9, so substr(guid,10,38) is the 38-character test
            // id and position 48 is the dash; matchid therefore starts at 49.
            Assert.Equal(12, Count("select count(*) from MH_Match where guid = 'dnamatch-' || testid || '-' || matchid and substr(guid,10,38) = '" + Kit + "' and matchid like 'D-%'"));
            // Each segment row's guid1 and guid2 must equal the two id slices of its own guid, and
            // there must be one row per segment in the JSON.
            Assert.Equal(matches.Sum(m => m["segments"].Count()), Count("select count(*) from MH_Chromo where guid1 = substr(guid,10,38) and guid2 = substr(guid,49,38)"));
            Assert.Equal(matches.Sum(m => m["icw"].Count()), Count("select count(*) from MH_ICW"));
            // Only people from trees that exist and are not private are expected to be stored.
            Assert.Equal(matches.Where(m => m["tree"] != null && !(bool)m["tree"]["private"]).Sum(m => m["tree"]["people"].Count()), Count("select count(*) from MH_Ancestors"));
            Assert.True(Count("select count(*) from MH_Triangulate where kitid = '" + Kit + "'") > 0);
            // Auto report was toggled on in the script, so the gather writes five report files
            // named after the kit's owner.
            Assert.Equal(5, Directory.GetFiles(AppSettings.DBFolder, "Helen Carter_MyHeritage_*.csv").Length);
        }

        [Fact]
        public void CancelStopsTheGather()
        {
            // Without a txtMin value the gather covers 14 matches; the handler presses Cancel once
            // progress reaches the second of them.
            var t = Run(SignIn + "click Gather Matches\nshow\n", "", p => p.FindByName<Label>("labelStatus").PropertyChanged += (s, e) =>
            {
                if (((Label)s).FormattedText?.ToString() is string text && text.StartsWith("Gathering match details") && text.EndsWith("(2 of 14)"))
                    ((IButtonController)p.FindByName<Button>("buttonCancel")).SendClicked();
            });
            Assert.Contains("Canceled gathering MyHeritage data.", t);
            // Some segments were stored before the cancel took effect, but not all of them.
            Assert.InRange(Count("select count(*) from MH_Chromo"), 1, 10);
        }

        [Fact]
        public void ImportLoadsTheExportedMatchAndSegmentFiles()
        {
            // A new temporary folder for each run, so files from other tests can't be picked up.
            var dir = Directory.CreateTempSubdirectory("mh-export").FullName;
            // Two match guids built in the same dnamatch-kit-match form that the gather stores.
            string a = "dnamatch-" + Kit + "-D-11111111-2222-3333-4444-555555555555", b = "dnamatch-" + Kit + "-D-66666666-7777-8888-9999-000000000000";
            // The first name is quoted because it contains a comma; the import must keep it whole.
            File.WriteAllLines(Path.Combine(dir, "matches.csv"), new[] { "DNA Match ID,Name,Estimated relationship,Total cM shared,Tree link",
                a + ",\"Lund, Eva\",2nd cousin,210.5,", b + ",Ole Dahl,3rd - 4th cousin,61.2," });
            // Two segments belong to the first match and one to the second, three in all.
            File.WriteAllLines(Path.Combine(dir, "segments.csv"), new[] { "DNA Match ID,Name,Chromosome,Start Location,End Location,Centimorgans,SNPs",
                a + ",Eva Lund,3,1000000,9000000,12.5,4000", a + ",Eva Lund,9,2000000,8000000,8.1,2100", b + ",Ole Dahl,3,1500000,7000000,7.3,1900" });
            // No web sign-in is needed: each file command sets the file that the following pick
            // button will choose.
            var t = Run("wait 2\nclick Gather\nclick MyHeritage\nfile " + dir + "/matches.csv\nclick buttonMatchPick\nfile " + dir + "/segments.csv\nclick buttonChromoPick\nclick Load Files\nshow\n");
            Assert.Contains("Files loaded successfully.", t);
            // matchid must equal the part of the guid from position 49 on, and the names must come
            // through without their CSV quotes.
            Assert.Equal(2, Count("select count(*) from MH_Match where testid = '" + Kit + "' and matchid = substr(guid,49,38) and name in ('Lund, Eva', 'Ole Dahl')"));
            Assert.Equal(3, Count("select count(*) from MH_Chromo where guid1 = '" + Kit + "'"));
        }

        [Fact]
        public void ReportOfOneStatsRowWritesOnlyThatFile()
        {
            // The row's Report button, pressed once the gather has finished.
            Run(SignIn + "click Gather Matches\n", "", p => p.FindByName<Label>("labelStatus").PropertyChanged += (s, e) =>
            {
                // The first row's report is run only once the gather has finished, with the same
                // command its Report button uses.
                if (e.PropertyName == "FormattedText" && ((Label)s).FormattedText.ToString() == "Finished gathering MyHeritage data.")
                    p.ReportCommand.Execute(p.ks[0]);
            });
            // Single fails if any other CSV exists, which is why Run turns auto report off.
            var file = Directory.GetFiles(AppSettings.DBFolder, "*.csv").Single();
            Assert.EndsWith("Helen Carter_MyHeritage_Matches.csv", file);
            // Compare the 14 match rows that the same unfiltered gather leaves in the reset test.
            Assert.Equal(15, File.ReadAllLines(file).Length);
        }

        [Fact]
        public async Task SyncToGFUploadsAndMarksTheUnsyncedRows()
        {
            var token = await GFServiceTests.GFToken();
            // The token reaches AppSettings.Token through Licensed.
            var t = Run(SignIn + "click Gather Matches\nclick Sync to GF\nshow\n", token);
            Assert.Contains("Finished syncing data to GF.", t);
            foreach (var table in new[] { "MH_Match", "MH_ICW", "MH_Chromo" })
            {
                Assert.True(Count("select count(*) from " + table) > 0);
                // Every row of each table must carry a sync mark after the upload.
                Assert.Equal(0, Count("select count(*) from " + table + " where GF_Sync is null"));
            }
        }

        [Fact]
        public void ResetClearsJustThatCategory()
        {
            // Resets two categories after a full gather; the other two must be left alone.
            var t = Run(SignIn + "click Gather Matches\nclick Reset Chromosome\nclick Reset Trees\nshow\n");
            Assert.Contains("1: Segments: 0", t);
            Assert.Equal(0, Count("select count(*) from MH_Chromo") + Count("select count(*) from MH_Ancestors"));
            // Resetting trees also clears each match's tree run date.
            Assert.Equal(0, Count("select count(*) from MH_Match where treeRunDate is not null"));
            // All 14 matches keep their ICW and triangulation run dates.
            Assert.Equal(14, Count("select count(*) from MH_Match where icwRunDate is not null and triagRunDate is not null"));
            Assert.True(Count("select count(*) from MH_ICW") > 0);
        }

        [Fact]
        public async Task PasswordLoginOpensTheSessionOnlyWithTheRightPassword()
        {
            // Only the sites are started; GatherMH is driven directly, without running the
            // program.
            TestSites.Start();
            var folder = Directory.CreateTempSubdirectory("mh").FullName;
            await new DBManager { ExportDir = folder }.InitDB("mh.db", true);
            // The third argument is an empty string.
            var mh = new GatherMH(folder, "mh.db", "");
            Assert.False(await mh.Login("mark@example.com", "wrong", CancellationToken.None));
            // A failed login returns false and leaves the site's message in ErrorMsg.
            Assert.Equal("Invalid username or password", mh.ErrorMsg);
            Assert.True(await mh.Login("mark@example.com", "heritage2", CancellationToken.None));
            // GetKits runs before GatherProfiles, whose result is read from pil.
            await mh.GetKits();
            await mh.GatherProfiles();
            Assert.Equal("Mark Novak", mh.pil.Single().name);
        }
    }
}
