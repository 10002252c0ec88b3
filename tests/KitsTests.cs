/*
 * Checks the kit, surname, ancestor and match pages against a database built before each script.
 * It holds one Ancestry test with four matches, tree people and one ICW row, plus one MyHeritage
 * kit with one match and tree. Run creates a new home, fills the database in setup and runs the
 * script behind the licence check. Shows splits the transcript so that index n holds the output of
 * the n-th show. Some tests also sign into the Ancestry site or the GF service, and check what the
 * site itself stores after a group is added.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DatabaseCore;
using Genetic.Family.CLM3D;
using Newtonsoft.Json.Linq;
using RalvoVo;
using Xunit;

namespace AlnoTro.Tests
{
    public class KitsTests
    {
        /// <summary>
        /// Guid of the seeded Ancestry test; it appears in the expected compare links and in the
        /// site's tag URL.
        /// </summary>
        private const string Kit = "373F8491-262F-5EC2-99DD-BC7DD1E38AE9";

        // From the program's start behind the subscription check, on a database holding one Ancestry test
        // (four matches, three with trees) and one MyHeritage kit; setup runs first on the UI thread.
        private static string Run(string script, Action setup = null)
        {
            // Setup runs before the database folder is created and filled, so a test can set
            // AppSettings such as Anon and Token first. Fill goes through Task.Run and is waited
            // on because the setup action is synchronous.
            TestSites.NewHome();
            return TestSites.Licensed("wait 2\n" + script, () =>
            {
                setup?.Invoke();
                System.IO.Directory.CreateDirectory(AppSettings.DBFolder);
                Task.Run(Fill).Wait();
            });
        }

        private static async Task Fill()
        {
            var db = new DBManager { ExportDir = AppSettings.DBFolder };
            await db.InitDB(AppSettings.DBName, true);
            await db.AddAncestryProfile(new Ancestry_Profiles { guid = Kit, name = "Ruth Ellis" });
            // Each entry is guid, name, shared cM and tree number. Percy's empty fourth field
            // gives a null tree link, so three of the four matches have trees.
            var matches = new[] { "541CE44F-F04E-5B31-862F-9751ADBC00CF Ada 3475 1", "D1B569FE-D54A-5644-9B63-D552DB5C3207 Kay 868.5 2",
                "FC4DF8C7-BE36-5BB1-BCE1-9860BEF128C2 Cora 233.4 3", "E9871540-D18E-5948-BDB6-C29B9930B9CE Percy 412 " };
            foreach (var m in matches)
            {
                var w = m.Split(' ');
                await db.AddGroupItem(new Ancestry_matchGroups { testGuid = Kit, matchGuid = w[0], matchTestDisplayName = w[1], matchTestAdminDisplayName = w[1],
                    sharedCentimorgans = decimal.Parse(w[2]), groupName = "Cousin", matchTreeId = w[3] == "" ? null : "http://trees.ancestry.com/pt/pedigree.aspx?tid=" + w[3] });
            }
            // Match number, given, surname; John Smith (born 1850) is in all three trees, Ann Brown in two.
            var people = new[] { "0 John Smith", "0 Mary Smith", "0 Ann Brown", "1 John Smith", "1 Kate Jones", "2 John Smith", "2 Ann Brown" };
            // The first field indexes matches to pick the match guid. relid and personId follow
            // the array position, and only John gets a birth date.
            for (int i = 0; i < people.Length; i++)
            {
                var w = people[i].Split(' ');
                await db.AddMatchTreeItem(new Ancestry_matchTrees { matchid = matches[int.Parse(w[0])].Split(' ')[0], relid = i, personId = "P" + i, given = w[1], surname = w[2],
                    birthdate = w[1] == "John" ? "1850" : null });
            }
            // The single ICW row links Ada to Kay.
            await db.AddICWItem(new Ancestry_ICW { matchid = matches[0].Split(' ')[0], icwid = matches[1].Split(' ')[0] });
            // The MyHeritage kit, match and tree are tied together by D-AB12, D-M1 and the shared
            // tree URL. The ancestor row uses the id that AddMH_Tree returned.
            await db.Add_DNAKit(new DNA_Kits { company = "MyHeritage", guid = "dnakit-AB12", name = "Ruth on MyHeritage" });
            await db.AddMH_Match(new MH_Match { guid = "dnamatch-D-AB12-D-M1", testid = "D-AB12", matchid = "D-M1", name = "Lena Voss", totalCM = "55.5", tree_url = "https://www.myheritage.com/t/1" });
            int tree = await db.AddMH_Tree(new MH_Tree { treeurl = "https://www.myheritage.com/t/1", treeid = "1" });
            await db.AddMH_Ancestors(new MH_Ancestors { TreeId = tree, matchid = "D-M1", personId = "I1", given = "John", surname = "Smith" });
        }

        private static string[] Shows(string t)
        {
            // shows[0] is everything before the first show. shows[n] starts with the page printed
            // by the n-th show and runs up to the next one.
            return t.Split("> show\n");
        }

        // The group's members on the site, as Ruth's session sees them.
        private static async Task<string> SiteTags()
        {
            var http = new HttpClient();
            // Logs into the Ancestry site, takes the session from the JSON reply, and lists the
            // kit's groups with their members.
            var login = await http.PostAsync(Sites.Url("https://www.ancestry.com/api/login"),
                new StringContent("{\"username\":\"ruth@example.com\",\"password\":\"ancestry1\"}", Encoding.UTF8, "application/json"));
            var session = (string)JObject.Parse(await login.Content.ReadAsStringAsync())["session"];
            return await http.GetStringAsync(Sites.Url("https://www.ancestry.com/api/kits/" + Kit + "/tags") + "?session=" + session);
        }

        [Fact]
        public void KitsOverviewLeadsToSurnamesOrMatches()
        {
            // Selecting a kit row leads to its surnames. The Autosomal path with row 1 leads to
            // the MyHeritage kit's single match.
            var shows = Shows(Run("click People\nclick Kits\nshow\nselect DataGrid 0\nshow\nback\nclick Autosomal\nclick Kit Matches\nselect DataGrid 1\nshow\n"));
            Assert.Contains("0: Ancestry | Ruth Ellis | " + Kit + " | 3 | 0 | 3 | 4 | 1 | 0\n    1: MyHeritage | Ruth on MyHeritage | D-AB12 | 1 | 0 | 1 | 1 | 0 | 0\n", shows[1]);
            Assert.StartsWith("KSSurnameSearchPage", shows[2]);
            Assert.StartsWith("KSMatchSearchPage", shows[3]);
            Assert.Contains("1 rows: Name | SharedCM", shows[3]);
            Assert.Contains("0: Lena Voss | 55.5 |", shows[3]);
        }

        [Fact]
        public void SurnamesLeadToNamesAndTreesWhoseLinksOpen()
        {
            var t = Run("click People\nclick Kits\nselect DataGrid 0\nshow\nselect DataGrid 0\nshow\nselect DataGrid 0\nshow\nselect DataGrid 1\nclick Open Tree\nclick Open Match\n");
            var shows = Shows(t);
            // Smith has two given names, John and Mary, across three trees because John sits in
            // the trees of matches 0, 1 and 2. Brown has one name in two trees, and Jones one name
            // in one tree.
            Assert.Contains("3 rows: Surname | NameCount | TreeCount\n    0: Smith | 2 | 3\n    1: Brown | 1 | 2\n    2: Jones | 1 | 1\n", shows[1]);
            Assert.Contains("2 rows: Name | Surname | BirthDate | DeathDate | BirthPlace | DeathPlace | TreeCount\n    0: John | Smith | 1850 |  |  |  | 3\n    1: Mary | Smith |", shows[2]);
            // John Smith's tree rows: three trees, the first being Ada's with one node at 3475 cM.
            Assert.Contains("3 rows: TreeName | MatchName | NodeCount | cM | TreeLink | MatchLink\n    0: Ancestor: John Smith | Match: Ada | 1 | 3475 |", shows[3]);
            // Row 1 is Kay's tree, so Open Tree opens tid=2 and Open Match opens the compare page
            // for Kay's guid.
            Assert.Contains("open http://trees.ancestry.com/pt/pedigree.aspx?tid=2\n", t);
            Assert.Contains("open https://www.ancestry.com/discoveryui-matches/compare/" + Kit + "/with/D1B569FE-D54A-5644-9B63-D552DB5C3207\n", t);

            // An FTDNA kit gathered on its page reaches its names and trees the same way.
            shows = Shows(Run("click Gather\nclick FTDNA\ntype UserName B100001\ntype Password ftdna-one\nclick Login\nclick Gather Matches\nback\n"
                + "click People\nclick Kits\nselect DataGrid 1\nselect DataGrid 0\nshow\nselect DataGrid 0\nshow\n", () => TestSites.GatherPage("fPage", null)));
            // The script gathers the FTDNA kit before going to People. Kit row 1 then leads to a
            // first surname listing four names, starting with Nora Brennan.
            Assert.Contains("4 rows: Name | Surname | BirthDate | DeathDate | BirthPlace | DeathPlace | TreeCount\n    0: Nora | Brennan |", shows[1]);
            Assert.Contains("0: Ancestor: Nora Brennan | Match: Lorne Marsh | 1 | 96.2 | https://www.familytreedna.com/my/family-tree/Share?k=KG2X2Sg8xLkBPk== |", shows[2]);
        }

        [Fact]
        public void MyHeritageKitReachesItsTrees()
        {
            var shows = Shows(Run("click People\nclick Kits\nselect DataGrid 1\nshow\nselect DataGrid 0\nselect DataGrid 0\nshow\n"));
            // MyHeritage surnames appear upper-cased, and the match link is built from the testid
            // and matchid.
            Assert.Contains("0: SMITH | 1 | 1\n", shows[1]);
            Assert.Contains("0: Ancestor: John Smith | Match: Lena Voss | 1 | 55.5 | https://www.myheritage.com/t/1 | https://www.myheritage.com/dna/match/D-AB12-D-M1\n", shows[2]);
        }

        [Fact]
        public void AnonymisedSurnamesStillLeadToTheirNames()
        {
            // Anonymising needs a GF token, so the setup sets Anon and Token before the database
            // is filled.
            var token = GFServiceTests.GFToken().Result;
            var shows = Shows(Run("click People\nclick Kits\nselect DataGrid 0\nshow\nselect DataGrid 0\nshow\nselect DataGrid 0\nshow\n", () =>
            {
                AppSettings.Anon = true;
                AppSettings.Token = token;
            }));
            // Surnames and match names are replaced with Person n, but the names page and ancestor
            // names keep Smith, so the alias still leads to the real rows.
            Assert.Matches(@"3 rows: Surname \| NameCount \| TreeCount\n    0: Person \d+ \| 2 \| 3\n", shows[1]);
            Assert.Contains("0: John | Smith | 1850 |", shows[2]);
            Assert.Matches(@"0: Ancestor: John Smith \| Match: Person \d+ \| 1 \| 3475", shows[3]);
        }

        [Fact]
        public void AncestorsTileShowsPeopleInTwoOrMoreTreesAndTheirMatches()
        {
            // By default the Ancestors grid lists the two people found in two or more trees, Ann
            // Brown and John Smith. Filtering on smith leaves one row, and clearing the filter and
            // the bound shows all four distinct people. The last selection lists Ada and Cora, the
            // two matches whose trees hold Ann Brown.
            var shows = Shows(Run("click People\nclick Ancestors\nselect DataGrid 0\nshow\ntype filterText smith\nshow\ntype filterText \ntype TreeCountFrom \nshow\nselect DataGrid 0\nshow\n"));
            Assert.Contains("2 rows: Name | Surname | BirthDate | DeathDate | BirthPlace | DeathPlace | TreeCount\n    0: Ann | Brown |  |  |  |  | 2\n    1: John | Smith | 1850 |", shows[1]);
            Assert.Contains("1 rows: Name", shows[2]);
            Assert.Contains("4 rows: Name", shows[3]);
            Assert.Contains("2 rows: Name | SharedCM", shows[4]);
            Assert.Contains("0: Ada | 3475 |", shows[4]);
            Assert.Contains("1: Cora | 233.4 |", shows[4]);
        }

        [Fact]
        public void MatchesShowLinksAndKeepAnEditedNote()
        {
            // Columns with no seeded data show 0 or empty. The calculated-relationship column
            // links the cM tool with the shared cM, and the note typed on Kay's row must survive
            // going back and reselecting the kit.
            var shows = Shows(Run("click Autosomal\nclick Kit Matches\nselect DataGrid 0\nshow\nselect DataGrid 1\ntype NoteEntry same grandparents\nback\nselect DataGrid 0\nshow\n"));
            Assert.Contains("4 rows: Name | SharedCM | LargestCM | NumberOfSegments | CompanyRelationship | CalculatedRelationship | ActualRelationship | TreeCount | Contact | FamilyTree | ChromoBrowser | Notes | TagDisplay\n"
                + "    0: Ada | 3475 | 0 | 0 | Cousin | https://www.cmtool.example/DGC/sharedcm.html?3475.0 |  | 0 | https://www.ancestry.com/discoveryui-matches/compare/" + Kit
                + "/with/541CE44F-F04E-5B31-862F-9751ADBC00CF | http://trees.ancestry.com/pt/pedigree.aspx?tid=1 |  |  | \n", shows[1]);
            Assert.Contains("1: Kay | 868.5 | 0 | 0 | Cousin | https://www.cmtool.example/DGC/sharedcm.html?868.5 |  | 0 | https://www.ancestry.com/discoveryui-matches/compare/" + Kit
                + "/with/D1B569FE-D54A-5644-9B63-D552DB5C3207 | http://trees.ancestry.com/pt/pedigree.aspx?tid=2 |  | same grandparents | \n", shows[2]);
        }

        [Fact]
        public async Task WebSignInAddsTheChosenGroupToTheChosenMatches()
        {
            // The first select picks the kit, and rows 2 and 3 (Cora and Percy) are the chosen
            // matches. That is why the button reads 2 Matches and why the site's Paternal side
            // group must then hold those two guids.
            var t = Run("click Autosomal\nclick Kit Matches\nselect DataGrid 0\nselect DataGrid 2\nselect DataGrid 3\nclick Add Group\nclick Web Login\n"
                + "browse https://www.ancestry.com/account/signin?username=ruth@example.com&password=ancestry1\nwait 1\nshow\nclick btnTag\nshow\npick comboTag Paternal side\nclick btnTag\nwait 1\nshow\n");
            var shows = Shows(t);
            Assert.Contains("Picker [comboProfile] \"Ruth Ellis\"", shows[1]);
            Assert.Contains("Button [btnTag] \"Add Group to 2 Matches\"\n", shows[1]);
            // Add Group with no group chosen says why and leaves the button ready for a second try.
            Assert.Contains("Label [labelStatus] \"Specified argument was out of the range", shows[2]);
            Assert.Contains("Button [btnTag] \"Add Group to 2 Matches\"\n", shows[2]);
            Assert.StartsWith("KSMatchSearchPage", shows[3]);
            // Reads back from the site itself that the group received both chosen matches.
            var paternal = JArray.Parse(await SiteTags()).First(g => (string)g["name"] == "Paternal side")["members"].Values<string>();
            Assert.Contains("E9871540-D18E-5948-BDB6-C29B9930B9CE", paternal);
            Assert.Contains("FC4DF8C7-BE36-5BB1-BCE1-9860BEF128C2", paternal);
        }

        [Fact]
        public void PasswordLoginAsksForTheCodeWhenTheAccountNeedsOne()
        {
            // The first login is cancelled as it starts, as a user pressing Cancel while it runs.
            var cancelled = false;
            // Hooks every modal push. The second login stops at the code prompt with the button
            // disabled, and the third, with the code typed, loads Owen's profile and his Brick
            // wall group.
            var t = Run("click Autosomal\nclick Kit Matches\nselect DataGrid 0\nselect DataGrid 0\nclick Add Group\ntype UserName owen@example.com\ntype Password ancestry2\n"
                + "click Login\nshow\nclick Login\nwait 1\nshow\ntype mfaInfo 731904\nclick Login\nwait 1\nshow\n", () =>
                Xamarin.Forms.Application.Current.ModalPushed += (s, e) =>
                {
                    // Only the Add Group page is watched. The flag makes Cancel fire once, on the
                    // first logging-in status, so later logins run to the end.
                    if (!(e.Modal is RalvoVo.Views.Kits.KSMatchSearchAddGroupPage))
                        return;
                    var status = (Xamarin.Forms.Label)e.Modal.FindByName("labelStatus");
                    status.PropertyChanged += (s2, e2) =>
                    {
                        if (!cancelled && status.FormattedText?.ToString() == "Logging in... (Please be patient.)")
                        {
                            cancelled = true;
                            ((Xamarin.Forms.IButtonController)e.Modal.FindByName("btnCancel")).SendClicked();
                        }
                    };
                });
            var shows = Shows(t);
            Assert.DoesNotContain("error:", t);
            Assert.Contains("Label [labelStatus] \"Canceled logging into Ancestry.\"", shows[1]);
            Assert.Contains("Label [labelStatus] \"MFA code needed", shows[2]);
            Assert.Contains("CustomEntry [mfaInfo] \"\"", shows[2]);
            Assert.Contains("Button [btnTag] \"Add Group to 1 Matches\" (disabled)", shows[2]);
            Assert.Contains("Picker [comboProfile] \"Owen Price\"", shows[3]);
            Assert.Contains("1: Brick wall\n", shows[3]);
            Assert.Contains("Label [labelStatus] \"You are logged into Ancestry.\"", shows[3]);
        }

        [Fact]
        public void SearchBarAndSidePanelNarrowTheGridAndClearingRestoresIt()
        {
            // Surname contains mit keeps Smith, and All Columns contains s keeps Smith and Jones.
            // Adding a tree count of at least 2 drops Jones. Swapping the bar for the side panel's
            // Surname o, with that bound still set, keeps only Brown, since Jones has one tree.
            // Clearing both restores all three rows.
            var shows = Shows(Run("click People\nclick Kits\nselect DataGrid 0\npick SearchColumn Surname\npick SearchCondition Contains\ntype filterText mit\nshow\n"
                + "pick SearchColumn All Columns\ntype filterText s\nshow\ntype TreeCountFrom 2\nshow\ntype filterText \ntype Surname o\nshow\ntype Surname \ntype TreeCountFrom \nshow\n"));
            Assert.Contains("1 rows: Surname | NameCount | TreeCount\n    0: Smith", shows[1]);
            Assert.Contains("2 rows: Surname | NameCount | TreeCount\n    0: Smith | 2 | 3\n    1: Jones", shows[2]);
            Assert.Contains("1 rows: Surname | NameCount | TreeCount\n    0: Smith", shows[3]);
            Assert.Contains("1 rows: Surname | NameCount | TreeCount\n    0: Brown", shows[4]);
            Assert.Contains("3 rows", shows[5]);
        }
    }
}
