/*
 * Drives the app's FTDNA gather page with console scripts run by TestSites.Licensed. Results are
 * checked in the returned transcript, the SQLite database in AppSettings.DBFolder, the CSV reports
 * written there and the page's private state. Expected counts come from the site JSON through
 * Matches. Run adds the menu navigation and gets a GF token, then hooks NavigationPage.Pushed so
 * the static field page holds the FTDNA page for Click and the onPage handlers. Each test starts
 * with TestSites.NewHome. The failure and no-kit cases start a modified copy of the site with
 * StartWith and run against it with Against.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DNAParse;
using Newtonsoft.Json.Linq;
using RalvoVo;
using RalvoVo.Views.Gather;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    // The FTDNA jobs, from the Gather menu's FTDNA tile behind the subscription check, against the
    // stand-in site's two kits (data/www.familytreedna.com.site.json).
    public class FTDNATests
    {
        /// <summary>
        /// Prefixed to most scripts so the gather, report, sync and reset clicks run while logged
        /// in as kit B100001.
        /// </summary>
        private const string Login = "type UserName B100001\ntype Password ftdna-one\nclick Login\n";

        /// <summary>
        /// Set by the Pushed handler in Run and replaced on every run. Click and the reflection in
        /// the gather test read whatever page the last run captured.
        /// </summary>
        private static FTDNAGatherPage page;

        // A program start: the Gather menu keeps its collector pages for the run, so the cached
        // page is dropped first. onPage sees the FTDNA page when it is pushed.
        private static string Run(string script, Action<FTDNAGatherPage> onPage = null)
        {
            TestSites.GatherPage("fPage", null);
            // Run is synchronous, so it blocks on the token with Result before passing it to
            // Licensed.
            var token = GFServiceTests.GFToken().Result;
            return TestSites.Licensed("wait 2\nclick Gather\nclick FTDNA\n" + script, () =>
            {
                ((NavigationPage)Application.Current.MainPage).Pushed += (s, e) =>
                {
                    // The type test skips any other pushed page, so page only ever holds an FTDNA
                    // gather page.
                    if (e.Page is FTDNAGatherPage p)
                    {
                        page = p;
                        onPage?.Invoke(p);
                    }
                };
            }, token);
        }

        /// <summary>
        /// Opens a new connection for each call, so it sees what the app committed. It returns the
        /// first column of the first row, which for these count(*) queries is the row count.
        /// </summary>
        private static int Count(string sql)
        {
            using (var db = new SQLite.SQLiteConnection(Path.Combine(AppSettings.DBFolder, AppSettings.DBName)))
                return db.ExecuteScalar<int>(sql);
        }

        /// <summary>
        /// Filters the first kit's matches by an inclusive cM range: Matches(20, 1000) keeps a 20
        /// cM and a 1000 cM match. Matches(0, 99999) stands for every match of the kit.
        /// </summary>
        private static JToken[] Matches(decimal min, decimal max)
        {
            var data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "www.familytreedna.com.site.json")));
            return data["kits"][0]["matches"].Where(m => (decimal)m["cm"] >= min && (decimal)m["cm"] <= max).ToArray();
        }

        /// <summary>
        /// SendClicked raises the button's Clicked event as a tap would. It needs page to be set
        /// already, so it is only called from handlers of a running script.
        /// </summary>
        private static void Click(string name)
        {
            ((IButtonController)page.FindByName<Button>(name)).SendClicked();
        }

        [Fact]
        public void SavedLoginFillsThePickerAndIsKeptAfterARestart()
        {
            TestSites.NewHome();
            var t = Run("click Credentials\ntype Username B100001\ntype Password ftdna-one\nclick Save\nclick Close\nshow\n");
            // The saved login appears in the profile picker at index 1.
            Assert.Contains("1: B100001 *", t);
            Assert.Contains("[UserName] \"B100001\"", t);

            // Clearing only the in-memory list before the second run means the entry shown
            // afterwards had to be loaded from storage again. The password shows as nine
            // asterisks, the length of ftdna-one.
            AppSettings.Credentials.Clear();
            t = Run("show\n");
            Assert.Contains("1: B100001 *", t);
            Assert.Contains("[Password] \"*********\"", t);
        }

        [Fact]
        public void LoginByKitNumberFillsTheKitAndItsStats()
        {
            TestSites.NewHome();
            // The failed login leaves Cancel on; the next login is canceled as it starts, the one after goes through.
            var canceled = false;
            // Three logins run in turn: the wrong password fails, the second is canceled by the
            // handler, and the third succeeds. The canceled flag makes the handler act only once
            // among its many property-change calls.
            var t = Run("type UserName B100001\ntype Password wrong\nclick Login\nshow\ntype Password ftdna-one\nclick Login\nshow\nclick Login\nshow\n", p =>
                p.FindByName<Label>("labelStatus").PropertyChanged += (s, e) =>
                {
                    if (!canceled && p.FindByName<Button>("buttonCancel").IsEnabled && ((Label)s).FormattedText?.ToString().StartsWith("Logging into") == true)
                    {
                        canceled = true;
                        var ui = SynchronizationContext.Current;
                        // Posting twice puts the click behind whatever the UI context already has
                        // queued, so it runs after this property-change handler returns rather
                        // than inside it.
                        ui.Post(_ => ui.Post(_ => Click("buttonCancel"), null), null);
                    }
                });
            Assert.Contains("Login failed. Invalid username or password", t);
            // Splitting on the show marker puts the second show's output, the one after the
            // canceled login, at index 2.
            Assert.Contains("[labelStatus] \"Canceled logging into FTDNA.\"", t.Split("> show\n")[2]);
            Assert.DoesNotContain("error:", t);
            Assert.Contains("[comboProfile] \"Ann Lee\"", t);
            Assert.Contains("[textGMP] \"WKbuDE7mGZqDjP==\"", t);
            Assert.Contains("0: Matches: 0 (0 with trees)", t);
            // After three login attempts, one DNA_Kits row holds both kit values, so repeated
            // logins add no second kit row.
            Assert.Equal(1, Count("select count(*) from DNA_Kits where id2 = 'B100001' and id3 = 'WKbuDE7mGZqDjP=='"));
        }

        [Fact]
        public void GatherStoresTheRangeWithItsDetailsOnce()
        {
            TestSites.NewHome();
            // Gather Matches is clicked twice. Because the counts below equal the in-range counts,
            // the second gather adds no duplicate rows. txtMinChromo 10 is why only segments of at
            // least 10 cM are counted.
            var t = Run(Login + "type txtMin 20\ntype txtMax 1000\ntype txtMinChromo 10\ntoggle SwitchAutoReport\nclick Gather Matches\nclick Gather Matches\nshow\n");
            Assert.Contains("Finished gathering FTDNA data.", t);

            var inRange = Matches(20, 1000);
            // Only matches with a tree that is not private are expected as trees; the others add
            // no DGTree row.
            var trees = inRange.Where(m => m["tree"] != null && !(bool)m["tree"]["private"]).ToArray();
            Assert.Contains("0: Matches: " + inRange.Length + " (" + trees.Length + " with trees)", t);
            Assert.Equal(inRange.Length, Count("select count(*) from FTDNA_Matches2 where totalCMf between 20 and 1000"));
            // With the range count above, equal totals show that no match outside 20 to 1000 cM
            // was stored.
            Assert.Equal(inRange.Length, Count("select count(*) from FTDNA_Matches2"));
            Assert.Equal(inRange.Sum(m => m["segments"].Count(s => (decimal)s["cm"] >= 10)), Count("select count(*) from FTDNA_Chromo2"));
            Assert.Equal(inRange.Sum(m => m["icw"].Count()), Count("select count(*) from FTDNA_ICW2"));
            Assert.Equal(trees.Length, Count("select count(*) from DGTree where source = 'FTDNA'"));
            Assert.Equal(trees.Sum(m => m["tree"]["people"].Count()), Count("select count(*) from DGIndividual"));

            // Reflection reads the page's private dc field. Its PCValues map, keyed by kind, holds
            // the per-kind count and progress message.
            var dc = (GatherFTDNA)typeof(FTDNAGatherPage).GetField("dc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
            Assert.Equal(inRange.Length, dc.PCValues["ICW"].cnt);
            Assert.Contains("of " + inRange.Length + " matches", dc.PCValues["Chromosome"].message);
            Assert.StartsWith("Trees: ", dc.PCValues["Tree"].message);
        }

        [Fact]
        public void AGatherThatFailsSaysSoAndLogsIt()
        {
            TestSites.NewHome();
            TestSites.Start();
            // The first match's tree loses its people list, so the gather fails partway through.
            var site = TestSites.StartWith("www.familytreedna.com.site.json", json => ((JObject)json["kits"][0]["matches"][0]["tree"]).Remove("people"));
            var t = TestSites.Against(site, () => Run(Login + "click Gather Matches\nshow\n"));
            Assert.Contains("[labelStatus] \"Error gathering FTDNA data.\"", t);
            Assert.DoesNotContain("Finished", t);
            // The failure is written to FTDNADebug.txt in the database folder as well as shown in
            // the status label.
            Assert.Contains("Error gathering FTDNA data — ", File.ReadAllText(Path.Combine(AppSettings.DBFolder, "FTDNADebug.txt")));
        }

        [Fact]
        public void CancelStopsTheGather()
        {
            TestSites.NewHome();
            var t = Run(Login + "toggle SwitchAutoReport\nclick Gather Matches\nshow\n", p =>
                p.FindByName<Label>("labelStatus").PropertyChanged += (s, e) =>
                {
                    // The click fires on a "Gathering match details" status while Cancel is
                    // enabled, so the gather is stopped after matches are listed but before
                    // details are done.
                    if (((Label)s).FormattedText?.ToString().StartsWith("Gathering match details") == true && p.FindByName<Button>("buttonCancel").IsEnabled)
                        Click("buttonCancel");
                });
            Assert.Contains("Canceled gathering FTDNA data.", t);
            // Fewer distinct matches with segments than matches in the site data shows the detail
            // pass stopped early.
            Assert.True(Count("select count(distinct eKit2) from FTDNA_Chromo2") < Matches(0, 99999).Length);
        }

        [Fact]
        public void ReportsOfOneRowOrTheKitAreTheFilesTheAnalysisPagesRead()
        {
            TestSites.NewHome();
            // The console reaches no button inside a list row, so a row's tap clicks its Report button.
            Run(Login + "toggle SwitchAutoReport\nclick Gather Matches\nselect lstStats 1\n", p =>
                p.FindByName<ListView>("lstStats").ItemTapped += (s, e) =>
                    ((IButtonController)((StackLayout)((ViewCell)((ITemplatedItemsView<Cell>)s).TemplatedItems[e.ItemIndex]).View).Children.OfType<Button>().Last()).SendClicked());
            var folder = AppSettings.DBFolder;
            Assert.Equal(new[] { "Ann_Lee_B100001_FTDNA_ICW.csv" }, Directory.GetFiles(folder, "*.csv").Select(Path.GetFileName));

            // Min above max gives an empty range, yet the match report holds every match below.
            // These fields therefore do not limit Run Report.
            var t = Run(Login + "type txtMin 99999\ntype txtMax 1\nclick Run Report\nshow\n");
            Assert.Contains("Finished creating FTDNA reports.", t);
            var m = File.ReadAllLines(Path.Combine(folder, "Ann_Lee_B100001_FTDNA_m.csv"));
            var icw = File.ReadAllLines(Path.Combine(folder, "Ann_Lee_B100001_FTDNA_ICW.csv"));
            var chromo = File.ReadAllLines(Path.Combine(folder, "Ann_Lee_B100001_FTDNA_chromosomes.csv"));
            Assert.Equal("MatchID,Name,SharedCM,TreeURL", m[0]);
            Assert.Equal("MatchID,MatchName,ICWID,ICWName", icw[0]);
            Assert.Equal("MatchID,Name,Chromosome,Start,End,cM,SNPs", chromo[0]);
            Assert.Equal(Matches(0, 99999).Length, m.Length - 1);
            var ids = m.Skip(1).Select(l => l.Split(',')[0]).ToList();
            // Every ICW partner and every chromosome row must refer to a match listed in the match
            // report.
            Assert.All(icw.Skip(1), l => Assert.Contains(l.Split(',')[2], ids));
            Assert.All(chromo.Skip(1), l => Assert.Contains(l.Split(',')[0], ids));
            Assert.Equal(Count("select count(*) from FTDNA_Chromo2"), chromo.Length - 1);
        }

        [Fact]
        public void SyncToGFUploadsAndMarksTheKitsData()
        {
            TestSites.NewHome();
            var t = Run(Login + "toggle SwitchAutoReport\nclick Gather Matches\nclick Sync to GF\nshow\n");
            Assert.Contains("Sync Matches/ICW/Chromo for this kit?", t);
            Assert.Contains("Finished syncing data to GF.", t);
            // The sync marks GF_Sync on the FTDNA_Matches, FTDNA_ICW and FTDNA_Chromo tables;
            // every row of each must be marked.
            Assert.Equal(Matches(0, 99999).Length, Count("select count(*) from FTDNA_Matches where GF_Sync is not null"));
            Assert.Equal(0, Count("select count(*) from FTDNA_ICW where GF_Sync is null"));
            Assert.Equal(0, Count("select count(*) from FTDNA_Chromo where GF_Sync is null"));

            // A login whose account has no kits leaves no kit chosen: the sync says it failed.
            TestSites.NewHome();
            // The first account's kits are emptied in the site copy, so the login picks no kit.
            var site = TestSites.StartWith("www.familytreedna.com.site.json", json => ((JArray)json["accounts"][0]["kits"]).Clear());
            t = TestSites.Against(site, () => Run(Login + "click Sync to GF\nshow\n"));
            Assert.Contains("[labelStatus] \"Error syncing to GF\"", t);
            // The failure shows only in the status label, not as an error line in the transcript.
            Assert.DoesNotContain("error:", t);
        }

        [Fact]
        public void ResetClearsOnlyItsKind()
        {
            TestSites.NewHome();
            // The first show follows only Reset Chromosome; the second follows Reset Trees and
            // Reset ICW.
            var t = Run(Login + "toggle SwitchAutoReport\nclick Gather Matches\nclick Reset Chromosome\nshow\nclick Reset Trees\nclick Reset ICW\nshow\n");
            var shows = t.Split("> show\n");
            Assert.Contains("2: Chromosome: 0", shows[1]);
            Assert.DoesNotContain("1: ICW: 0", shows[1]);
            Assert.Contains("(0 with trees)", shows[2]);
            Assert.Equal(0, Count("select count(*) from FTDNA_Chromo2"));
            Assert.Equal(0, Count("select count(*) from DGTree") + Count("select count(*) from DGIndividual"));
            // Reset ICW clears icw_date on every match, while the check below shows the FTDNA_ICW2
            // rows themselves remain.
            Assert.Equal(Matches(0, 99999).Length, Count("select count(*) from FTDNA_Matches2 where icw_date is null"));
            Assert.True(Count("select count(*) from FTDNA_ICW2") > 0);
        }
    }
}
