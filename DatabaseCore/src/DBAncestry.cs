/*
 * Builds the Ancestry part of the SQLite schema on the connection inherited from DBManager, and
 * runs a one-time data correction that is gated by a marker row in Settings. AncestryCreateDB
 * creates each table and then its indexes, one awaited step at a time, so a single failure skips
 * every later step. AncestryInitDB reads Settings and updates Ancestry_MatchGroups, so both tables
 * must exist before it runs. Neither method throws. Any exception is appended, with its message,
 * inner message and stack trace, to DBError.txt in ExportDir, or in the temp folder when ExportDir
 * is null.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;


namespace DatabaseCore
{
    public class DBAncestry : DBManager
    {
        private static readonly object _init = new object();

        public DBAncestry() : base()
        {
        }

        /// <summary>
        /// Steps run in this order because each index needs its table to exist first. A unique
        /// index cannot be built if existing rows already hold duplicate keys. That failure lands
        /// in the catch block and leaves the later tables and indexes uncreated.
        /// </summary>
        public async Task AncestryCreateDB()
        {
            try
            {
                _ = await dbConnection.CreateTableAsync<Ancestry_Kit>();
                _ = await dbConnection.CreateTableAsync<Ancestry_Profiles>();
                _ = await dbConnection.CreateTableAsync<Ancestry_matchGroups>();
                // Unique on the pair, so a test holds at most one row per match. The wider unique
                // indexes below add no stricter rule and only give extra lookup orders.
                _ = await dbConnection.CreateIndexAsync("IDX_Ancestry_matchGroups", "Ancestry_matchGroups", new[] { "testGuid", "matchGuid" }, true);
                _ = await dbConnection.CreateIndexAsync("IDX_Ancestry_matchGroups2", "Ancestry_matchGroups", new[] { "matchGuid" }, false);
                _ = await dbConnection.CreateIndexAsync("IDX_Ancestry_matchGroups3", "Ancestry_matchGroups", new[] { "testGuid", "matchGuid", "groupName" }, true);
                _ = await dbConnection.CreateIndexAsync("IDX_Ancestry_matchGroups4", "Ancestry_matchGroups", new[] { "testGuid", "matchGuid", "sharedCentimorgans" }, true);
                _ = await dbConnection.CreateIndexAsync("IDX_Ancestry_matchGroups5", "Ancestry_matchGroups", new[] { "matchGuid", "testGuid", "sharedCentimorgans", "groupName" }, true);
                _ = await dbConnection.CreateTableAsync<Ancestry_matchTrees>();
                _ = await dbConnection.CreateIndexAsync("IDX_Ancestry_matchTrees", "Ancestry_matchTrees", new[] { "matchid", "relid" }, false);
                _ = await dbConnection.CreateIndexAsync("IDX_Ancestry_matchTrees2", "Ancestry_matchTrees", new[] { "matchid", "personid" }, true);
                _ = await dbConnection.CreateTableAsync<Ancestry_matchEthnicity>();
                _ = await dbConnection.CreateIndexAsync("IDX_Ancestry_matchEthnicity", "Ancestry_matchEthnicity", new[] { "matchGuid" }, true);
                _ = await dbConnection.CreateTableAsync<Ancestry_matchDetail>();
                _ = await dbConnection.CreateIndexAsync("IDX_Ancestry_matchDetail", "Ancestry_matchDetail", new[] { "testGuid", "matchGuid" }, true);
                _ = await dbConnection.CreateTableAsync<Ancestry_ICW>();
                _ = await dbConnection.CreateIndexAsync("IDX_Ancestry_ICW", "Ancestry_ICW", new[] { "matchid", "icwid" }, true);
                // Both column orders are indexed, so lookups can start from either id. Each index
                // is unique, so a given pair appears once.
                _ = await dbConnection.CreateIndexAsync("IDX_Ancestry_ICW2", "Ancestry_ICW", new[] { "icwid", "matchid" }, true);
            }
            catch (Exception ex)
            {
                string exportDir = ExportDir ?? Path.GetTempPath();
                string errStm = Path.Combine(exportDir, "DBError.txt");
                using StreamWriter w = new StreamWriter(errStm, true);
                await w.WriteLineAsync($"Error creating Ancestry database — {ex.Message} / {ex.InnerException?.Message} / { ex.StackTrace}");
            }
        }

        //one time fix
        public async Task AncestryInitDB()
        {
            try
            {
                //remove match end dates where bad
                string sql = "select * from Settings where key='DGVer'";
                List<Settings> res = await dbConnection.QueryAsync<Settings>(sql);
                // An empty result means the marker is not yet written. The update runs first and
                // the marker insert second, so if the insert fails, the next call repeats the
                // update, which only sets the same nulls again.
                if (res.Count == 0)
                {
                    // Dates are compared as stored values, so the cutoff only matches
                    // chronologically if icwRunDate is held in a sortable text form.
                    sql = "update Ancestry_MatchGroups set icwRunDate=null where  icwRunDate >= '2019-07-01'";
                    _ = await dbConnection.ExecuteAsync(sql);
                    sql = "insert into Settings (key, val) values ('DGVer','3.0.6.7')";
                    _ = await dbConnection.ExecuteAsync(sql);
                }
                AncestryConvertTreeDates();
            }
            catch (Exception ex)
            {
                string exportDir = ExportDir ?? Path.GetTempPath();
                string errStm = Path.Combine(exportDir, "DBError.txt");
                using StreamWriter w = new StreamWriter(errStm, true);
                await w.WriteLineAsync($"Error initializing Ancestry database — {ex.Message} / {ex.InnerException?.Message} / { ex.StackTrace}");
            }
        }
        private void AncestryConvertTreeDates()
        {
        }

    }
}
