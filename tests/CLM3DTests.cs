/*
 * These tests drive the Collins-Leeds Method 3D page and its ClusterTool on gathered, file-based
 * and demo data. They check the HTML report that each run writes: which matches it holds, in what
 * order, and how many clusters. Kit builds a small database of one Ancestry kit. Licensed opens
 * the page behind the subscription check, with an optional setup before it and a hook on the page.
 * Report then reads the newest report named in the transcript. Later tests cover tags from a GF
 * bridge, anonymised names, cancelling, sort options and the WikiTree link of GEDmatch matches.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DatabaseCore;
using Genetic.Family.CLM3D;
using RalvoVo;
using RalvoVo.Views;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    public class CLM3DTests
    {
        /// <summary>
        /// The demo login; it leads to the Autosomal tiles without a subscription.
        /// </summary>
        private const string Demo = "type UserName demo\ntype Password demo\nclick Login\nclick Autosomal\n";
        private const string Open = "wait 2\nclick Autosomal\nclick Collins-Leeds Method 3D\n";

        // A licensed user's database with one gathered Ancestry kit: two families of matches in common with each
        // other (Hollis, Warner) and one match with none.
        private static async Task<string> Kit()
        {
            TestSites.NewHome();
            // DoNotVerify gives the Personal folder path even if it does not exist yet; the next
            // line creates it.
            var home = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify);
            Directory.CreateDirectory(home);
            var db = new DBManager { ExportDir = home };
            // The database is made in ExportDir, so reports land next to it in home.
            await db.InitDB("AlnoTro.db", true);
            await db.AddAncestryProfile(new Ancestry_Profiles { guid = "T1", name = "Ruth Ellis" });
            var matches = new[] { ("M1", "Dana Hollis", 200m), ("M2", "Peter Hollis", 120m), ("M3", "Grace Whitby", 80m), ("M4", "Owen Marsh", 110m),
                ("M5", "Laura Warner", 90m), ("M6", "Henry Warner", 60m), ("M7", "Ivy Calder", 40m), ("M8", "Fiona Shaw", 30m) };
            foreach (var (id, name, cm) in matches)
                await db.AddGroupItem(new Ancestry_matchGroups { testGuid = "T1", matchGuid = id, matchTestDisplayName = name, matchTestAdminDisplayName = name, sharedCentimorgans = cm });
            // Each unordered pair in a family is stored once, since the ordinal check keeps only a
            // before b: four matches give 6 ICW rows and three give 3, 9 in all, and M8 gets none.
            foreach (var family in new[] { new[] { "M1", "M2", "M3", "M4" }, new[] { "M5", "M6", "M7" } })
                foreach (var a in family)
                    foreach (var b in family.Where(b => string.CompareOrdinal(a, b) < 0))
                        await db.AddICWItem(new Ancestry_ICW { matchid = a, icwid = b });
            // Tree ancestors only for M1 and M2 (Hollis) and M5 (Warner), which gives the surname
            // filter something to find.
            foreach (var (id, surname) in new[] { ("M1", "Hollis"), ("M2", "Hollis"), ("M5", "Warner") })
                await db.AddMatchTreeItem(new Ancestry_matchTrees { matchid = id, personId = id + "P", surname = surname, given = "John", relid = 4 });
            return home;
        }

        private static string Licensed(string script, Action<CLM3DPage> onPage = null, Action setup = null)
        {
            // Open is put in front of every script, so each run starts at the Autosomal tiles and
            // opens the CLM3D page.
            return TestSites.Licensed(Open + script, () =>
            {
                setup?.Invoke();
                // setup runs before this hook is added. onPage gets every CLM3DPage that appears,
                // each time it appears.
                Application.Current.PageAppearing += (s, p) =>
                {
                    if (p is CLM3DPage c && onPage != null)
                        onPage(c);
                };
            });
        }

        // The report named in the status line.
        private static string Report(string t)
        {
            // The newest "Report written: path" in the transcript wins, with the path read up to
            // the closing quote; Last throws if none was written.
            var file = Regex.Matches(t, "Report written: ([^\"]+)\"").Last().Groups[1].Value;
            return File.ReadAllText(file);
        }

        [Fact]
        public void AutosomalTilesOpenTheirToolsAndDemoHidesTwo()
        {
            TestSites.NewHome();
            // The demo user sees the CLM3D and Chromosome Matrix tiles, but neither Kit Matches
            // nor GEDCOM to WATO.
            var demo = TestSites.Run(Demo + "show\nclick Collins-Leeds Method 3D\nshow\nback\nclick Chromosome Matrix App\nshow\n");
            Assert.DoesNotContain("Kit Matches", demo);
            Assert.DoesNotContain("GEDCOM to WATO", demo);
            Assert.Contains("CLM3DPage \"Collins-Leeds Method 3D\"", demo);
            Assert.Contains("CMAPage", demo);

            TestSites.NewHome();
            // Licensed first opens CLM3D, so back returns to the Autosomal tiles, where a
            // subscriber sees both hidden tiles.
            var t = Licensed("back\nclick Kit Matches\nshow\nback\nclick GEDCOM to WATO\nshow\n");
            Assert.Contains("KSKitSearchPage", t);
            Assert.Contains("GedcomToWatoPage", t);
        }

        [Fact]
        public async Task GatheredKitReportSurnamesAndEmptyRange()
        {
            var home = await Kit();
            // Max 250 keeps all eight matches of Kit (30 to 200 cM). SwitchUncluster is toggled so
            // the match with no ICW, M8, is listed too.
            var t = Licensed("pick comboKit (Ancestry) Ruth Ellis\ntype txtMax 250\ntoggle SwitchUncluster\nclick Run\nshow\n");
            var html = Report(t);
            Assert.Contains(Path.Combine(home, "Ruth_Ellis_CLM3D.html"), t);
            Assert.Contains("in 2 clusters", html);
            // Within the Hollis family the 110 cM match comes before the 80 cM one, and both come
            // before the Warner family.
            Assert.True(html.IndexOf("Owen Marsh") < html.IndexOf("Grace Whitby") && html.IndexOf("Grace Whitby") < html.IndexOf("Laura Warner"));
            Assert.Contains("Fiona Shaw", html);

            // With surname Hollis, only the family whose trees hold Hollis is reported.
            html = Report(Licensed("type txtSurname Hollis\nclick Run\nshow\n"));
            Assert.Contains("Peter Hollis", html);
            Assert.DoesNotContain("Laura Warner", html);

            t = Licensed("type txtMax 35\nclick Run\nshow\n");
            // Max 35 leaves at most the 30 cM match, which has no ICW, so no report is written and
            // the status says so.
            Assert.Contains("[labelStatus] \"No ICW found. Check the cM range and try again.\"", t);
        }

        [Fact]
        public void ReportFromAncestryAndFTDNAFiles()
        {
            var home = TestSites.NewHome();
            // The quoted name "Hollis, Peter" checks that a comma inside quotes stays in the name;
            // M3 is at 500 cM.
            File.WriteAllText(Path.Combine(home, "Ruth_Ellis_T1_m.csv"), "MatchID,Name,SharedCM,Notes,TreeURL,MatchURL,TreePrivate\nM1,Dana Hollis,200,,9001,https://example.org/M1,0\nM2,\"Hollis, Peter\",120,,,,\nM3,Grace Whitby,500,,,,\n");
            File.WriteAllText(Path.Combine(home, "Ruth_Ellis_T1_icw.csv"), "MatchID,ICWID\nM1,M2\nM1,M3\n");
            File.WriteAllText(Path.Combine(home, "Ann_Lee_K1_FTDNA_m.csv"), "MatchID,Name,SharedCM,TreeURL\nF1,Tessa Brennan,80.5,\nF2,Joe Brennan,60,\n");
            File.WriteAllText(Path.Combine(home, "Ann_Lee_K1_FTDNA_ICW.csv"), "MatchID,MatchName,ICWID,ICWName\nF1,Tessa Brennan,F2,Joe Brennan\n");

            // Picking only the match file fills txtICW with the _icw.csv of the same prefix.
            var t = Licensed("pick comboKit Ancestry Match/ICW Files\nfile " + Path.Combine(home, "Ruth_Ellis_T1_m.csv") + "\nclick btnBrowseMatch\nclick Run\nshow\n");
            Assert.Contains("[txtICW] \"" + Path.Combine(home, "Ruth_Ellis_T1_icw.csv") + "\"", t);
            // The report is named after the first two parts of the file name.
            Assert.Contains("Ruth_Ellis_CLM3D.html", t);
            var html = Report(t);
            Assert.Contains("Hollis, Peter", html);
            // M3, at 500 cM in the file, is left out of the report.
            Assert.DoesNotContain("Grace Whitby", html);

            // FTDNA files end in _FTDNA_m.csv and _FTDNA_ICW.csv, and the ICW file also carries
            // the names.
            t = Licensed("pick comboKit FTDNA Match/ICW Files\nfile " + Path.Combine(home, "Ann_Lee_K1_FTDNA_m.csv") + "\nclick btnBrowseMatch\nclick Run\nshow\n");
            Assert.Contains("Ann_Lee_CLM3D.html", t);
            Assert.Contains("Tessa Brennan", Report(t));
        }

        [Fact]
        public void DemoDataBuildsTheReportAndHelpShowsTheAddress()
        {
            TestSites.NewHome();
            // Demo data with SwitchAncestors toggled; Help then puts the help address into
            // txtHelp.
            var t = TestSites.Run(Demo + "click Collins-Leeds Method 3D\ntoggle SwitchAncestors\nclick Run\nclick Help\nshow\n");
            var html = Report(t);
            Assert.Contains("Dana Hollis", html);
            Assert.Contains("1 Hollis", html);
            Assert.Contains("[txtHelp] \"https://docs.example/help/collins-leeds-method-clm/\"", t);
        }

        [Fact]
        public async Task TagsWeightAndAnonymisedNames()
        {
            await Kit();
            var token = await GFServiceTests.GFToken();
            // The bridge serves tags for kit T1: Paternal on M4 and Maternal on M3.
            var bridge = await TestSites.Bridge(token, "T1", ("M4", "Paternal"), ("M3", "Maternal"));
            try
            {
                // Each tag the page loads is set as it arrives: Paternal to Include, every other
                // tag to Exclude.
                var t = Licensed("show\npick comboTagWeight Heavy\nclick Run\nshow\n", page => page.ViewModel.TagCollection.CollectionChanged += (s, e) =>
                {
                    // NewItems is null for some collection changes, such as a reset, so an empty
                    // array stands in and the loop runs zero times.
                    foreach (TagSelection tag in e.NewItems ?? new TagSelection[0])
                        (tag.Name == "Paternal" ? (Action)(() => tag.Include = true) : () => tag.Exclude = true)();
                }, () =>
                {
                    // These settings are set before the page opens, so it loads its tags through
                    // the bridge and shows anonymised names.
                    AppSettings.GFLocal = bridge;
                    AppSettings.Token = token;
                    AppSettings.Anon = true;
                });
                Assert.Contains("Paternal", t);
                var html = Report(t);
                // Anon hides the real names ("Hollis" is gone, "Person" appears). M3's Maternal
                // tag is excluded, so it is not shown.
                Assert.DoesNotContain("Hollis", html);
                Assert.Contains("Person", html);
                Assert.Contains("<td>Paternal</td>", html);
                Assert.DoesNotContain("Maternal", html);
                // With Heavy weight the Paternal match at 110 cM comes before the 200 cM one, and
                // only one cluster remains.
                Assert.True(html.IndexOf("<td>110</td>") < html.IndexOf("<td>200</td>"));
                Assert.Contains("in 1 clusters", html);
            }
            finally
            {
                // Settings are static, so they are put back even if an assertion fails; Token is
                // left as set.
                AppSettings.GFLocal = null;
                AppSettings.Anon = false;
                await bridge.Stop();
            }
        }

        [Fact]
        public void CancelStopsARunningReport()
        {
            TestSites.NewHome();
            var t = TestSites.Run(Demo + "click Collins-Leeds Method 3D\nclick Run\nshow\n", () => Application.Current.PageAppearing += (s, p) =>
            {
                if (p is CLM3DPage c)
                    c.FindByName<Label>("labelStatus").PropertyChanged += (o, e) =>
                    {
                        if (((Label)o).FormattedText?.ToString() == "Loading matches...")
                            ((IButtonController)((StackLayout)c.FindByName<Button>("btnGroup").Parent).Children.OfType<Button>().Last()).SendClicked();
                    };
            });
            Assert.Contains("[labelStatus] \"Cancelled.\"", t);
        }

        [Theory]
        [InlineData(ClusterSortOption.Kit, SortOption.Match, "a1", "b1")]
        [InlineData(ClusterSortOption.Number, SortOption.Match, "a1", "b1")]
        [InlineData(ClusterSortOption.Number, SortOption.ICW, "b1", "a1")]
        [InlineData(ClusterSortOption.BranchSize, SortOption.Match, "b1", "a1")]
        [InlineData(ClusterSortOption.Ancestor, SortOption.Match, "b1", "a1")]
        public void ClustersAreOrderedAsAsked(ClusterSortOption order, SortOption sort, string first, string then)
        {
            // Two ICW groups: a (a1 300 cM, a2 50 cM, one link) and b (b1 100, b2 90, b3 80, every
            // member linked to both others), with ancestor surnames Young in a and Adams in b.
            var tool = new ClusterTool();
            foreach (var (id, cm) in new[] { ("a1", 300m), ("a2", 50m), ("b1", 100m), ("b2", 90m), ("b3", 80m) })
                tool.Matches[id] = new CL_Match { MatchID = id, Name = id, SharedCM = cm };
            foreach (var (a, b) in new[] { ("a1", "a2"), ("b1", "b2"), ("b1", "b3"), ("b2", "b3") })
                tool.ICWs.Add(new CL_ICW { MatchID = a, ICWID = b });
            tool.Ancestors.Add(new CL_Ancestor { MatchID = "a2", Surname = "Young" });
            tool.Ancestors.Add(new CL_Ancestor { MatchID = "b3", Surname = "Adams" });
            tool.Options.ClusterSort = order;
            tool.Options.SortBy = sort;
            // Each case expects cluster a first (Kit, Number by match) or b first (Number by ICW,
            // BranchSize with three members against two, and Ancestor).
            tool.FindClusters();
            string file = null;
            // WriteData gives back the report path through file.
            tool.WriteData("order", Directory.CreateTempSubdirectory().FullName, ref file);
            var html = File.ReadAllText(file);
            Assert.Contains("in 2 clusters", html);
            Assert.True(html.IndexOf("<td>" + first + "</td>") < html.IndexOf("<td>" + then + "</td>"));
            // A missing match file makes ReadMatches return a message naming the company rather
            // than throw.
            Assert.StartsWith("Cannot read the FTDNA match file", tool.ReadMatches(file + ".none", "FTDNA"));
        }

        [Fact]
        public async Task GEDmatchMatchesLinkTheirWikiTree()
        {
            var db = new DBManager { ExportDir = Directory.CreateTempSubdirectory().FullName };
            await db.InitDB("gm.db", true);
            await db.AddGM_Kit(new GM_Kit { kit_num = "B2", name = "Bob Baker", WTNameID = "Baker-900" });
            await db.AddGM_Match(new GM_Match { kita = "A1", kitb = "B2", shared = 50 });
            // One match for A1 in the range 1 to 400 cM (50 cM shared); its TreeURL is a WikiTree
            // widget link built from B2's WTNameID.
            var match = (await db.GetCLMatch("A1", "GEDmatch", 1, 400, "")).Single();
            Assert.Equal("https://www.wikitree.com/treeewidget/Baker-900/89", match.TreeURL);
        }
    }
}
