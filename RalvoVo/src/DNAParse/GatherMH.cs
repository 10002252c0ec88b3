/*
 * Gathers a MyHeritage kit's DNA data into database tables, either from the site's JSON API or
 * from exported CSV files, and reads it back as stats, CSV reports or uploads. Login passes the
 * session to SetCookies, and Get sends cookieHeader as the Cookie header whenever it is not empty.
 * GetKits fills the kits list that GatherProfiles turns into profile items, so GetKits has to run
 * first. Each public method that touches the database first calls OpenDB, which runs the base Init
 * once per instance. Kit ids arrive as "dnakit-…" and become "D-…" test ids, and each match is
 * keyed as "dnamatch-" + test id + "-" + match id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using Genetic.Family.CLM3D;
using Newtonsoft.Json.Linq;

namespace DNAParse
{
    /// <summary>
    /// Gathers a MyHeritage kit's matches, segments, ICW, triangulations and trees into the MH
    /// tables, or loads them from MyHeritage's exported CSV files.
    /// </summary>
    public class GatherMH : GatherBase
    {
        private const string Site = "https://www.myheritage.com/";

        protected string gfToken;

        /// <summary>
        /// One client per instance; Login posts through it and Get sends every later request
        /// through it.
        /// </summary>
        private readonly HttpClient http = new HttpClient();
        /// <summary>
        /// Starts as an empty array, so GatherProfiles yields no profiles until GetKits has
        /// replaced it with the API's kit list.
        /// </summary>
        private JToken kits = new JArray();
        /// <summary>
        /// Set only once Init has completed; see OpenDB.
        /// </summary>
        private bool dbOpen;

        public GatherMH(string dbFolder, string dbName, string gfToken) : base(dbFolder, dbName)
        {
            this.gfToken = gfToken;
        }

        /// <summary>
        /// Signs in with username and password (the scheduler's way in); the session then serves as
        /// the Cookie header, as after a web login.
        /// </summary>
        public async Task<bool> Login(string username, string password, CancellationToken token)
        {
            var body = new JObject { ["username"] = username, ["password"] = password };
            var response = await http.PostAsync(Sites.Url(Site + "api/login"), new StringContent(body.ToString(), Encoding.UTF8, "application/json"), token);
            // The answer is parsed as JSON whatever the HTTP status; its "ok" flag decides
            // success, and on failure its "error" text becomes ErrorMsg.
            var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
            if (!(bool)answer["ok"])
            {
                ErrorMsg = (string)answer["error"];
                return false;
            }
            // The session value takes the form "session=<value>", which Get later sends as the
            // Cookie header.
            SetCookies("session=" + answer["session"]);
            return true;
        }

        /// <summary>
        /// Reads the account's DNA kits and stores each as a DNA_Kits row ("dnakit-…").
        /// </summary>
        public async Task GetKits()
        {
            await OpenDB();
            // Also kept in kits, for GatherProfiles.
            kits = await Get("api/kits", CancellationToken.None);
            foreach (var k in kits)
                await db.Add_DNAKit(new DNA_Kits { company = "MyHeritage", guid = (string)k["id"], name = (string)k["name"], created_date = Today() });
        }

        public Task GatherProfiles()
        {
            // Builds pil from whatever GetKits last stored; nothing is fetched here.
            pil = kits.Select(k => new ProfileItem { guid = (string)k["id"], name = (string)k["name"] }).ToList();
            return Task.CompletedTask;
        }

        /// <summary>
        /// One row per report of the kit, with what the database holds for it.
        /// </summary>
        public async Task<List<KitStat>> GatherStats(string guid)
        {
            await OpenDB();
            // Maps the kit id to the test id the MH tables use, e.g. "dnakit-K1" becomes "D-K1";
            // Replace changes every occurrence of "dnakit-", not only a prefix.
            string testid = guid.Replace("dnakit-", "D-");
            var stats = new List<KitStat>();
            // The 0–99999 cM range takes in every stored match. Each row reads like "Matches: 12",
            // the report's name and its row count, and RunReports' filter later splits such a name
            // at the colon.
            foreach (var report in await Reports(testid, 0, 99999))
                stats.Add(new KitStat { name = report.Key + ": " + report.Value.Count() });
            return stats;
        }

        /// <summary>
        /// Gathers the kit's matches within [mincM, maxcM], then per match what the Run* flags ask
        /// for; what is stored already is not fetched again.
        /// </summary>
        public async Task GatherMatches(string guid, CancellationToken token, IProgress<ProgressClass> progress)
        {
            await OpenDB();
            string testid = guid.Replace("dnakit-", "D-");
            var matches = new List<JToken>();
            // total is re-read from every page; page is incremented after it is put into the URL,
            // so requests go to page 1, 2, 3 and so on.
            int total = 0, page = 1;
            do
            {
                // mincM and maxcM here are the inherited range, written with invariant culture so
                // the URL always uses a dot as the decimal point.
                var answer = await Get("api/kits/" + guid + "/matches?page=" + page++ + "&pageSize=50&mincm=" + mincM.ToString(CultureInfo.InvariantCulture) + "&maxcm=" + maxcM.ToString(CultureInfo.InvariantCulture), token);
                total = (int)answer["total"];
                foreach (var m in answer["matches"])
                {
                    token.ThrowIfCancellationRequested();
                    string matchid = (string)m["id"];
                    // Every listed match is written on each run, whether or not it is already
                    // stored; only the details pass below skips stored data.
                    await db.AddMH_Match(new MH_Match
                    {
                        guid = "dnamatch-" + testid + "-" + matchid, testid = testid, matchid = matchid, name = (string)m["name"],
                        totalCM = ((decimal)m["cm"]).ToString(CultureInfo.InvariantCulture), estimated_relationship = (string)m["relationship"],
                        tree_url = (string)m["treeUrl"], tree_size = (string)m["treeSize"], person_url = Site + "dna/match/" + testid + "-" + matchid,
                        CreatedDate = Today()
                    });
                    matches.Add(m);
                    Report(progress, "Gathering matches", matches.Count, total);
                }
            }
            while (matches.Count < total && total > 0);

            // Read after the listing pass has written all listed matches; the triangulation check
            // below takes triagRunDate from this snapshot, not from a fresh database read.
            var stored = (await db.MH_GetMatches(testid)).ToDictionary(x => x.guid);
            for (int n = 0; n < matches.Count; n++)
            {
                token.ThrowIfCancellationRequested();
                var m = matches[n];
                // path is the per-match API prefix to which "segments", "icw", "triangulation" and
                // "tree" are appended.
                string matchid = (string)m["id"], mguid = "dnamatch-" + testid + "-" + matchid, path = "api/kits/" + guid + "/matches/" + matchid + "/";
                string of = " for " + m["name"] + " (" + (n + 1) + " of " + matches.Count + ")";
                Report(progress, "Gathering match details", n + 1, matches.Count);

                // Requires RunChromo and MH_HasChromo reporting nothing stored for this match.
                if (RunChromo && !await db.MH_HasChromo(mguid))
                {
                    PCValues["Chromosome"].message = "Chromosome data" + of;
                    foreach (var s in await Get(path + "segments", token))
                        await db.AddMH_Chromo(new MH_Chromo
                        {
                            guid = mguid, guid1 = testid, guid2 = matchid, chromosome = (int)s["chr"], start = (int)s["start"], end = (int)s["end"],
                            cm = ((decimal)s["cm"]).ToString(CultureInfo.InvariantCulture), snps = (int)s["snps"], created_date = Today()
                        });
                }
                if (RunICW && !await db.MH_HasICW(mguid))
                {
                    SetProgress("ICW", "Shared matches" + of, n + 1, matches.Count);
                    foreach (var i in await Get(path + "icw", token))
                        await db.AddMH_ICW(new MH_ICW { id1 = matchid, id2 = (string)i["id"], created_date = Today() });
                    // Marks the match as having had its ICW gathered, once all of its shared
                    // matches have been added.
                    await db.MH_UpdateICW(mguid);
                }
                // Decided by triagRunDate in the snapshot; MH_UpdateTriangulate below marks the
                // match afterwards.
                if (RunTriag && stored[mguid].triagRunDate == null)
                {
                    // Triangulation progress is reported under the "ICW" entry of PCValues.
                    SetProgress("ICW", "Triangulation" + of, n + 1, matches.Count);
                    var found = await Get(path + "triangulation", token);
                    // The API returns one entry per segment. Grouping by the other match's id lets
                    // an already stored pair be skipped as a whole while a new pair gets all of
                    // its segments. For example, entries for ids A, A and B, with A already
                    // stored, add only B's segment.
                    foreach (var other in found.Select(t => (string)t["id"]).Distinct().ToList())
                        if (!await db.MH_HasTriag(testid, matchid, other))
                            foreach (var t in found.Where(t => (string)t["id"] == other))
                                await db.AddMH_Triangulation(new MH_Triangulate
                                {
                                    kitid = testid, guid1 = matchid, guid2 = other, chromosome = (int)t["chr"], start = (int)t["start"], end = (int)t["end"], created_date = Today()
                                });
                    await db.MH_UpdateTriangulate(mguid);
                }
                // A tree is fetched only when treeId is a JSON string (a null or missing id skips
                // it), the tree is not private, and no tree is stored for the match.
                if (RunTree && m["treeId"]?.Type == JTokenType.String && !(bool)m["treePrivate"] && !await db.MH_HasTree(mguid))
                {
                    PCValues["Tree"].message = "Tree" + of;
                    var tree = await Get(path + "tree", token);
                    // The key that AddMH_Tree returns links every ancestor row below to this tree.
                    int treeKey = await db.AddMH_Tree(new MH_Tree { treeurl = (string)m["treeUrl"], treeid = (string)tree["id"], created_date = Today() });
                    foreach (var p in tree["people"])
                        await db.AddMH_Ancestors(new MH_Ancestors
                        {
                            TreeId = treeKey, matchid = matchid, personId = (string)p["id"], fatherId = (string)p["father"], motherId = (string)p["mother"],
                            surname = (string)p["surname"], given = (string)p["given"], birthdate = (string)p["birthdate"], birthplace = (string)p["birthplace"],
                            deathdate = (string)p["deathdate"], deathplace = (string)p["deathplace"], created_date = Today()
                        });
                    await db.MH_UpdateTree(mguid);
                }
            }
            Report(progress, "Gathered " + matches.Count + " matches", matches.Count, matches.Count);
            // The reports still queued on the caller's context show before its own final message.
            await Task.Yield();
        }

        /// <summary>
        /// Writes each report of the kit (or only the one named by filter, a stats row) as a CSV
        /// file in the database folder.
        /// </summary>
        public async Task RunReports(string guid, CancellationToken token, IProgress<ProgressClass> progress, string profileName, decimal mincM, decimal maxcM, string filter = null)
        {
            await OpenDB();
            var reports = await Reports(guid.Replace("dnakit-", "D-"), mincM, maxcM);
            // A filter is a KitStat name such as "Matches: 12"; the part before the first colon
            // must equal a report's name, so only that one report is written.
            if (!string.IsNullOrEmpty(filter))
                reports = reports.Where(r => filter.Split(':')[0] == r.Key).ToList();
            int n = 0;
            foreach (var report in reports)
            {
                token.ThrowIfCancellationRequested();
                Report(progress, report.Key, ++n, reports.Count);
                // The file name is profileName + "_MyHeritage_" + report name, e.g.
                // "P_MyHeritage_Segments.csv" for profile "P"; an existing file is overwritten.
                WriteCsv(Path.Combine(dbFolder, profileName + "_MyHeritage_" + report.Key + ".csv"), report.Value);
            }
            await Task.Yield();
        }

        /// <summary>
        /// Uploads the kit's unsynced matches (and ICW and segments, as asked) within the cM range
        /// to GF and marks them synced. kit is the "D-…" test id.
        /// </summary>
        public async Task SyncToGF(string kit, string gfToken, CancellationToken token, IProgress<ProgressClass> progress, decimal mincM, decimal maxcM, bool includeICW, bool includeChromo)
        {
            await OpenDB();
            // The range is tested on the stored totalCM text via InRange. Only the match ids are
            // kept, and they filter all three uploads.
            var inRange = new HashSet<string>((await db.MH_GetMatches(kit)).Where(m => InRange(m.totalCM, mincM, maxcM)).Select(m => m.matchid));
            var matches = (await db.GetMHMatchDataForGuid(kit)).Where(m => inRange.Contains(m.matchid)).ToList();
            // Upload receives a callback that marks one row synced by its Id, and a projection of
            // the fields sent for that row.
            await Upload(gfToken, "Match", kit, matches, token, progress, m => db.MHMatchGF_Sync(m.Id), m => new { MatchID = m.matchid, Name = m.name, SharedCM = m.totalCM, Relationship = m.estimated_relationship, TreeURL = m.tree_url, MatchURL = m.person_url });
            if (includeICW)
            {
                // An ICW pair is uploaded only when both of its matches are in range.
                var icw = (await db.GetMHICWDataForGuid(kit)).Where(i => inRange.Contains(i.id1) && inRange.Contains(i.id2)).ToList();
                await Upload(gfToken, "ICW", kit, icw, token, progress, i => db.MHICWGF_Sync(i.Id), i => new { MatchID = i.id1, ICWID = i.id2 });
            }
            if (includeChromo)
            {
                // Segments are selected by guid2, which holds the match id.
                var chromo = (await db.GetMHChromoDataForGuid(kit)).Where(c => inRange.Contains(c.guid2)).ToList();
                await Upload(gfToken, "Chromosome", kit, chromo, token, progress, c => db.MHChromoGF_Sync(c.Id), c => new { MatchID = c.guid2, Chromosome = c.chromosome, Start = c.start, End = c.end, cM = c.cm, SNPs = c.snps });
            }
            await Task.Yield();
        }

        /// <summary>
        /// Clears one category of the kit ("Chromosome", "ICW", "Triag" or "Tree") so the next
        /// gather fetches it again.
        /// </summary>
        public async Task Reset(string guid, string resetType)
        {
            await OpenDB();
            string testid = guid.Replace("dnakit-", "D-");
            // Any other resetType matches no case and clears nothing.
            switch (resetType)
            {
                case "Chromosome":
                    await db.MHClearChromosome(testid);
                    break;
                case "ICW":
                    await db.MHClearICW(testid);
                    break;
                case "Triag":
                    await db.MHClearTriag(testid);
                    break;
                case "Tree":
                    await db.MHClearTrees(testid);
                    break;
            }
        }

        /// <summary>
        /// Loads MyHeritage's exported match list and shared-segment CSV files (either may be empty)
        /// into MH_Match and MH_Chromo. Rows carry the full "dnamatch-…" id.
        /// </summary>
        public async Task LoadFiles(string matchFile, string chromoFile, CancellationToken token, IProgress<ProgressClass> progress)
        {
            await OpenDB();
            int n = 0;
            // A null or blank file name gives no rows (see ReadCsv), so either file may be left
            // out.
            foreach (var row in ReadCsv(matchFile))
            {
                token.ThrowIfCancellationRequested();
                // The id is "dnamatch-" + test id + "-" + match id. The offsets below take
                // "dnamatch-" as indexes 0–8, a 38-character test id as 9–46, the dash as 47 and a
                // 38-character match id as 48–85. Substring throws ArgumentOutOfRangeException on
                // a shorter id.
                string mguid = row["DNA Match ID"];
                await db.AddMH_Match(new MH_Match
                {
                    guid = mguid, testid = mguid.Substring(9, 38), matchid = mguid.Substring(48, 38), name = row["Name"],
                    totalCM = row["Total cM shared"], estimated_relationship = row["Estimated relationship"], tree_url = row.GetValueOrDefault("Tree link"),
                    person_url = Site + "dna/match/" + mguid.Substring(9), CreatedDate = Today()
                });
                progress.Report(new ProgressClass { message = "Loaded " + ++n + " matches" });
            }
            // Counting starts anew for segments, while n keeps the match total for the message.
            int segments = 0;
            foreach (var row in ReadCsv(chromoFile))
            {
                token.ThrowIfCancellationRequested();
                string mguid = row["DNA Match ID"];
                // int.Parse throws FormatException on non-numeric chromosome, position or SNP
                // text; the cM value is stored as the file's text.
                await db.AddMH_Chromo(new MH_Chromo
                {
                    guid = mguid, guid1 = mguid.Substring(9, 38), guid2 = mguid.Substring(48, 38), chromosome = int.Parse(row["Chromosome"]),
                    start = int.Parse(row["Start Location"]), end = int.Parse(row["End Location"]), cm = row["Centimorgans"], snps = int.Parse(row["SNPs"]), created_date = Today()
                });
                progress.Report(new ProgressClass { message = "Loaded " + n + " matches, " + ++segments + " segments" });
            }
            await Task.Yield();
        }

        /// <summary>
        /// Init runs on the first call only. dbOpen is set after Init completes, so if Init throws,
        /// the next call tries again.
        /// </summary>
        private async Task OpenDB()
        {
            if (!dbOpen)
                await Init();
            dbOpen = true;
        }

        /// <summary>
        /// A 401 response becomes an exception saying the user is not signed in; any other failure
        /// status throws HttpRequestException from EnsureSuccessStatusCode.
        /// </summary>
        private async Task<JToken> Get(string path, CancellationToken token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Sites.Url(Site + path));
            if (cookieHeader.Length > 0)
                request.Headers.Add("Cookie", cookieHeader);
            var response = await http.SendAsync(request, token);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new Exception("Not signed in to MyHeritage.");
            response.EnsureSuccessStatusCode();
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// The kit's reports by name, each a list of rows from the database within the cM range.
        /// </summary>
        private async Task<List<KeyValuePair<string, IEnumerable<object>>>> Reports(string testid, decimal mincM, decimal maxcM)
        {
            // The cM range is applied both by GetCLMatch and by the in-memory filter. The match
            // ids kept here limit the Segments, Triangulations and Trees reports.
            var matches = (await db.GetCLMatch(testid, "MyHeritage", mincM, maxcM, null)).Where(m => m.SharedCM >= mincM && m.SharedCM <= maxcM).ToList();
            var ids = new HashSet<string>(matches.Select(m => m.MatchID));
            return new List<KeyValuePair<string, IEnumerable<object>>>
            {
                new KeyValuePair<string, IEnumerable<object>>("Matches", matches),
                new KeyValuePair<string, IEnumerable<object>>("Segments", (await db.GetCMAChromo(testid, "MyHeritage", 0, 99999)).Where(c => ids.Contains(c.KitID)).ToList()),
                new KeyValuePair<string, IEnumerable<object>>("ICW", await db.GetCLICW(testid, mincM, maxcM, "MyHeritage")),
                new KeyValuePair<string, IEnumerable<object>>("Triangulations", (await db.SPMHTriangulate()).Where(t => t.kitid == testid && ids.Contains(t.guid1)).ToList()),
                new KeyValuePair<string, IEnumerable<object>>("Trees", (await db.GetCLAncestor(testid, "MyHeritage", mincM, maxcM, null)).Where(a => ids.Contains(a.MatchID)).ToList())
            };
        }

        /// <summary>
        /// Overwrites the message, count and total of the existing PCValues entry for key.
        /// </summary>
        private void SetProgress(string key, string message, int cnt, int tot)
        {
            PCValues[key].message = message;
            PCValues[key].cnt = cnt;
            PCValues[key].tot = tot;
        }

        /// <summary>
        /// Text that does not parse leaves value at 0, so such a match counts as in range only when
        /// mincM is 0 or less; "45.5" with a range of 20 to 100 gives true.
        /// </summary>
        private static bool InRange(string cm, decimal mincM, decimal maxcM)
        {
            decimal.TryParse(cm, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal value);
            return value >= mincM && value <= maxcM;
        }

        private static string Today()
        {
            // Zero-padded year-month-day, the form the MH rows get, whereas MeAnd23Parse writes
            // month/day/year.
            return DateTime.Now.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Columns are the public properties of the first row's runtime type, written as a header
        /// just before that row, so no rows give an empty file without a header. Values are
        /// formatted with invariant culture and passed through Quote.
        /// </summary>
        private static void WriteCsv(string file, IEnumerable<object> rows)
        {
            using (var sw = new StreamWriter(file, false, Encoding.UTF8))
            {
                PropertyInfo[] props = null;
                foreach (var row in rows)
                {
                    if (props == null)
                    {
                        props = row.GetType().GetProperties();
                        sw.WriteLine(string.Join(",", props.Select(p => p.Name)));
                    }
                    sw.WriteLine(string.Join(",", props.Select(p => Quote(Convert.ToString(p.GetValue(row), CultureInfo.InvariantCulture)))));
                }
            }
        }

        /// <summary>
        /// Null becomes an empty field. A value containing a comma, quote or newline is wrapped in
        /// quotes with inner quotes doubled, e.g. a"b becomes "a""b".
        /// </summary>
        private static string Quote(string value)
        {
            value = value ?? string.Empty;
            return value.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// The rows of a CSV file as column name to value; quoted fields may hold commas and doubled
        /// quotes. No file gives no rows.
        /// </summary>
        private static IEnumerable<Dictionary<string, string>> ReadCsv(string file)
        {
            // Enumeration is lazy, so the file is opened only when the caller starts reading rows.
            if (string.IsNullOrWhiteSpace(file))
                yield break;
            string[] header = null;
            // Blank and whitespace-only lines are skipped; each remaining line is parsed on its
            // own, character by character.
            foreach (var line in File.ReadLines(file).Where(l => l.Trim().Length > 0))
            {
                var fields = new List<string>();
                var field = new StringBuilder();
                bool quoted = false;
                for (int i = 0; i < line.Length; i++)
                {
                    // Inside quotes, a doubled quote adds one quote and ++i skips its partner; any
                    // other quote toggles quoted mode. For example, "a,""b""",c gives the fields
                    // a,"b" and c.
                    if (line[i] == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"')
                        field.Append(line[++i]);
                    else if (line[i] == '"')
                        quoted = !quoted;
                    else if (line[i] == ',' && !quoted)
                    {
                        fields.Add(field.ToString());
                        field.Clear();
                    }
                    else
                        field.Append(line[i]);
                }
                // The last field has no trailing comma, so it is added after the loop.
                fields.Add(field.ToString());
                // The first non-blank line is the header, with names trimmed. Zip pairs columns by
                // position and stops at the shorter list, so a short row lacks keys for its
                // missing columns, and duplicate header names make ToDictionary throw.
                if (header == null)
                    header = fields.Select(f => f.Trim()).ToArray();
                else
                    yield return header.Zip(fields, (h, f) => new { h, f }).ToDictionary(x => x.h, x => x.f.Trim());
            }
        }
    }
}
