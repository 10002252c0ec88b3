/*
 * Tests the People and Autosomal pages, starting from a licensed Home: surname counts over stored
 * Ancestry match trees, a GEDCOM file listed in a filterable grid and written out as a JSON tree,
 * and the menu tiles. Run can fill the new database through a trees callback before Home opens,
 * and can hook every page that appears. Tests use that hook to keep a page and act on it later in
 * the script.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DatabaseCore;
using Newtonsoft.Json.Linq;
using RalvoVo;
using RalvoVo.Views.People;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    public class PeopleTests
    {
        // John Smith has a son by Mary and a daughter by Ann, and a grandson; Tom has no surname.
        private const string Gedcom = "0 HEAD\n0 @I1@ INDI\n1 NAME John /Smith/\n1 SEX M\n1 BIRT\n2 DATE 12 JAN 1850\n2 PLAC Leeds\n1 DEAT\n2 DATE 1920\n"
            + "0 @I2@ INDI\n1 NAME Mary /Jones/\n1 SEX F\n0 @I3@ INDI\n1 NAME Ann /Brown/\n1 SEX F\n"
            + "0 @I4@ INDI\n1 NAME William /Smith/\n1 BIRT\n2 DATE ABT 1875\n0 @I5@ INDI\n1 NAME Alice /Smith/\n1 NAME Alice /Jones/\n"
            + "0 @I6@ INDI\n1 NAME Tom //\n0 @I7@ INDI\n1 NAME George\n2 GIVN George\n2 SURN Smith\n"
            + "0 @F1@ FAM\n1 HUSB @I1@\n1 WIFE @I2@\n1 CHIL @I4@\n0 @F2@ FAM\n1 HUSB @I1@\n1 WIFE @I3@\n1 CHIL @I5@\n"
            + "0 @F3@ FAM\n1 HUSB @I4@\n1 CHIL @I7@\n0 TRLR\n";

        // From the program's start behind the subscription check; trees (if any) are stored before Home opens.
        private static string Run(string script, Action<DBManager> trees = null, Action<Page> onPage = null)
        {
            TestSites.NewHome();
            // Every script is prefixed with a two-second wait.
            return TestSites.Licensed("wait 2\n" + script, () =>
            {
                if (trees != null)
                {
                    Directory.CreateDirectory(AppSettings.DBFolder);
                    // InitDB is async, so it runs on a task that the startup blocks on; the rows
                    // then exist before Home opens.
                    Task.Run(async () =>
                    {
                        var db = new DBManager { ExportDir = AppSettings.DBFolder };
                        await db.InitDB(AppSettings.DBName, true);
                        trees(db);
                    }).Wait();
                }
                if (onPage != null)
                    Application.Current.PageAppearing += (s, p) => onPage(p);
            });
        }

        // The downloaded Ancestry match trees: "match given surname", one tree person each.
        private static void Trees(DBManager db)
        {
            // Worked counts: Smith appears in M1, M2 and M3 for four people, Brown in M1, M2 and
            // M4, and Jones in M1 and M2; Clark appears only in M3 and is absent from the summary.
            var people = new[] { "M1 John Smith", "M1 Mary Smith", "M1 Ann Brown", "M1 Kate Jones", "M2 John Smith", "M2 Bob Brown",
                "M2 Kate Jones", "M3 John Smith", "M4 Ann Brown", "M3 Eve Clark" };
            for (int i = 0; i < people.Length; i++)
            {
                var w = people[i].Split(' ');
                // Only John gets a birth year, which the detail list shows for him alone.
                db.AddMatchTreeItem(new Ancestry_matchTrees { matchid = w[0], relid = i, personId = "P" + i, given = w[1], surname = w[2], birthdate = w[1] == "John" ? "1850" : null }).Wait();
            }
        }

        // The surname order after each click on the summary's "Last Name" header (a button in the header list's row).
        private static List<string> SortTwice(SurnameSearchPage page)
        {
            var orders = new List<string>();
            // The header buttons sit inside row 0 of the header ListView, reached through its
            // templated cell's Grid.
            var header = (ViewCell)((ITemplatedItemsView<Cell>)page.FindByName<ListView>("listSummaryHeader")).TemplatedItems[0];
            var lastName = ((Grid)header.View).Children.OfType<Button>().First(b => b.Text == "Last Name");
            for (int i = 0; i < 2; i++)
            {
                ((IButtonController)lastName).SendClicked();
                // Records the surname order after each click, the first ascending and the second
                // reversed.
                orders.Add(string.Join(",", page.SummaryCollection.Select(s => s.LastName)));
            }
            return orders;
        }

        [Fact]
        public void SurnameSearchCountsTreeSurnamesAndListsTheirPeople()
        {
            SurnameSearchPage page = null;
            List<string> orders = null;
            // Sorted once the user is back on the People menu, after the shows.
            var t = Run("click People\nclick Surname Search\nshow\nselect listSummary 0\nshow\nback\n", Trees, p =>
            {
                // Keeps the search page when it appears, then sorts once back navigation brings
                // the People menu up, after the shows.
                if (p is SurnameSearchPage s) page = s;
                if (p is PeoplePage && page != null) orders = SortTwice(page);
            });
            var shows = t.Split("> show\n");
            Assert.Contains("[listSummary] 3 rows\n    0: Smith | 3 | 4\n    1: Brown | 3 | 3\n    2: Jones | 2 | 2\n", shows[1]);
            Assert.DoesNotContain("Clark", shows[1]);
            // Four tree people carry Smith, yet the list has two rows: the three John entries
            // share one row.
            Assert.Contains("[listDetail] 2 rows\n    0: Smith | John | 1850 | U\n    1: Smith | Mary | U\n", shows[2]);
            Assert.Equal(new[] { "Brown,Jones,Smith", "Smith,Jones,Brown" }, orders);
        }

        [Fact]
        public void GedcomToWatoListsFiltersAndWritesTheTree()
        {
            // The GEDCOM text is written to a temporary folder so the page's file command can pick
            // it.
            var ged = Path.Combine(Directory.CreateTempSubdirectory("alnotro-ged").FullName, "family.ged");
            File.WriteAllText(ged, Gedcom);
            // The script filters on "alice", clears the filter, then selects row 0 to generate the
            // file.
            var t = Run("click Autosomal\nclick GEDCOM to WATO\nfile " + ged + "\nclick Choose GEDCOM File\nshow\ntype filterText alice\nshow\ntype filterText \nselect DataGrid 0\nshow\n");
            var shows = t.Split("> show\n");
            // Seven people are defined but six are listed: Tom, whose surname is empty, is left
            // out.
            Assert.Contains("6 rows: given | surname | birthdate | deathdate\n    0: John | Smith | 12 JAN 1850 | 1920\n", shows[1]);
            // George's surname comes from the SURN subrecord, since his NAME line has no slashes.
            Assert.Contains("5: George | Smith |  | \n", shows[1]);
            Assert.DoesNotContain("Tom", shows[1]);
            // The filter ignores case, and Alice is listed under her first NAME line's surname.
            Assert.Contains("1 rows: given | surname | birthdate | deathdate\n    0: Alice | Smith |  | \n", shows[2]);
            Assert.Contains("Label \"File generated for John Smith\"", shows[3]);

            // The file name joins given name, surname, birth date and death date as stored.
            var wato = JObject.Parse(File.ReadAllText(Path.Combine(AppSettings.DBFolder, "AlnoTro_John_Smith_12 JAN 1850_1920.wato")));
            // Years are taken from the full date "12 JAN 1850" and the bare "1920".
            Assert.Equal("John Smith (1850-1920)", (string)wato["name"]);
            var children = wato["children"];
            // The children come from both of John's families.
            Assert.Equal(new[] { "I4", "I5" }, children.Select(c => (string)c["id"]));
            // "ABT 1875" yields 1875, and the missing death date leaves a trailing dash.
            Assert.Equal("William Smith (1875-)", (string)children[0]["name"]);
            // I5 is the half-sibling, with the same father and a different mother.
            Assert.Equal(new[] { "I5" }, children[0]["half"].Values<string>());
            Assert.Equal("I7", (string)children[0]["children"][0]["id"]);
            // The grandson is nested under his father and names him in parentid.
            Assert.Equal("I4", (string)children[0]["children"][0]["parentid"]);
        }

        [Fact]
        public void KitsAndWikiTreeTilesOpenTheirPages()
        {
            var t = Run("click People\nclick Kits\nshow\nback\nclick WikiTree\nshow\n");
            var shows = t.Split("> show\n");
            Assert.StartsWith("KSKitSearchPage", shows[1]);
            Assert.StartsWith("WikiTreePage", shows[2]);
        }
    }
}
