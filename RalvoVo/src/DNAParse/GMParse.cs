/*
 * Logs in to a service at serviceUrl and pulls a GEDmatch kit's matches page by page into the
 * database. For each match it can also pull segments, shared matches, triangulations and WikiTree
 * trees, skipping any kind the database already holds for that pair. Login stores the session in
 * cookieHeader, which Get sends with every request. GatherMatches reads the base class's mincM,
 * maxcM and Run flags and moves the PCValues counters as it goes. RunReports and SyncToGF read the
 * stored rows back, keep those within a cM range, and write CSV files or upload them. Reset clears
 * one stored kind for a kit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using Genetic.Family.CLM3D;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DNAParse
{
    /// <summary>
    /// Gathers a GEDmatch kit's matches, segments, ICW and WikiTree trees into the GM tables,
    /// through the service at serviceUrl.
    /// </summary>
    public class GMParse : GatherBase
    {
        /// <summary>
        /// Base of every request: Login and Get append "/api/" and a path to it before passing the
        /// whole through Sites.Url.
        /// </summary>
        protected string serviceUrl;
        protected string key;

        /// <summary>
        /// Skips what is already stored.
        /// </summary>
        public bool Quick { get; set; }

        /// <summary>
        /// Matches asked for per page. The loop in GatherMatches keeps requesting pages until it
        /// holds the total the site reports.
        /// </summary>
        const int PageSize = 50;
        /// <summary>
        /// One client for the instance. The session is not kept by the client: Get adds it as a
        /// Cookie header on each request.
        /// </summary>
        HttpClient client = new HttpClient();

        public GMParse(string dbFolder, string dbName, string serviceUrl, string key) : base(dbFolder, dbName)
        {
            this.serviceUrl = serviceUrl;
            this.key = key;
        }

        /// <summary>
        /// Posts the credentials with an empty code as JSON. An answer whose "ok" is false puts its
        /// "error" text into ErrorMsg and returns false. Otherwise ErrorMsg is cleared and the
        /// session is kept for later requests.
        /// </summary>
        public async Task<bool> Login(string username, string password, CancellationToken token)
        {
            var body = new StringContent(JsonConvert.SerializeObject(new { username, password, code = "" }), Encoding.UTF8, "application/json");
            var res = await client.PostAsync(Sites.Url(serviceUrl + "/api/login"), body, token);
            var answer = JObject.Parse(await res.Content.ReadAsStringAsync());
            if (!(bool)answer["ok"])
            {
                ErrorMsg = (string)answer["error"];
                return false;
            }
            ErrorMsg = string.Empty;
            // A later successful login replaces the session that Get sends.
            cookieHeader = "session=" + (string)answer["session"];
            return true;
        }

        /// <summary>
        /// Sends cookieHeader with the request and parses the whole answer as JSON. A non-success
        /// status throws, and the message names only the path before '?', so
        /// "kits/A1/matches?page=2" is reported as "kits/A1/matches".
        /// </summary>
        async Task<JToken> Get(string path, CancellationToken token = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Sites.Url(serviceUrl + "/api/" + path));
            request.Headers.Add("Cookie", cookieHeader);
            var res = await client.SendAsync(request, token);
            if (!res.IsSuccessStatusCode)
                throw new Exception($"GEDmatch answered {(int)res.StatusCode} for {path.Split('?')[0]}.");
            return JToken.Parse(await res.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// The kits of the login into pil: guid is the kit number.
        /// </summary>
        public async Task GatherProfiles()
        {
            // Replaces pil with one item per kit the service lists. The item's guid is the kit's
            // "id".
            pil = (await Get("kits")).Select(k => new ProfileItem { guid = (string)k["id"], name = (string)k["name"] }).ToList();
        }

        /// <summary>
        /// One row a kind of data, with its count; the row's name, up to the colon, also picks its report.
        /// </summary>
        public async Task<List<KitStat>> GatherStats(string kit)
        {
            // Pairs each name with the count at the same position: names[2], "ICW", takes
            // counts[2]. The text before ':' in a row's name is what RunReports takes as its
            // filter, so these names must match its branch names.
            var counts = await db.GM_KitCounts(kit);
            var names = new[] { "Matches", "Chromosome", "ICW", "Triangulation", "Trees" };
            return names.Select((n, i) => new KitStat { name = $"{n}: {counts[i]}" }).ToList();
        }

        /// <summary>
        /// The kit's one-to-many matches within mincM to maxcM, then for each match what the Run flags ask:
        /// its one-to-one segments, its shared matches (ICW), the shared matches whose segments overlap its
        /// own (triangulation) and the WikiTree ancestors of a match that names its WikiTree ID. What is
        /// stored already is not fetched again.
        /// </summary>
        public async Task GatherMatches(CancellationToken token, IProgress<ProgressClass> progress, string kit)
        {
            // An empty kit throws before any request is made or anything is stored.
            if (string.IsNullOrEmpty(kit))
                throw new Exception("Please choose a kit.");
            // Local date as yyyy-MM-dd, stamped on the kit row and on every segment row of this
            // run.
            var created = DateTime.Now.ToString("yyyy-MM-dd");

            var matches = new List<JToken>();
            // Starting at 1 lets the loop run once. After that, total is the site's count.
            // Example: total 120 fetches pages 1, 2 and 3, holding 50, 100 and 120 matches, and
            // then stops.
            var total = 1;
            for (int page = 1; matches.Count < total; page++)
            {
                token.ThrowIfCancellationRequested();
                // cM bounds are formatted with the invariant culture, so 7.5 is sent as "7.5" and
                // not "7,5" under a comma culture.
                var list = await Get($"kits/{kit}/matches?page={page}&pageSize={PageSize}&mincm={mincM.ToString(CultureInfo.InvariantCulture)}&maxcm={maxcM.ToString(CultureInfo.InvariantCulture)}", token);
                total = (int)list["total"];
                // Stored once the site has answered for the kit, so that a mistyped kit is not.
                if (page == 1)
                    await db.Add_DNAKit(new DNA_Kits { company = "GEDmatch", guid = kit, name = pil.FirstOrDefault(p => p.guid == kit)?.name ?? kit, created_date = created });
                // An empty page ends the loop even when fewer than total matches were collected.
                if (!list["matches"].Any())
                    break;
                foreach (var m in list["matches"])
                {
                    matches.Add(m);
                    // Each match is stored twice: as a GM_Kit profile and as a GM_Match pairing it
                    // with the kit. Missing numeric fields become 0, but "cm" has no fallback.
                    await db.AddGM_Kit(new GM_Kit
                    {
                        kit_num = (string)m["id"], name = (string)m["name"], sex = (string)m["sex"], email = (string)m["email"],
                        WTId = (int?)m["WTId"] ?? 0, WTNameID = (string)m["WTNameID"], mtHaplo = (string)m["mtHaplo"], YHaplo = (string)m["YHaplo"],
                        kittype = (int?)m["kittype"] ?? 0, Source = (string)m["source"]
                    });
                    await db.AddGM_Match(new GM_Match
                    {
                        kita = kit, kitb = (string)m["id"], shared = (decimal)m["cm"], largest = (decimal?)m["largest"] ?? 0, gen = (decimal?)m["gen"] ?? 0,
                        x_largest = (decimal?)m["x_largest"] ?? 0, x_shared = (decimal?)m["x_shared"] ?? 0, matchdate = DateTime.Now
                    });
                }
                Report(progress, "Gathering GEDmatch matches", matches.Count, total);
            }

            // Resets every detail counter to this run. Each enabled stage below sets its cnt to i
            // + 1 as it passes match i, so all stages measure against matches.Count.
            foreach (var pc in PCValues.Values)
            {
                pc.cnt = 0;
                pc.tot = matches.Count;
                pc.message = string.Empty;
            }
            // A single WikiTree reader is used for every match of the run.
            var wikiTree = new WikiTree(dbFolder);
            for (int i = 0; i < matches.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                var m = matches[i];
                var id = (string)m["id"];
                var name = (string)m["name"];
                // Per-match base path; "segments", "icw" and "triangulation" are appended to it.
                var path = $"kits/{kit}/matches/{id}/";
                // Only the kit pair is set. It serves as the key for the GM_Has... checks.
                var gm = new GM_Match { kita = kit, kitb = id };

                if (RunChromo)
                {
                    PCValues["Chromosome"].message = $"Segments of {name}";
                    // Segments are fetched only when none are stored for the pair, but the counter
                    // advances either way.
                    if (!await db.GM_HasSegment(gm))
                        foreach (var s in await Get(path + "segments", token))
                            await db.AddGM_Segment(new GM_Segment
                            {
                                kita = kit, kitb = id, chromosome = (int)s["chr"], p1 = (int)s["start"], p2 = (int)s["end"],
                                cm = (decimal)s["cm"], snps = (int)s["snps"], created_date = created
                            });
                    PCValues["Chromosome"].cnt = i + 1;
                }

                // Triangulation works on the shared matches, so it gathers them too.
                if (RunICW || RunTriag)
                {
                    PCValues["ICW"].message = $"Shared matches of {name}";
                    if (!await db.GM_HasICW(gm))
                    {
                        var pairs = new List<GM_ICW>();
                        // Each shared match o becomes two rows, match→o and o→match. All of them
                        // go to the database in one call after the loop.
                        foreach (var o in await Get(path + "icw", token))
                        {
                            pairs.Add(new GM_ICW { kita = id, kitb = (string)o["id"], totalCM = (float)o["cm"] });
                            pairs.Add(new GM_ICW { kita = (string)o["id"], kitb = id, totalCM = (float)m["cm"] });
                        }
                        await db.AddGM_ICW(pairs);
                        // Runs after the pairs are added, once per match that had no stored ICW.
                        await db.GM_UpdateICW(gm);
                    }
                    PCValues["ICW"].cnt = i + 1;
                }

                // Runs after the ICW step above, which RunTriag also triggers. It is skipped when
                // triangulation rows for the pair already exist.
                if (RunTriag && !await db.GM_HasTriag(gm))
                {
                    var found = (await Get(path + "triangulation", token)).Select(t => new GM_Triag
                    {
                        kita = kit, kitb = id, kitc = (string)t["id"], chromosome = (int)t["chr"], p1 = (long)t["start"], p2 = (long)t["end"]
                    }).ToList();
                    await db.AddGM_Triag(found);
                }

                var wikiTreeId = (string)m["WTNameID"];
                if (RunTree)
                {
                    // A tree is stored only when the match gives a WikiTree ID and no "WikiTree"
                    // tree with that ID is stored yet. The match's kit number goes with it.
                    if (!string.IsNullOrEmpty(wikiTreeId) && (await db.Get_DGTree("WikiTree", wikiTreeId)).Count == 0)
                    {
                        PCValues["Tree"].message = $"WikiTree {wikiTreeId} of {name}";
                        await wikiTree.Store(db, wikiTreeId, id);
                    }
                    PCValues["Tree"].cnt = i + 1;
                }

                // Overall progress counts matches processed, not requests made.
                Report(progress, $"Gathering details of {name}", i + 1, matches.Count);
            }
        }

        /// <summary>
        /// Writes the kit's report files into the database folder, named NAME_KIT_GEDmatch_KIND.csv as
        /// FTDNA's (NAME the kit name with its spaces as "_", so that the CLM3D and CMA pages find the
        /// siblings and the name again): m (MatchID,Name,SharedCM,TreeURL: the matches within mincM to
        /// maxcM), ICW (MatchID,MatchName,ICWID,ICWName: pairs of them in common), chromosomes (their
        /// segments), triangulation and ancestors (their WikiTree trees). A filter (a stats row) writes
        /// only its own file.
        /// </summary>
        public async Task RunReports(string kit, CancellationToken token, IProgress<ProgressClass> progress, string kitName, decimal mincM, decimal maxcM, string filter = null)
        {
            // The filter's text before the first ':' picks the report. For example, "ICW: 12"
            // picks "ICW", and no filter writes all five.
            var what = string.IsNullOrEmpty(filter) ? string.Empty : filter.Split(':')[0];
            // Example: kitName "Ann Lee" and kit "A1" give "Ann_Lee_A1_GEDmatch_". Characters not
            // allowed in file names, path separators included, are dropped. Each report then
            // appends its own suffix, such as "m.csv".
            var stem = Path.Combine(dbFolder, string.Join("", ((kitName ?? kit) + " " + kit + " GEDmatch ").Split(Path.GetInvalidFileNameChars())).Replace(' ', '_'));
            // Rows are filtered again to the inclusive range and sorted by shared cM, largest
            // first.
            var matches = (await db.GetCLMatch(kit, "GEDmatch", mincM, maxcM, string.Empty)).Where(m => m.SharedCM >= mincM && m.SharedCM <= maxcM).OrderByDescending(m => m.SharedCM).ToList();
            // Maps match ids to names for the other reports. A MatchID that appears twice makes
            // ToDictionary throw.
            var names = matches.ToDictionary(m => m.MatchID, m => m.Name);
            // The progress total is 5 when all reports are written and 1 when a filter picks one.
            int done = 0, tot = what == string.Empty ? 5 : 1;

            if (what == string.Empty || what == "Matches")
            {
                WriteCsv(stem + "m.csv", "MatchID,Name,SharedCM,TreeURL", matches.Select(m => new object[] { m.MatchID, m.Name, m.SharedCM, m.TreeURL }), token);
                Report(progress, "Matches", ++done, tot);
            }
            if (what == string.Empty || what == "ICW")
            {
                var icw = await db.GetCLICW(kit, mincM, maxcM, "GEDmatch");
                // An id not in names, for example one outside the cM range, gets an empty name
                // cell.
                WriteCsv(stem + "ICW.csv", "MatchID,MatchName,ICWID,ICWName", icw.Select(i => new object[] { i.MatchID, names.GetValueOrDefault(i.MatchID), i.ICWID, names.GetValueOrDefault(i.ICWID) }), token);
                Report(progress, "ICW", ++done, tot);
            }
            if (what == string.Empty || what == "Chromosome")
            {
                // Segments are kept only for matches in range, so names[s.KitID] always finds the
                // key.
                var segments = (await db.GetCMAChromo(kit, "GEDmatch", 0, 99999)).Where(s => names.ContainsKey(s.KitID)).OrderBy(s => s.KitID).ThenBy(s => s.Chromosome).ThenBy(s => s.Start);
                WriteCsv(stem + "chromosomes.csv", "MatchID,Name,Chromosome,Start,End,cM,SNPs", segments.Select(s => new object[] { s.KitID, names[s.KitID], s.Chromosome, s.Start, s.End, s.cM, s.SNPS }), token);
                Report(progress, "Chromosome", ++done, tot);
            }
            if (what == string.Empty || what == "Triangulation")
            {
                // Only kitb is checked against the range; kitc is written as stored.
                var triag = (await db.GetGM_Triag(kit)).Where(t => names.ContainsKey(t.kitb));
                WriteCsv(stem + "triangulation.csv", "MatchID,ICWID,Chromosome,Start,End", triag.Select(t => new object[] { t.kitb, t.kitc, t.chromosome, t.p1, t.p2 }), token);
                Report(progress, "Triangulation", ++done, tot);
            }
            if (what == string.Empty || what == "Trees")
            {
                var people = await db.GetCLAncestor(kit, "GEDmatch", mincM, maxcM, string.Empty);
                WriteCsv(stem + "ancestors.csv", "MatchID,Surname,Given,BirthDate,DeathDate,BirthPlace,DeathPlace,FatherId,MotherId,PersonId",
                    people.Select(p => new object[] { p.MatchID, p.Surname, p.Given, p.BirthDate, p.DeathDate, p.BirthPlace, p.DeathPlace, p.FatherId, p.MotherId, p.PersonId }), token);
                Report(progress, "Trees", ++done, tot);
            }
        }

        /// <summary>
        /// Overwrites path with UTF-8 text. A field containing a comma or quote is wrapped in
        /// quotes with its quotes doubled: Smith, "Jo" becomes "Smith, ""Jo""". A null becomes
        /// empty. A cancel between rows leaves the rows written so far in the file.
        /// </summary>
        static void WriteCsv(string path, string header, IEnumerable<object[]> rows, CancellationToken token)
        {
            using (var sw = new StreamWriter(path, false, Encoding.UTF8))
            {
                sw.WriteLine(header);
                foreach (var row in rows)
                {
                    token.ThrowIfCancellationRequested();
                    sw.WriteLine(string.Join(",", row.Select(v =>
                    {
                        var s = Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty;
                        return s.IndexOfAny(new[] { ',', '"' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
                    })));
                }
            }
        }

        /// <summary>
        /// Uploads the kit's matches within mincM to maxcM, and as asked the pairs of them in common and
        /// their segments, each kind as one upload to GF.
        /// </summary>
        public async Task SyncToGF(string kit, string gfToken, CancellationToken token, IProgress<ProgressClass> progress, decimal mincM, decimal maxcM, bool includeICW, bool includeChromo)
        {
            // inRange limits the segment upload to matches in range. The ICW query takes the range
            // as its own parameters.
            var matches = (await db.GetCMAMatch(kit, "GEDmatch")).Where(m => m.SharedCM >= mincM && m.SharedCM <= maxcM).ToList();
            var inRange = new HashSet<string>(matches.Select(m => m.MatchID));
            await Send("Match", matches);
            if (includeICW)
                await Send("ICW", await db.GetCMAICW(kit, mincM, maxcM, "GEDmatch"));
            if (includeChromo)
                await Send("Chromo", (await db.GetCMAChromo(kit, "GEDmatch", 0, 99999)).Where(s => inRange.Contains(s.KitID)).ToList());
            // The reports still queued on the caller's context show before its own final message.
            await Task.Yield();

            // Uploads one kind through the base Upload and reports the count it returns, with
            // progress shown as complete.
            async Task Send<T>(string type, List<T> rows)
            {
                var stored = await Upload(gfToken, type, kit, rows, token, progress);
                Report(progress, $"{type}: {stored} stored", rows.Count, rows.Count);
            }
        }

        /// <summary>
        /// Clears one kind of the kit's data, by the reset button's ClassId.
        /// </summary>
        public async Task Reset(string kit, string resetType)
        {
            // An unknown resetType clears nothing.
            switch (resetType)
            {
                case "Chromosome":
                    await db.GMClearChromosome(kit);
                    break;
                case "ICW":
                    await db.GMClearICW(kit);
                    break;
                case "Triag":
                    await db.GMClearTriag(kit);
                    break;
                case "Tree":
                    await db.GMClearTrees(kit);
                    break;
            }
        }
    }
}
