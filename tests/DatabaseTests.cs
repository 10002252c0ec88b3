/*
 * Tests DBManager against a fresh SQLite file in a new temporary folder. InitDB is run and
 * reopened, and the schema is checked through sqlite_master. Rows are seeded through a separate
 * SQLiteConnection and read back through DBManager's query methods. One of those queries runs
 * under a German culture, where numbers use a decimal comma.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DatabaseCore;
using SQLite;
using Xunit;

namespace AlnoTro.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public async Task InitDBCreatesEveryTableAndReopens()
        {
            // Each test gets a new temporary folder, so no two runs share a database file or a
            // DBError.txt.
            var folder = Directory.CreateTempSubdirectory("alnotro").FullName;
            var db = new DBManager { ExportDir = folder };

            // A failed InitDB is detected here by a DBError.txt appearing in ExportDir, so the
            // file's absence is checked along with the true result.
            Assert.True(await db.InitDB("test.db", true));
            Assert.False(File.Exists(Path.Combine(folder, "DBError.txt")));
            using (var conn = new SQLiteConnection(Path.Combine(folder, "test.db")))
            {
                var tables = conn.QueryScalars<string>("select name from sqlite_master where type='table'");
                // The names are split on single spaces, and each one must be among the table
                // names.
                foreach (var t in "Settings DNA_Login DNA_Kits DNA_Process DNA_Tag DGIndividual DGTree Ancestry_Kit Ancestry_Profiles Ancestry_matchGroups Ancestry_matchTrees Ancestry_matchEthnicity Ancestry_matchDetail Ancestry_ICW FTDNA_Kit FTDNA_Matches FTDNA_Matches2 FTDNA_Chromo2 FTDNA_ICW2 FTDNA_Tree GM_Kit GM_Match GM_Segment GM_ICW MeAnd23W_Relatives MeAnd23W_Triag MH_Match MH_Chromo MH_ICW MH_Tree MH_Ancestors MH_Triangulate DNA_Schedule Gather_History".Split(' '))
                    Assert.Contains(t, tables);
                Assert.Contains("IDX_Ancestry_matchTrees2", conn.QueryScalars<string>("select name from sqlite_master where type='index'"));
            }

            // A second DBManager opens the existing file with false, so the reopen uses none of
            // the first instance's state.
            var again = new DBManager { ExportDir = folder };
            Assert.True(await again.InitDB("test.db", false));
            Assert.False(File.Exists(Path.Combine(folder, "DBError.txt")));
        }

        [Fact]
        public async Task QueriesFindCapitalSurnamesLaterSyncsAndDecimalCommas()
        {
            var folder = Directory.CreateTempSubdirectory("alnotro").FullName;
            var db = new DBManager { ExportDir = folder };
            await db.InitDB("test.db", true);
            using (var conn = new SQLiteConnection(Path.Combine(folder, "test.db")))
            {
                conn.Insert(new Ancestry_matchGroups { testGuid = "T1", matchGuid = "M1", sharedCentimorgans = 50, created_date = "2026-06-01", GF_Sync = "2026-01-05" });
                // The surname is stored in mixed case while both queries below pass upper-case
                // SMITH, so the match found on the next lines relies on a case-insensitive
                // comparison.
                conn.Insert(new Ancestry_matchTrees { matchid = "M1", personId = "P1", relid = 1, surname = "Smith" });
                conn.Insert(new MH_Match { guid = "G1" });
            }
            Assert.Single(await db.GetAncestryMatchDataForGuid("T1"));
            Assert.Single(await db.GetCLMatch("T1", "Ancestry", 0, 100, "'SMITH'"));
            Assert.Empty(await db.GetAncestryMatchDataForGuid("T1", "SMITH", null));

            var culture = CultureInfo.CurrentCulture;
            // Under de-DE, 7.5 is written "7,5", so the write and the 0.5 lower bound below are
            // exercised with a decimal comma.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                await db.MH_UpdateICWcM("G1", 7.5m);
                Assert.Single(await db.GetCLAncestor("T1", "Ancestry", 0.5m, 100, ""));
            }
            finally { CultureInfo.CurrentCulture = culture; }
            // A new connection reads the column directly, so 7.5 must have been stored as a number
            // rather than as comma text.
            using (var conn = new SQLiteConnection(Path.Combine(folder, "test.db")))
                Assert.Equal(7.5m, conn.Table<MH_Match>().Single().icwcMlow);
        }
    }
}
