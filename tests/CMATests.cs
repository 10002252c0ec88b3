/*
 * These tests drive the Chromosome Matrix page over gathered kits of five companies, FTDNA match
 * files and demo data. They check the HTML reports it writes: how many rows, which names, and
 * whether tags or anonymising changed them. Run opens the page behind the subscription check and
 * hooks each new CMA page once. Every report that the status line names is then read into reports,
 * in order. Gathered fills one database with the same three matches for each company, so runs on
 * different kits can expect the same rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DatabaseCore;
using Genetic.Family.CLM3D;
using RalvoVo;
using RalvoVo.Views;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    public class CMATests
    {
        private const string Open = "wait 2\nclick Autosomal\nclick Chromosome Matrix App\n";

        // Behind the subscription check: Home, then the script; each report written is read into reports,
        // and onPage runs when the CMA page appears.
        private static string Run(string script, List<string> reports, Action<CMAPage> onPage = null, bool anon = false, string token = "")
        {
            return TestSites.Licensed(script, () =>
            {
                // Anon is set before the page opens; TagsAndAnonymisedNamesChangeTheReport checks
                // that the report then hides names.
                AppSettings.Anon = anon;
                Application.Current.PageAppearing += (s, p) =>
                {
                    // ClassId marks a page already hooked, so a page that appears again gets no
                    // second handler, which would read each report twice; pages without a
                    // BindingContext are skipped.
                    if (p is CMAPage cma && cma.BindingContext != null && !(cma.ClassId == "seen"))
                    {
                        cma.ClassId = "seen";
                        cma.FindByName<Label>("labelStatus").PropertyChanged += (o, e) =>
                        {
                            var text = ((Label)o).FormattedText?.ToString() ?? "";
                            // "Report written to " is 18 characters, so Substring(18) is the path.
                            if (e.PropertyName == "FormattedText" && text.StartsWith("Report written to "))
                                reports.Add(File.ReadAllText(text.Substring(18)));
                        };
                        onPage?.Invoke(cma);
                    }
                };
            }, token);
        }

        // A new user's database with one gathered kit per company: matches A (120 cM) and B (60 cM) are in common
        // and overlap on chromosome 1, C (30 cM, 400 SNPs) overlaps A and is in common with none; the FTDNA kit
        // Fred has matches and no ICW.
        private static async Task<DBManager> Gathered()
        {
            TestSites.NewHome();
            // The export folder is the Personal folder, created first since DoNotVerify does not
            // make it.
            var db = new DBManager { ExportDir = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify)).FullName };
            await db.InitDB("AlnoTro.db", true);
            // Each row: id, name, total cM, segment start and end in Mb on chromosome 1, segment
            // cM, SNPs. A spans 10 to 40 Mb, B 20 to 35 and C 30 to 45.
            var rows = new[] { ("A", "Anna Kovacs", 120m, 10, 40, 30m, 5000), ("B", "Ben Kovacs", 60m, 20, 35, 15m, 3000), ("C", "Cora Lind", 30m, 30, 45, 12m, 400) };
            await db.Add_DNAKit(new DNA_Kits { company = "FTDNA", guid = "F1", id3 = "F1", name = "Fay Tester" });
            await db.Add_DNAKit(new DNA_Kits { company = "FTDNA", guid = "F2", id3 = "F2", name = "Fred Tester" });
            await db.Add_DNAKit(new DNA_Kits { company = "GEDmatch", guid = "G1", name = "Gil Tester" });
            await db.Add_DNAKit(new DNA_Kits { company = "23andMe", guid = "P1", name = "Tia Tester" });
            await db.Add_DNAKit(new DNA_Kits { company = "MyHeritage", guid = "dnakit-M1", name = "Mia Tester" });
            foreach (var (id, name, cm, p1, p2, seg, snps) in rows)
            {
                // Both FTDNA kits get the matches, but only F1 gets segments, trees and ICW, so F2
                // has matches and no ICW.
                foreach (var kit in new[] { "F1", "F2" })
                    await db.AddFTDNA_matchitem2(new FTDNA_Matches2 { eKit1 = kit, eKit2 = "F" + id, Name = name, totalCM = cm.ToString(), totalCMf = cm });
                await db.AddFTDNA_Chromo2(new FTDNA_Chromo2 { eKit1 = "F1", eKit2 = "F" + id, chromosome = 1, p1 = p1 * 1000000, p2 = p2 * 1000000, cmfloat = seg, snpsI = snps });
                int tree = await db.Add_DGTree(new DGTree { source = "FTDNA", treeid = "T" + id, matchid = "F" + id });
                // Ancestor surnames are the match surname plus "son", e.g. Kovacs gives Kovacsson,
                // the name the ancestors report is checked for.
                await db.Add_DGIndividual(new DGIndividual { treeid = tree, source = "FTDNA", personId = "I" + id, surname = name.Split(' ')[1] + "son", given = "Old" });
                await db.AddGM_Kit(new GM_Kit { kit_num = "G" + id, name = name });
                await db.AddGM_Match(new GM_Match { kita = "G1", kitb = "G" + id, shared = cm });
                await db.AddGM_Segment(new GM_Segment { kita = "G1", kitb = "G" + id, chromosome = 1, p1 = p1 * 1000000, p2 = p2 * 1000000, cm = seg, snps = snps });
                await db.AddRelativeItem(new MeAnd23W_Relatives { psid = "P1", ehid = "P" + id, Name = name, Sex = "F", DNAShared = (cm / 7440).ToString() });
                await db.AddFIAItem(new MeAnd23W_FIANew { ShareID1 = "P1", ShareID = "P" + id, Chromosome = "1", StartPoint = (p1 * 1000000).ToString(), EndPoint = (p2 * 1000000).ToString(), GeneticDistance = seg.ToString(), SNPs = snps.ToString() });
                await db.AddMH_Match(new MH_Match { guid = "dnamatch-D-M1-M" + id, testid = "D-M1", matchid = "M" + id, name = name, totalCM = cm.ToString() });
                await db.AddMH_Chromo(new MH_Chromo { guid = "M" + id, guid1 = "D-M1", guid2 = "M" + id, chromosome = 1, start = p1 * 1000000, end = p2 * 1000000, cm = seg.ToString(), snps = snps });
            }
            // One ICW pair, A with B, per company, keyed with that company's id prefix (F, G, P,
            // M); C is in none.
            await db.AddFTDNA_icw2(new List<FTDNA_ICW2> { new FTDNA_ICW2 { eKitKit = "F1", eKitMatch1 = "FA", eKitMatch2 = "FB" } });
            await db.AddGM_ICW(new List<GM_ICW> { new GM_ICW { kita = "GA", kitb = "GB" } });
            await db.AddM23ICW(new MeAnd23W_ICW { id1 = "PA", id2 = "PB" });
            await db.AddMH_ICW(new MH_ICW { id1 = "MA", id2 = "MB" });
            return db;
        }

        /// <summary>
        /// Splitting on the row start gives one more piece than rows: two rows give three pieces,
        /// so 2.
        /// </summary>
        private static int Rows(string report) => report.Split("<tr><td>").Length - 1;

        [Fact]
        public async Task GatheredKitsOfEveryCompanyGiveTheReport()
        {
            await Gathered();
            var reports = new List<string>();
            // Four kits run with defaults. Kit 1 then runs with non-ICW matches and ancestors,
            // again at 500 SNPs, again at min 50 cM, and on chromosome 2. Kit 2 runs last.
            var t = Run(Open + "show\npick comboKit 0\nclick Run\npick comboKit 1\nclick Run\npick comboKit 3\nclick Run\npick comboKit 4\nclick Run\n"
                + "pick comboKit 1\ntoggle SwitchNonICW\ntoggle SwitchAncestors\nclick Run\ntype txtSNPs 500\nclick Run\ntype txtSNPs 0\ntype txtMin 50\nclick Run\n"
                + "type txtMin 1\npick comboChromo 2\nclick Run\npick comboKit 2\nclick Run\nshow\n", reports);
            Assert.Contains("0: (23andMe) Tia Tester *", t);
            Assert.Contains("4: (MyHeritage) Mia Tester", t);
            // Eight reports: four defaults plus four runs on kit 1. Kit 2 writes none, since it
            // has no ICW.
            Assert.Equal(8, reports.Count);
            // By default only A and B, the ICW pair, are reported, so two rows and no C.
            Assert.All(reports.Take(4), r => Assert.True(r.Contains("Ben Kovacs") && Rows(r) == 2 && !r.Contains("Cora")));
            // With SwitchNonICW, C joins as a third row, and SwitchAncestors adds the "son"
            // surnames.
            Assert.True(reports[4].Contains("Cora Lind") && reports[4].Contains("Kovacsson") && Rows(reports[4]) == 3);
            // 500 SNPs drops C (400 SNPs), and min 50 cM drops C (30 cM); either way two rows
            // remain.
            Assert.Equal(2, Rows(reports[5]));
            Assert.Equal(2, Rows(reports[6]));
            // Chromosome 2 has no segments at all.
            Assert.Contains("No overlapping segments found.", reports[7]);
            Assert.Contains("[labelStatus] \"No ICW found. Did you gather ICW for this kit?\"", t);
        }

        [Fact]
        public async Task MatchFilesOfFTDNAGiveTheReportNamedFromTheFile()
        {
            TestSites.NewHome();
            var folder = Directory.CreateTempSubdirectory("cma-files").FullName;
            var baseName = Path.Combine(folder, "Fay_Tester_F1_FTDNA");
            File.WriteAllText(baseName + "_m.csv", "MatchID,Name,SharedCM,TreeURL\nFA,\"Kovacs, Anna\",120,https://tree.example/FA\nFB,Ben Kovacs,60,\nFC,Cora Lind,30,\n");
            // A's name holds a comma inside quotes and must survive as one field.
            File.WriteAllText(baseName + "_ICW.csv", "MatchID,MatchName,ICWID,ICWName\nFA,\"Kovacs, Anna\",FB,Ben Kovacs\n");
            File.WriteAllText(baseName + "_chromosomes.csv", "MatchID,Name,Chromosome,Start,End,cM,SNPs\nFA,x,23,10000000,40000000,30,5000\nFB,x,23,20000000,35000000,15,3000\nFC,x,23,30000000,45000000,12,400\n");
            var reports = new List<string>();
            // Picking the ICW file fills txtChromo with the _chromosomes.csv of the same prefix.
            var t = Run(Open + "pick comboKit FTDNA Match/ICW Files\nfile " + baseName + "_ICW.csv\nclick btnBrowseICW\nclick Run\nshow\n", reports);
            Assert.Contains("[txtChromo] \"" + baseName + "_chromosomes.csv\"", t);
            Assert.Contains("Report written to " + Path.Combine(AppSettings.DBFolder, "CMA_Fay_Tester.html"), t);
            // Chromosome 23 in the file is headed as X in the report, and A's name links to its
            // TreeURL.
            Assert.Contains("<h2>Chromosome X</h2>", reports.Single());
            Assert.Contains("<a href=\"https://tree.example/FA\">Kovacs, Anna</a>", reports.Single());
            // C is not in the ICW file and SwitchNonICW is off, so C is left out.
            Assert.DoesNotContain("Cora", reports.Single());
        }

        [Fact]
        public void DemoUserGetsTheReportOfTheDemoData()
        {
            TestSites.NewHome();
            var t = TestSites.Run("type UserName demo\ntype Password demo\nclick Login\n" + Open + "type txtMin 20\nclick Run\nshow\n");
            // The demo report is named CMA_Demo_Data.html in the database folder.
            var report = File.ReadAllText(Path.Combine(AppSettings.DBFolder, "CMA_Demo_Data.html"));
            Assert.Contains("[labelStatus] \"Report written to ", t);
            Assert.Contains("<h2>Chromosome 7</h2>", report);
            Assert.DoesNotContain("Liam Roper", report);
        }

        [Fact]
        public async Task TagsAndAnonymisedNamesChangeTheReport()
        {
            await Gathered();
            var token = await GFServiceTests.GFToken();
            // The bridge tags F1's matches: FA and FB Paternal, FC Maternal.
            AppSettings.GFLocal = await TestSites.Bridge(token, "F1", ("FA", "Paternal"), ("FB", "Paternal"), ("FC", "Maternal"));
            var reports = new List<string>();
            try
            {
                // Non-ICW matches are on, so all three could be reported; row 0 of the tag grid is
                // set to Include before Run, with names anonymised.
                Run(Open + "pick comboKit 1\ntoggle SwitchNonICW\nselect DataGrid 0\ntoggle Include\nclick Run\n", reports, null, true, token);
            }
            finally
            {
                await AppSettings.GFLocal.Stop();
                // GFLocal is static, so it is stopped and cleared even if Run throws.
                AppSettings.GFLocal = null;
            }
            var report = reports.Single();
            // Two rows, matching the two Paternal matches. Names show as "Person" and not as
            // Kovacs.
            Assert.Equal(2, Rows(report));
            Assert.Contains("<td>Paternal</td>", report);
            Assert.DoesNotContain("Kovacs", report);
            Assert.Contains("Person ", report);
        }

        [Fact]
        public void CancelStopsARunningReport()
        {
            TestSites.NewHome();
            var baseName = Path.Combine(Directory.CreateTempSubdirectory("cma-big").FullName, "Big_Kit_FTDNA");
            // 300 matches, each with a segment on all 23 chromosomes (6,900 segment lines), make
            // the report long enough to cancel in its first step.
            var ids = Enumerable.Range(1, 300).Select(i => "M" + i).ToList();
            File.WriteAllLines(baseName + "_m.csv", ids.Select(i => i + "," + i + ",50,").Prepend("MatchID,Name,SharedCM,TreeURL"));
            // A single ICW pair; SwitchNonICW is toggled so all 300 matches are used.
            File.WriteAllText(baseName + "_ICW.csv", "MatchID,MatchName,ICWID,ICWName\nM1,M1,M2,M2\n");
            File.WriteAllLines(baseName + "_chromosomes.csv", ids.SelectMany(i => Enumerable.Range(1, 23).Select(c => i + "," + i + "," + c + ",1000,90000000,50,5000"))
                .Prepend("MatchID,Name,Chromosome,Start,End,cM,SNPs"));
            var statuses = new List<string>();
            var t = Run(Open + "pick comboKit FTDNA Match/ICW Files\nfile " + baseName + "_m.csv\nclick btnBrowseMatch\ntoggle SwitchNonICW\nclick Run\nshow\n", new List<string>(),
                cma => cma.FindByName<Label>("labelStatus").PropertyChanged += (s, e) =>
                {
                    // Cancel_Clicked is private, so it is called through reflection as soon as the
                    // status reaches the first of the 23 chromosomes.
                    if (e.PropertyName == "FormattedText" && ((Label)s).FormattedText?.ToString() == "1/23 — Chromosome 1")
                        typeof(CMAPage).GetMethod("Cancel_Clicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(cma, new object[] { null, EventArgs.Empty });
                });
            Assert.Contains("[labelStatus] \"Cancelled.\"", t);
            // A cancelled run leaves no report file behind.
            Assert.False(File.Exists(Path.Combine(AppSettings.DBFolder, "CMA_Big_Kit.html")));
        }
    }
}
