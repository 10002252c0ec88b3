using System;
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
            var folder = Directory.CreateTempSubdirectory("alnotro").FullName;
            var db = new DBManager { ExportDir = folder };

            Assert.True(await db.InitDB("test.db", true));
            Assert.False(File.Exists(Path.Combine(folder, "DBError.txt")));
            using (var conn = new SQLiteConnection(Path.Combine(folder, "test.db")))
            {
                var tables = conn.QueryScalars<string>("select name from sqlite_master where type='table'");
                foreach (var t in "Settings DNA_Login DNA_Kits DNA_Process DNA_Tag DGIndividual DGTree Ancestry_Kit Ancestry_Profiles Ancestry_matchGroups Ancestry_matchTrees Ancestry_matchEthnicity Ancestry_matchDetail Ancestry_ICW FTDNA_Kit FTDNA_Matches FTDNA_Matches2 FTDNA_Chromo2 FTDNA_ICW2 FTDNA_Tree GM_Kit GM_Match GM_Segment GM_ICW MeAnd23W_Relatives MeAnd23W_Triag MH_Match MH_Chromo MH_ICW MH_Tree MH_Ancestors MH_Triangulate DNA_Schedule Gather_History".Split(' '))
                    Assert.Contains(t, tables);
            }

            var again = new DBManager { ExportDir = folder };
            Assert.True(await again.InitDB("test.db", false));
            Assert.False(File.Exists(Path.Combine(folder, "DBError.txt")));
        }
    }
}
