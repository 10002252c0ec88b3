/*
 * Drives the GEDmatch gather page with console scripts and checks the status history, the
 * transcript, table counts and the CSV reports. Each Run builds a new GEDmatchGatherPage and
 * registers it with TestSites.GatherPage inside the setup callback. Every text change of the four
 * status labels is then recorded in said and passed to onStatus, which a test replaces to react
 * mid-run by canceling or clicking Report. xUnit makes a new instance for each test, so said,
 * onStatus and page start fresh each time. A second Run with newHome false keeps the database,
 * which the once-only and reset checks rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalvoVo;
using RalvoVo.Views.Gather;
using SQLite;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    // The GEDmatch page, from Gather behind the subscription check, against the account alice@example.org of
    // stubs/Sites/data/dev.dnaservice.example.site.json; kit T100001 has 13 matches from 10 to 2000 cM.
    public class GEDmatchTests
    {
        private const string Login = "type UserName alice@example.org\ntype Password helix42\nclick Login\n";
        /// <summary>
        /// Adds the 10 to 2000 cM range, covering all 13 matches of the kit, plus the triangulation
        /// switch and the gather click.
        /// </summary>
        private const string Gather = Login + "type txtMin 10\ntype txtMax 2000\ntoggle SwitchTriag\nclick Gather Matches\n";

        private GEDmatchGatherPage page;
        /// <summary>
        /// Holds entries of the form "label: text" in order, so assertions can look for an exact
        /// status line.
        /// </summary>
        private List<string> said = new List<string>();
        /// <summary>
        /// Does nothing by default; tests that react to a status replace it before calling Run.
        /// </summary>
        private Action<string> onStatus = s => { };

        // The page is the program's one GEDmatch page (GatherPage keeps it), made new for each run.
        private string Run(string script, string token = "", bool newHome = true)
        {
            // With newHome false the previous run's home and database stay, so a second run sees
            // what the first stored.
            if (newHome)
                TestSites.NewHome();
            return TestSites.Licensed("wait 2\nclick Gather\nclick GEDmatch\n" + script, () =>
            {
                page = new GEDmatchGatherPage();
                TestSites.GatherPage("gPage", page);
                foreach (var name in new[] { "labelStatus", "labelStatusICW", "labelStatusChromo", "labelStatusTree" })
                {
                    var label = page.FindByName<Label>(name);
                    label.PropertyChanged += (s, e) =>
                    {
                        var text = label.FormattedText?.ToString() ?? label.Text;
                        // Only text changes are recorded; other property changes on the label are
                        // ignored. FormattedText is read first, with Text as the fallback when it
                        // is null.
                        if (e.PropertyName == "FormattedText" || e.PropertyName == "Text")
                        {
                            said.Add(name + ": " + text);
                            onStatus(text);
                        }
                    };
                }
            }, token);
        }

        /// <summary>
        /// The table and condition are concatenated into the SQL. The default 1=1 counts every row.
        /// </summary>
        private static long Count(string table, string where = "1=1")
        {
            using (var db = new SQLiteConnection(Path.Combine(AppSettings.DBFolder, AppSettings.DBName)))
                return db.ExecuteScalar<long>("select count(*) from " + table + " where " + where);
        }

        private static long[] Counts()
        {
            // The order is GM_Match, GM_Kit, GM_Segment, GM_ICW, GM_Triag, WikiTree trees, then
            // DGIndividual. Every expected array below follows it.
            return new[] { Count("GM_Match"), Count("GM_Kit"), Count("GM_Segment"), Count("GM_ICW"), Count("GM_Triag"), Count("DGTree", "source='WikiTree'"), Count("DGIndividual") };
        }

        [Fact]
        public void LoginSavesTheCredentialAndShowsKitsAndStats()
        {
            // The failed login leaves Cancel on; the next login is canceled as it starts, the one after goes through.
            var canceled = false;
            onStatus = s =>
            {
                if (!canceled && page.FindByName<Button>("buttonCancel").IsEnabled && s.StartsWith("Logging into"))
                {
                    canceled = true;
                    var ui = SynchronizationContext.Current;
                    ui.Post(_ => ui.Post(_ => ((IButtonController)page.FindByName<Button>("buttonCancel")).SendClicked(), null), null);
                }
            };
            // SwitchRemember is turned on before the third, successful login so that login is
            // saved. The profile is typed afterwards to check that the picker stays disabled.
            var t = Run("type UserName alice@example.org\ntype Password wrong\nclick Login\nshow\ntype Password helix42\nclick Login\n" +
                        "toggle SwitchRemember\nclick Login\nshow\ntype entryProfile T100002\nshow\nclick Credentials\nshow\n");
            Assert.Contains("labelStatus: Login failed.", said);
            Assert.Contains("labelStatus: Canceled logging into GEDmatch.", said);
            Assert.DoesNotContain("error:", t);
            // Index 2 is the show after the successful login, index 3 the one after typing the
            // profile, and index 4 the one on the credential page.
            var shown = t.Split("> show\n");
            Assert.Contains("0: Alice Baker *", shown[2]);
            Assert.Contains("1: Robert Baker", shown[2]);
            Assert.Contains("1: alice@example.org *", shown[2]);
            Assert.Contains("0: Matches: 0 | Gather | Report", shown[2]);
            Assert.Contains("Picker [comboProfile] \"Alice Baker\" (disabled)", shown[3]);
            Assert.Contains("CredentialPage \"GEDmatch\"", shown[4]);
            Assert.Contains("0: alice@example.org", shown[4]);
            // Exactly one GEDmatch credential with the typed username and password must be stored.
            Assert.Single(AppSettings.Credentials, c => c.Company == "GEDmatch" && c.Username == "alice@example.org" && c.Password == "helix42");
        }

        [Fact]
        public void GatherStoresMatchesSegmentsICWTriangulationAndTreesOnce()
        {
            Run(Gather);
            var first = Counts();
            // Expected counts are 13 matches, 13 kits, 52 segments, 68 ICW, 76 triangulations, 4
            // WikiTree trees and 27 individuals.
            Assert.Equal(new long[] { 13, 13, 52, 68, 76, 4, 27 }, first);
            Assert.Equal(13, Count("GM_Match", "kita='T100001' and shared between 10 and 2000"));
            Assert.Equal(1, Count("DNA_Kits", "company='GEDmatch' and guid='T100001' and name='Alice Baker'"));
            // The percentage is the match's position over 13: 1 of 13 is 7.69, shown as 7.7, and 2
            // of 13 is 15.38, shown as 15.4.
            Assert.Contains("labelStatus: Gathering details of Helen Hollis — 7.7% complete (1 of 13)", said);
            Assert.Contains("labelStatus: Gathering details of Ruth Quinn — 15.4% complete (2 of 13)", said);
            Assert.Contains("labelStatus: Finished gathering GEDmatch data.", said);

            // The second gather on the same database leaves every count unchanged, so nothing is
            // stored twice. Both switches come back on.
            var again = Run(Gather + "show\n", newHome: false);
            Assert.Contains("Switch [SwitchTriag] on", again);
            Assert.Contains("Switch [SwitchTree] on", again);
            Assert.Equal(first, Counts());
        }

        [Fact]
        public void CancelStopsTheGather()
        {
            var details = 0;
            onStatus = s =>
            {
                // The pre-increment equals 3 only once, so Cancel is clicked exactly once, on the
                // third details status.
                if (s.StartsWith("Gathering details") && ++details == 3)
                    ((IButtonController)page.FindByName<Button>("buttonCancel")).SendClicked();
            };
            Run(Gather);
            Assert.Contains("labelStatus: Canceled gathering GEDmatch data.", said);
            // Between 1 and 51 segments means some details were saved but not all 52.
            Assert.InRange(Count("GM_Segment"), 1, 51);
        }

        [Fact]
        public void ReportsWriteTheCLM3DMatchAndICWFiles()
        {
            // The console clicks no buttons inside list rows, so the Matches row's Report is clicked here once gathered.
            onStatus = s =>
            {
                // After the gather finishes, the Report button of row 0, the Matches row, is
                // clicked, which writes only the m.csv file checked next.
                if (s == "Finished gathering GEDmatch data.")
                {
                    var row = (ViewCell)((ITemplatedItemsView<Cell>)page.FindByName<ListView>("lstStats")).TemplatedItems[0];
                    ((IButtonController)((StackLayout)row.View).Children.OfType<Button>().Single(b => b.Text == "Report")).SendClicked();
                }
            };
            Run("toggle SwitchAutoReport\n" + Gather);
            var stem = Path.Combine(AppSettings.DBFolder, "Alice_Baker_T100001_GEDmatch_");
            Assert.Equal(new[] { stem + "m.csv" }, Directory.GetFiles(AppSettings.DBFolder, "*GEDmatch*"));

            // The second run keeps the database and writes the remaining reports with Run Report.
            Run(Login + "click Run Report\n", newHome: false);
            var m = File.ReadAllLines(stem + "m.csv");
            Assert.Equal("MatchID,Name,SharedCM,TreeURL", m[0]);
            // 14 lines are the header plus the 13 matches.
            Assert.Equal(14, m.Length);
            Assert.StartsWith("A412873,Helen Hollis,1712.6,", m[1]);
            Assert.Contains("K551902,Thomas Hollis,412.3,", m);
            var icw = File.ReadAllLines(stem + "ICW.csv");
            Assert.Equal("MatchID,MatchName,ICWID,ICWName", icw[0]);
            Assert.Contains("A412873,Helen Hollis,K551902,Thomas Hollis", icw);
            // The ICW report holds no row naming kit T100002.
            Assert.DoesNotContain(icw, l => l.Contains("T100002"));
            foreach (var kind in new[] { "chromosomes", "triangulation", "ancestors" })
                Assert.True(File.ReadAllLines(stem + kind + ".csv").Length > 1);
        }

        [Fact]
        public async Task SyncUploadsMatchesICWAndSegments()
        {
            var token = await GFServiceTests.GFToken();
            // The GF token from the shared service tests is passed to Licensed for the sync.
            Run(Gather + "click Sync to GF\n", token);
            Assert.Contains(said, s => s.StartsWith("labelStatus: Syncing to GF Match: 13 stored"));
            // The ICW status reports 60 stored, while GM_Ancestry holds 68 after the gather.
            Assert.Contains(said, s => s.StartsWith("labelStatus: Syncing to GF ICW: 60 stored"));
            Assert.Contains(said, s => s.StartsWith("labelStatus: Syncing to GF Chromo: 52 stored"));
            Assert.Contains("labelStatus: Finished syncing data to GF.", said);
        }

        [Fact]
        public void ResetClearsOneKindOfTheKitsData()
        {
            // Only GM_Segment and GM_Triag drop to zero; matches, kits, ICW and trees stay.
            Run(Gather + "click Reset Triangulation\nclick Reset Chromosome\n");
            Assert.Equal(new long[] { 13, 13, 0, 68, 0, 4, 27 }, Counts());
            // The second run keeps the database, so these resets act on the data left by the first
            // run.
            Run(Login + "click Reset ICW\nclick Reset Trees\n", newHome: false);
            Assert.Equal(new long[] { 13, 13, 0, 0, 0, 0, 0 }, Counts());
            // Reset ICW also returns icwdate to 0 on every match.
            Assert.Equal(0, Count("GM_Match", "icwdate <> 0"));
        }

        [Fact]
        public void WikiTreeTileStoresTheAncestors()
        {
            TestSites.NewHome();
            // Reached through the People menu, Gather is tried three times: with no ID, with a
            // wrong password, and with the right one.
            var t = TestSites.Licensed("wait 2\nclick People\nclick WikiTree\nclick Gather\nshow\n" +
                                       "type WikiTreeID Quinn-40\ntype UserName wt@example.org\ntype Password nope\nclick Gather\nshow\n" +
                                       "type Password tree99\nclick Gather\nshow\n");
            var shown = t.Split("> show\n");
            Assert.Contains("Label [Status] \"Please enter a WikiTree ID.\"", shown[1]);
            Assert.Contains("Label [Status] \"WikiTree login failed.\"", shown[2]);
            Assert.Contains("Label [Status] \"7 ancestors of Quinn-40 stored.\"", shown[3]);
            // The join counts individuals of the stored tree with that ID, and these must match
            // the seven ancestors reported.
            Assert.Equal(7, Count("DGIndividual i inner join DGTree t on i.treeid=t.Id", "t.treeid='Quinn-40' and i.source='WikiTree'"));
        }
    }
}
