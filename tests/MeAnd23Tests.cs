/*
 * Drives the 23andMe gather page from a fresh home behind the licence check, then checks the
 * transcript and counts rows directly in the SQLite database in AppSettings.DBFolder. Run opens
 * the page and passes it to onPage. Snapshots listens on the status label so that table counts are
 * taken the moment a chosen status text appears, which lets one run check several stages. Tests
 * cover credentials, login and cancel, profile shares, gathering, reports, resets and syncing to
 * GF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DatabaseCore;
using Genetic.Family.CLM3D;
using RalvoVo;
using RalvoVo.Views.Gather;
using SQLite;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    public class MeAnd23Tests
    {
        /// <summary>
        /// Profile ids of the account's two profiles, as shown in textGMP and stored as psid.
        /// </summary>
        private const string Ada = "32494f96bab55d44";
        private const string Ben = "3c05c4a409cfbe7f";
        private const string Login = "type UserName ada@example.com\ntype Password helix23\nclick Login\n";

        // From the program's start behind the subscription check: Gather, the 23andMe tile, then the script;
        // onPage runs when the 23andMe page appears.
        private static string Run(string script, Action<MeAnd23GatherPage> onPage = null, string gfToken = "")
        {
            // Setup clears saved credentials, turns auto report off, and turns chromosome, ICW and
            // triangulation gathering on so every table in Tables can fill. gfToken is passed on
            // to TestSites.Licensed.
            TestSites.NewHome();
            return TestSites.Licensed("wait 2\nclick Gather\nclick 23andMe\n" + script, () =>
            {
                TestSites.GatherPage("mePage", null);
                AppSettings.Credentials.Clear();
                AppSettings.TAutoReport = false;
                AppSettings.TGatherChromosome = AppSettings.TGatherICW = AppSettings.TGatherTriag = true;
                // PageAppearing fires on every appearance of a page, so onPage runs each time the
                // 23andMe page appears.
                Application.Current.PageAppearing += (s, p) =>
                {
                    if (p is MeAnd23GatherPage me && onPage != null)
                        onPage(me);
                };
            }, gfToken);
        }

        /// <summary>
        /// Opens a new connection per call. args bind to the ? placeholders, and ?1 in Tables
        /// reuses the first argument.
        /// </summary>
        private static int Count(string sql, params object[] args)
        {
            using (var con = new SQLiteConnection(Path.Combine(AppSettings.DBFolder, AppSettings.DBName)))
                return con.ExecuteScalar<int>(sql, args);
        }

        [Fact]
        public void CredentialsAreThe23andMeLogins()
        {
            // The Ancestry credential added first must not appear in the 23andMe list, while the
            // newly saved 23andMe one must be stored.
            AppSettings.Credentials.Add(new DNA_Credential { Company = "Ancestry", Username = "anc@example.com", Password = "x" });
            var t = Run("click Credentials\nshow\ntype Username ada@example.com\ntype Password helix23\nclick Save\nclick Close\npick comboCredential 1\nshow\n");
            Assert.Contains("CredentialPage \"23andMe\"", t);
            Assert.Contains("1: ada@example.com *", t);
            Assert.Contains("[UserName] \"ada@example.com\"", t);
            Assert.DoesNotContain("anc@example.com", t);
            Assert.Contains(AppSettings.Credentials, c => c.Company == "23andMe" && c.Password == "helix23");
        }

        [Fact]
        public void LoginShowsTheProfileIdAndListsTheProfiles()
        {
            var t = Run("type UserName ada@example.com\ntype Password wrong\nclick Login\nshow\n" + Login + "show\n");
            var shows = t.Split("> show\n");
            Assert.Contains("[labelStatus] \"Login failed.\"", shows[1]);
            Assert.Contains("[textGMP] \"" + Ada + "\"", shows[2]);
            Assert.Contains("0: Ada Tester *", shows[2]);
            Assert.Contains("1: Ben Tester", shows[2]);
            // A good login stores both profiles, both as 23andMe kits and as profile rows.
            Assert.Equal(2, Count("select count(*) from DNA_Kits where company = '23andMe'"));
            Assert.Equal(2, Count("select count(*) from MeAnd23W_Profiles"));
        }

        [Fact]
        public void CancelStopsTheLogin()
        {
            // A failed login leaves Cancel on; it is pressed while the next login is under way, then a third login runs.
            int logins = 0;
            // The failed login counts as the first Logging into status, so the second is the first
            // good login. Cancel is queued two turns later on the main thread, and the third login
            // must still finish and show Ada's id.
            var t = Run("type UserName ada@example.com\ntype Password wrong\nclick Login\n" + Login + "show\n" + Login + "show\n", me =>
                me.FindByName<Label>("labelStatus").PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "FormattedText" && ((Label)s).FormattedText?.ToString().StartsWith("Logging into") == true && ++logins == 2)
                        Device.BeginInvokeOnMainThread(() => Device.BeginInvokeOnMainThread(() => me.FindByName<Button>("buttonCancel").SendClicked()));
                });
            var shows = t.Split("> show\n");
            Assert.DoesNotContain("error:", t);
            Assert.Contains("[labelStatus] \"Canceled logging into 23andMe.\"", shows[1]);
            Assert.Contains("[textGMP] \"" + Ada + "\"", shows[2]);
        }

        [Fact]
        public void ChoosingAProfileGathersItsShares()
        {
            // Choosing profile 1 switches to Ben and gathers shares; each profile ends with five
            // share rows.
            var t = Run(Login + "pick comboProfile 1\nshow\n");
            Assert.Contains("[textGMP] \"" + Ben + "\"", t);
            Assert.Contains("Finished gathering shares.", t);
            Assert.Equal(5, Count("select count(*) from MeAnd23W_Shares where psid = ?", Ada));
            Assert.Equal(5, Count("select count(*) from MeAnd23W_Shares where psid = ?", Ben));
        }

        /// <summary>
        /// The order fixes the snapshot indexes: 0 relatives, 1 matches, 2 haplo, 3
        /// MeAnd23W_FIANew, 4 ICW pairs reached through the profile's relatives, 5 triangulation,
        /// and 6 relatives with an ICW date.
        /// </summary>
        private static readonly string[] Tables = { "MeAnd23W_Relatives where psid = ?1", "MeAnd23W_Matches where psid = ?1",
            "MeAnd23W_Haplo where you_id = ?1", "MeAnd23W_FIANew where ShareID1 = ?1", "MeAnd23W_ICW where id1 in (select ehid from MeAnd23W_Relatives where psid = ?1)",
            "MeAnd23W_Triag where psid = ?1", "MeAnd23W_Relatives where psid = ?1 and icw_date is not null" };

        // The row counts of Tables each time the status line shows one of the texts.
        private static List<int[]> Snapshots(MeAnd23GatherPage me, List<string> lines, params string[] texts)
        {
            var snapshots = new List<int[]>();
            me.FindByName<Label>("labelStatus").PropertyChanged += (s, e) =>
            {
                var text = ((Label)s).FormattedText?.ToString();
                lines?.Add(text);
                // lines receives every status text, including those from other property changes. A
                // snapshot is taken only on a FormattedText change equal to one of texts.
                if (e.PropertyName == "FormattedText" && texts.Contains(text))
                    snapshots.Add(Tables.Select(c => Count("select count(*) from " + c, Ada)).ToArray());
            };
            return snapshots;
        }

        [Fact]
        public void GatherStoresRelativesSegmentsICWAndTriangulationOnce()
        {
            var lines = new List<string>();
            List<int[]> counts = null;
            // Gathering twice must produce two identical snapshots, so the second gather adds no
            // duplicate rows; progress must reach 13 of 13.
            var t = Run(Login + "click Gather Matches\nclick Gather Matches\n", me => counts = Snapshots(me, lines, "Finished gathering 23andMe data."));
            Assert.Contains(lines, l => l != null && l.EndsWith("(13 of 13)"));
            Assert.Equal(2, counts.Count);
            Assert.Equal(new[] { 13, 13, 16, 29, 60 }, counts[0].Take(5));
            Assert.True(counts[0][5] > 0);
            Assert.Equal(13, counts[0][6]);
            Assert.Equal(counts[0], counts[1]);
            // Adding 0.5 before the integer cast rounds DNAShared times 7440 to the nearest whole
            // number, which must be 3475 for Carol's row.
            Assert.Equal(3475, Count("select cast(cast(DNAShared as float) * 7440 + 0.5 as int) from MeAnd23W_Relatives where Name = 'Carol Lindqvist'"));
        }

        [Fact]
        public void CancelStopsTheGather()
        {
            // Cancel is pressed when progress reads 3 of 13, so between two and four relatives
            // must be stored.
            var t = Run(Login + "click Gather Matches\nshow\n", me => me.FindByName<Label>("labelStatus").PropertyChanged += (s, e) =>
            {
                if (((Label)s).FormattedText?.ToString().EndsWith("(3 of 13)") == true)
                    me.FindByName<Button>("buttonCancel").SendClicked();
            });
            Assert.Contains("Canceled gathering 23andMe data.", t);
            Assert.InRange(Count("select count(*) from MeAnd23W_Relatives"), 2, 4);
        }

        [Fact]
        public void ReportsAreCSVFilesInTheDatabaseFolder()
        {
            var t = Run(Login + "click Gather Matches\nclick Run Report\nshow\n");
            Assert.Contains("Finished creating reports.", t);
            // File names come from the profile name and company. Each file has one more line than
            // the matching table count in the gather test: 13 relatives give 14 lines, 60 ICW rows
            // give 61, and 29 segment rows give 30.
            var file = Path.Combine(AppSettings.DBFolder, "Ada Tester_23andMe_");
            Assert.Equal(14, File.ReadAllLines(file + "Relatives.csv").Length);
            Assert.Equal(61, File.ReadAllLines(file + "ICW.csv").Length);
            Assert.Equal(30, File.ReadAllLines(file + "Segments.csv").Length);
            Assert.StartsWith("Id,psid,id1,id2,triag", File.ReadAllText(file + "Triangulation.csv"));
        }

        [Fact]
        public void ResetClearsJustThatData()
        {
            List<int[]> counts = null;
            // One snapshot per reset. The chromosome reset empties MeAnd23W_FIANew but keeps
            // relatives and ICW. The ICW reset empties ICW and clears the ICW dates but keeps
            // triangulation. The triangulation reset empties that table and keeps the 13
            // relatives.
            var t = Run(Login + "click Gather Matches\nclick Reset Chromosome\nclick Reset ICW\nclick Reset Triangulation\n",
                me => counts = Snapshots(me, null, "Reset Chromosome: done.", "Reset ICW: done.", "Reset Triangulation: done."));
            Assert.Equal(3, counts.Count);
            Assert.Equal(new[] { 13, 0, 60, 0 }, new[] { counts[0][0], counts[0][3], counts[0][4], counts[1][4] });
            Assert.Equal(new[] { 0, 0, 13 }, new[] { counts[1][6], counts[2][5], counts[2][0] });
            Assert.True(counts[1][5] > 0);
        }

        [Fact]
        public void SyncUploadsRelativesICWAndSegments()
        {
            var gf = GFServiceTests.GFToken().Result;
            // The GF token is passed to Licensed so the page can sync.
            var t = Run(Login + "click Gather Matches\nclick Sync to GF\nshow\n", gfToken: gf);
            Assert.Contains("Finished syncing data to GF.", t);
            // Upload ids are taken to be consecutive. A fresh begin returns next, so the sync's
            // three uploads are next-3, next-2 and next-1, which must end with 13 relatives, 60
            // ICW rows and 29 segment rows.
            int next = int.Parse(GFDirect.BeginSynctoGF(gf, "Match", "x").Result);
            Assert.Equal(new[] { "13", "60", "29" }, new[] { 3, 2, 1 }.Select(n => GFDirect.EndSynctoGF(gf, (next - n).ToString()).Result));
        }
    }
}
