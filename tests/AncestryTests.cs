/*
 * These tests drive the app's Ancestry gather page through scripted UI steps against the test
 * sites, then check what the page shows, what lands in the SQLite database and which files are
 * written. Each UI test goes through Run, which reaches the page from Home through the Gather and
 * Ancestry tiles. Run hands the page to setup, so a test can record status texts or act while a
 * gather runs. Count reads the database afterwards, always for the one test guid in Ruth. One test
 * calls GatherAncestry directly for the password and MFA logins and for tag handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DNAParse;
using Foundation;
using Genetic.Family.CLM3D;
using RalvoVo;
using RalvoVo.Views.Gather;
using SQLite;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    public class AncestryTests
    {
        /// <summary>
        /// The test guid that every Count query filters on, bound to its only ? parameter.
        /// </summary>
        private const string Ruth = "373F8491-262F-5EC2-99DD-BC7DD1E38AE9";
        /// <summary>
        /// A browse step that carries the credentials in the query; callers append the password, so
        /// "ancestry1" signs in and "wrong" is refused.
        /// </summary>
        private const string SignIn = "browse https://www.ancestry.com/account/signin?username=ruth@example.com&password=";
        private const string Login = "click Web Login\n" + SignIn + "ancestry1\n";
        /// <summary>
        /// Tests whose counts include ICW or ethnicity rows add these two toggles before Gather
        /// Matches.
        /// </summary>
        private const string All = "toggle SwitchICW\ntoggle SwitchEthnicity\n";

        // From Home behind the subscription check to the Ancestry tile, which shows a new page (GatherPage keeps the
        // one it made in a static field); setup gets that page and the status texts it shows.
        private static string Run(string script, Action<AncestryGatherPage, List<string>> setup = null, string gfToken = "")
        {
            // The script runs from a fresh home, and texts is a new list for each call, so one
            // Run's recorded texts never mix with another's.
            TestSites.NewHome();
            var texts = new List<string>();
            return TestSites.Licensed("wait 2\nclick Gather\nclick Ancestry\n" + script, () =>
            {
                // The page is built here instead of by the tile, and handed to GatherPage under
                // ancgPage, so the page the tile shows is this instance whose labels are hooked
                // below.
                var page = new AncestryGatherPage();
                TestSites.GatherPage("ancgPage", page);
                var status = page.FindByName<Label>("labelStatus");
                var remaining = page.FindByName<Label>("labelRemaining");
                // Every property change of either label appends that label's current text, so
                // texts interleaves status and remaining lines in order, repeats and nulls
                // included.
                status.PropertyChanged += (s, e) => texts.Add(status.FormattedText?.ToString());
                remaining.PropertyChanged += (s, e) => texts.Add(remaining.FormattedText?.ToString());
                // setup runs after the two handlers above, so a test's own labelStatus handler
                // fires after its text is added and can read it with texts.Last().
                setup?.Invoke(page, texts);
            }, gfToken);
        }

        private static int Count(string sql)
        {
            // A new connection for each query, disposed on return; the sql must have exactly one
            // ?, which gets Ruth.
            using var db = new SQLiteConnection(Path.Combine(AppSettings.DBFolder, AppSettings.DBName));
            return db.ExecuteScalar<int>(sql, Ruth);
        }

        /// <summary>
        /// ICW rows are counted through the match guids of Ruth's test in Ancestry_matchGroups, not
        /// by a test column; Trees below does the same.
        /// </summary>
        private const string Icw = "select count(*) from Ancestry_ICW where matchid in (select matchGuid from Ancestry_matchGroups where testGuid = ?)";
        private const string Trees = "select count(*) from Ancestry_matchTrees where matchid in (select matchGuid from Ancestry_matchGroups where testGuid = ?)";

        [Fact]
        public void WebLoginListsTheTestsAndWebLogoutEndsTheSession()
        {
            string session = null;
            List<string> status = null;
            // Each show marks the transcript with "> show\n", so splitting on it gives shown[0]
            // for everything before the first show and shown[n] for the output of the n-th show.
            var t = Run("click Web Login\n" + SignIn + "wrong\nshow\n" + SignIn + "ancestry1\nshow\nclick CollapseBtn\nclick Web Logout\n" +
                "browse https://www.ancestry.com/account/signout?returnUrl=https%3A%2F%2Fwww.ancestry.com\nshow\n", (p, texts) =>
                p.FindByName<Label>("labelStatus").PropertyChanged += (s, e) =>
                {
                    // status becomes the same list as texts, so status[0] is the first text either
                    // label showed, which must be the login message.
                    status = texts;
                    // ??= keeps the cookie value from the first time the logged-in text appears;
                    // Session() may still be null then, and a later pass fills it.
                    if (texts.Last() == "You are logged into Ancestry.") session ??= Session()?.Value;
                });
            var shown = t.Split("> show\n");
            Assert.Contains("The username or password is incorrect", shown[0]);
            Assert.StartsWith("WebViewPage", shown[1]);
            Assert.Equal("Login successful. Gathering profiles...", status[0]);
            foreach (var s in new[] { "You are logged into Ancestry.", "Ruth Ellis", "Walter Ellis" })
                Assert.Contains(s, shown[2]);
            Assert.StartsWith("AncestryGatherPage", shown[3]);
            // After Web Logout and the signout page, the shared cookie storage no longer holds the
            // session cookie.
            Assert.Null(Session());
            // Sites.Url turns the public address into the test site's. The session saved before
            // logout must now get 401 from the kits API.
            var res = new HttpClient().GetAsync(Sites.Url("https://www.ancestry.com/api/kits?session=" + session)).Result;
            Assert.Equal(401, (int)res.StatusCode);
        }

        private static NSHttpCookie Session()
        {
            // SingleOrDefault throws if two matching session cookies are stored, and gives null
            // when there is none.
            return NSHttpCookieStorage.SharedStorage.Cookies.SingleOrDefault(c => c.Domain == "www.ancestry.com" && c.Name == "session");
        }

        [Fact]
        public void ChoosingATestShowsItsStats()
        {
            // Gathers for the test chosen after login, then picks Walter's test and shows the
            // stats, then picks Ruth's and shows them again.
            var t = Run(Login + All + "click Gather Matches\npick comboProfile Walter Ellis\nshow\npick comboProfile Ruth Ellis\nshow\n");
            var shown = t.Split("> show\n");
            // shown[1] is Walter's view: his guid in textGMP, zero counts everywhere and two tags.
            // shown[2] is Ruth's, after the gather.
            Assert.Contains("[textGMP] \"88D2FB88-B003-5585-B422-769DF5A6D50D\"", shown[1]);
            foreach (var s in new[] { "Matches: 0 (0 with segment info)", "ICW: 0", "Trees: 0 (0 people)", "Ethnicity: 0", "Tags: 2" })
                Assert.Contains(s, shown[1]);
            foreach (var s in new[] { "Matches: 14 (14 with segment info)", "ICW: 60", "Trees: 6 (30 people)", "Ethnicity: 14", "Tags: 2" })
                Assert.Contains(s, shown[2]);
        }

        [Fact]
        public void GatherStoresTheRangeOnceAndSwapsAReversedRange()
        {
            List<string> texts = null;
            // Min 300 and max 20 are typed in reverse order. The gather must still finish and
            // report tree progress and time remaining.
            var t = Run(Login + All + "type txtMin 300\ntype txtMax 20\nclick Gather Matches\nshow\n", (p, x) => texts = x);
            Assert.Contains("Finished gathering Ancestry data.", texts);
            Assert.Contains(texts, x => x?.StartsWith("Gathering trees — ") == true);
            Assert.Contains(texts, x => x?.StartsWith("Time remaining is ") == true);
            var counts = new[] { "select count(*) from Ancestry_matchGroups where testGuid = ?", Icw, Trees,
                "select count(*) from Ancestry_matchEthnicity where testGuid = ?", "select count(*) from Ancestry_matchDetail where testGuid = ?" };
            // first holds the counts in the order of counts: groups, ICW, trees, ethnicity,
            // detail.
            var first = counts.Select(Count).ToList();
            Assert.Equal(8, first[0]);
            // The tree rows are written as 3 * 5; for all 14 matches the page showed "Trees: 6 (30
            // people)".
            Assert.Equal(new[] { 32, 3 * 5, 8, 8 }, first.Skip(1));

            // The same gather with the range typed as 20 to 300 gives equal counts, so the
            // reversed range was read as 20 to 300.
            Run(Login + All + "type txtMin 20\ntype txtMax 300\nclick Gather Matches\n");
            Assert.Equal(first, counts.Select(Count));
            // No stored match lies outside 20 to 300 cM.
            Assert.Equal(0, Count("select count(*) from Ancestry_matchGroups where testGuid = ? and (sharedCentimorgans < 20 or sharedCentimorgans > 300)"));
        }

        [Fact]
        public void CancelStopsARunningGather()
        {
            var t = Run(Login + All + "click Gather Matches\nshow\n", (p, texts) =>
            {
                var cancel = p.FindByName<Button>("buttonCancel");
                p.FindByName<Label>("labelStatus").PropertyChanged += (s, e) =>
                {
                    // When the newest recorded text is the segment-info progress, the Cancel
                    // button is tapped through IButtonController.SendClicked, which raises Clicked
                    // the way a tap does.
                    if (texts.LastOrDefault()?.StartsWith("Gathering segment info — ") == true) ((IButtonController)cancel).SendClicked();
                };
            });
            Assert.Contains("Canceled gathering Ancestry data.", t.Split("> show\n")[1]);
            // Cancel came during segment info: all 14 match groups were stored, but no ICW rows.
            Assert.Equal(14, Count("select count(*) from Ancestry_matchGroups where testGuid = ?"));
            Assert.Equal(0, Count(Icw));
        }

        [Fact]
        public void ReportsWriteTheFilesTheClusterPageReads()
        {
            var t = Run(Login + All + "type txtMin 20\ntype txtMax 300\nclick Gather Matches\n", (p, texts) =>
                p.FindByName<ListView>("lstStats").ItemTapped += (s, e) => p.ReportCommand.Execute(e.Item));
            // Report files share the prefix display name, underscore, test guid, underscore, and
            // differ only in the suffix (m.csv, icw.csv, trees.csv, ethnicity.csv).
            var name = Path.Combine(AppSettings.DBFolder, "Ruth_Ellis_" + Ruth + "_");
            var m = File.ReadAllLines(name + "m.csv");
            Assert.Equal("MatchID,Name,SharedCM,Notes,TreeURL,MatchURL,TreePrivate", m[0]);
            // Nine lines: the header plus eight matches.
            Assert.Equal(9, m.Length);
            // A match at 233.4 cM keeps its pedigree tree link and is flagged True in TreePrivate.
            Assert.Contains(m, l => l.Contains(",Cora Marsh,233.4,,http://trees.ancestry.com/pt/pedigree.aspx?tid=") && l.EndsWith(",True"));
            Assert.Equal("MatchID,ICWID", File.ReadLines(name + "icw.csv").First());
            Assert.Equal(25, File.ReadAllLines(name + "icw.csv").Length);
            Assert.True(File.Exists(name + "trees.csv") && File.Exists(name + "ethnicity.csv"));

            // Clears the CSVs from the first run, so the check below sees only what the single-row
            // report writes.
            foreach (var f in Directory.GetFiles(AppSettings.DBFolder, "*.csv"))
                File.Delete(f);
            // The second stats row's Report button: only that row's report.
            Run(Login + "select lstStats 1\n", (p, texts) =>
                p.FindByName<ListView>("lstStats").ItemTapped += (s, e) => p.ReportCommand.Execute(e.Item));
            // Split('_').Last() keeps only the suffix, e.g. "Ruth_Ellis_<guid>_icw.csv" gives
            // "icw.csv".
            Assert.Equal(new[] { "icw.csv" }, Directory.GetFiles(AppSettings.DBFolder, "*.csv").Select(f => f.Split('_').Last()));
        }

        [Fact]
        public void SyncUploadsTheUnsyncedMatchesOfTheRangeOnce()
        {
            List<string> texts = null;
            // A real GF token; Run passes it to Licensed so Sync to GF can upload.
            var token = GFServiceTests.GFToken().Result;
            // After gathering, min becomes 50 and Sync runs twice; the second sync must find
            // nothing left to send.
            Run(Login + "toggle SwitchICW\nclick Gather Matches\ntype txtMin 50\nclick Sync to GF\nclick Sync to GF\n", (p, x) => texts = x, token);
            // Nine matches are marked with GF_Sync, and none of them is under 50 cM.
            Assert.Equal(9, Count("select count(*) from Ancestry_matchGroups where testGuid = ? and GF_Sync is not null"));
            Assert.Equal(0, Count("select count(*) from Ancestry_matchGroups where testGuid = ? and GF_Sync is not null and sharedCentimorgans < 50"));
            Assert.True(Count("select count(*) from Ancestry_ICW where GF_Sync is not null and matchid in (select matchGuid from Ancestry_matchGroups where testGuid = ?)") > 0);
            // Two "Finished syncing" texts split the joined log into three parts: syncs[0] before
            // the first finish, syncs[1] between the two finishes.
            var syncs = string.Join("\n", texts).Split("Finished syncing data to GF.");
            Assert.Equal(3, syncs.Length);
            Assert.Contains("AncestryMatch — 100.0% complete (9 of 9)", syncs[0]);
            // The second sync counts 0 of 0, so matches already marked are not sent again.
            Assert.Contains("AncestryMatch — 100.0% complete (0 of 0)", syncs[1]);
            Assert.DoesNotContain("(9 of 9)", syncs[1]);
        }

        [Fact]
        public void ResetClearsJustThatKindOfData()
        {
            // Reset Trees, ICW and Segment Info run one after another on a full gather.
            Run(Login + All + "click Gather Matches\nclick Reset Trees\nclick Reset ICW\nclick Reset Segment Info\n");
            Assert.Equal(0, Count(Trees));
            Assert.Equal(0, Count(Icw));
            // Resets clear the ICW and tree run dates as well as the rows, so those steps would
            // run again on the next gather.
            Assert.Equal(0, Count("select count(*) from Ancestry_matchGroups where testGuid = ? and (icwRunDate is not null or treeRunDate is not null)"));
            // Ethnicity and detail rows (14 each) are untouched by these three resets.
            Assert.Equal(14, Count("select count(*) from Ancestry_matchEthnicity where testGuid = ?"));
            Assert.Equal(0, Count("select count(*) from Ancestry_matchGroups where testGuid = ? and fetchedSegmentInfo"));
            Assert.Equal(14, Count("select count(*) from Ancestry_matchDetail where testGuid = ?"));

            // An account without tests leaves no test chosen: Reset says what went wrong.
            var site = TestSites.StartWith("www.ancestry.com.site.json", json => ((Newtonsoft.Json.Linq.JArray)json["accounts"][0]["kits"]).Clear());
            var t = TestSites.Against(site, () => Run(Login + "click Reset Trees\nshow\n"));
            // The index error reaches labelStatus as text, and the transcript has no "error:"
            // line.
            Assert.Contains("[labelStatus] \"Index was out of range.", t);
            Assert.DoesNotContain("error:", t);
        }

        [Fact]
        public async Task PasswordLoginAsksTheMfaAccountForItsCode()
        {
            // Only prepares the home and the licensed session; the gather page is used here
            // through GatherAncestry directly.
            Run("");
            var dc = new GatherAncestry(AppSettings.DBFolder, AppSettings.DBName, null);
            Assert.False(await dc.Login("ruth@example.com", "wrong", CancellationToken.None));
            // A wrong password gives an error with no word about MFA.
            Assert.DoesNotContain("mfa", dc.ErrorMsg.ToLowerInvariant());
            Assert.True(await dc.Login("ruth@example.com", "ancestry1", CancellationToken.None));

            // A new instance for the MFA account, with its own ErrorMsg.
            dc = new GatherAncestry(AppSettings.DBFolder, AppSettings.DBName, null);
            // The four-argument Login takes the MFA code: with null it fails with a message naming
            // MFA, and with the code it succeeds.
            Assert.False(await dc.Login("owen@example.com", "ancestry2", null, CancellationToken.None));
            Assert.Contains("mfa", dc.ErrorMsg.ToLowerInvariant());
            Assert.True(await dc.Login("owen@example.com", "ancestry2", "731904", CancellationToken.None));
            await dc.GatherProfiles();
            // GatherProfiles fills pil; Single throws unless exactly one profile has that name.
            var kit = dc.pil.Single(p => p.name == "Owen Price").guid;

            // The Kit search page reads Tags without awaiting GatherStats, then adds matches to one.
            var stats = dc.GatherStats(kit);
            // Tags already holds both names, in this order, before GatherStats is awaited.
            Assert.Equal(new[] { "Paternal side", "Brick wall" }, dc.Tags.Keys);
            await stats;
            // The match id is read from the site data, so the tag goes onto a match the site knows
            // for the third kit.
            var match = (string)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "www.ancestry.com.site.json")))["kits"][2]["matches"][0]["id"];
            await dc.AddExistingTag(kit, new List<string> { match }, "Brick wall", CancellationToken.None, null);
            using var db = new SQLiteConnection(Path.Combine(AppSettings.DBFolder, AppSettings.DBName));
            // After the add, the kit has three DNA_Tag rows named Brick wall.
            Assert.Equal(3, db.ExecuteScalar<int>("select count(*) from DNA_Tag where testguid = ? and name = 'Brick wall'", kit));
        }

        [Fact]
        public void TheFiveTilesOpenTheFiveGatherPages()
        {
            var t = Run("show\nback\nclick 23andMe\nshow\nback\nclick FTDNA\nshow\nback\nclick MyHeritage\nshow\nback\nclick GEDmatch\nshow\n");
            // Skip(1) drops the text before the first show; the first word of each shown page is
            // its type.
            var pages = t.Split("> show\n").Skip(1).Select(s => s.Split(' ')[0]);
            Assert.Equal(new[] { "AncestryGatherPage", "MeAnd23GatherPage", "FTDNAGatherPage", "MyHeritageGatherPage", "GEDmatchGatherPage" }, pages);
        }
    }
}
