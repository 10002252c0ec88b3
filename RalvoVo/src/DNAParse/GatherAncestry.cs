/*
 * Signs in to Ancestry through "api/login" and keeps the session in cookieHeader, which Send
 * attaches to each request to the site. GatherProfiles lists the login's tests and their tags.
 * GatherMatches pages through a test's matches and can add segment info, shared matches, trees and
 * ethnicity, skipping what the database marks as done. Open makes sure Init runs once, and each
 * public method awaits it before using db. RunReports writes the stored rows within a cM range as
 * CSV files, SyncToGF uploads them and marks them, and AddExistingTag posts matches to a tag and
 * records the assignments.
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
using Newtonsoft.Json.Linq;

namespace DNAParse
{
    /// <summary>
    /// Gathers a login's Ancestry tests and their matches into the Ancestry tables.
    /// </summary>
    public class GatherAncestry : GatherBase
    {
        private const string Site = "https://www.ancestry.com/";
        private const string TreeLink = "http://trees.ancestry.com/pt/pedigree.aspx?tid=";
        /// <summary>
        /// Matches requested per page. The page loop in GatherMatches compares it with the site's
        /// total to decide when to stop.
        /// </summary>
        private const int PageSize = 50;

        // The session goes in the Cookie header that SetCookies or Login keeps, so the handler keeps none of its own.
        private static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseCookies = false });

        /// <summary>
        /// Default token for SyncToGF, used when the caller passes an empty one.
        /// </summary>
        protected string gfToken;

        /// <summary>
        /// Adds the ethnicity stage to GatherMatches, next to the base class's Run flags.
        /// </summary>
        public bool RunEthnicity { get; set; }

        /// <summary>
        /// The account's match groups (tags), key to display name; GatherStats fills it.
        /// </summary>
        public Dictionary<string, string> Tags { get; set; } = new Dictionary<string, string>();

        // Each test's tags as GatherProfiles found them, so that GatherStats has them before its first await.
        private readonly Dictionary<string, Dictionary<string, string>> kitTags = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Set by the first Open call and never cleared, so every later Open awaits that same task,
        /// finished or faulted.
        /// </summary>
        private Task opened;

        public GatherAncestry(string dbFolder, string dbName, string gfToken) : base(dbFolder, dbName)
        {
            this.gfToken = gfToken;
        }

        // The database opens once: Init reopens the connection, which a second call in flight would lose.
        private Task Open()
        {
            return opened ??= Init();
        }

        /// <summary>
        /// First try of a login: no MFA code is sent.
        /// </summary>
        public Task<bool> Login(string username, string password, CancellationToken token)
        {
            return Login(username, password, null, token);
        }

        /// <summary>
        /// Signs in without the web view. mfaCode is null on the first try; when the site asks for
        /// one, it returns false with "mfa" in ErrorMsg.
        /// </summary>
        public async Task<bool> Login(string username, string password, string mfaCode, CancellationToken token)
        {
            // Cleared first, so a failed try never shows an earlier message.
            ErrorMsg = string.Empty;
            try
            {
                // A null mfaCode goes out as a JSON null "code".
                JObject body = new JObject { ["username"] = username, ["password"] = password, ["code"] = mfaCode };
                JToken answer = await Send(HttpMethod.Post, "api/login", body, token);
                if (!(bool)answer["ok"])
                {
                    // The answer carrying an "mfa" key is what marks the MFA case. For example,
                    // error "code required" becomes "MFA code needed: code required".
                    ErrorMsg = answer["mfa"] != null ? "MFA code needed: " + (string)answer["error"] : (string)answer["error"];
                    return false;
                }
                // Order: the session is kept, db.Username is set, the database is opened, and then
                // the login row is stored with today's date.
                cookieHeader = "session=" + (string)answer["session"];
                db.Username = username;
                await Open();
                await db.AddAncestry_kit(new Ancestry_Kit { username = username, password = password, created_date = Today() });
                return true;
            }
            catch (OperationCanceledException)
            {
                // A cancel reaches the caller as an exception. Any other failure becomes false
                // with its message in ErrorMsg.
                throw;
            }
            catch (Exception ex)
            {
                ErrorMsg = "Problem accessing Ancestry: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Lists the DNA tests the login can see into pil and Ancestry_Profiles, with each test's tags.
        /// </summary>
        public async Task<bool> GatherProfiles(CancellationToken token = default)
        {
            await Open();
            List<ProfileItem> found = new List<ProfileItem>();
            foreach (JToken kit in await Send(HttpMethod.Get, "api/kits", null, token))
            {
                ProfileItem pi = new ProfileItem { guid = (string)kit["id"], name = (string)kit["name"] };
                found.Add(pi);
                await db.AddAncestryProfile(new Ancestry_Profiles { loginUsername = db.Username, guid = pi.guid, name = pi.name, created_date = Today() });
                // Fetching tags also stores each tag's members as DNA_Tag rows, one request per
                // test.
                kitTags[pi.guid] = await GatherTags(pi.guid, token);
            }
            // pil is replaced only after every test is processed, so a failure mid-loop leaves the
            // previous list in place.
            pil = found;
            // False when the login can see no tests.
            return pil.Count > 0;
        }

        /// <summary>
        /// One row per report of the test, named "kind: count" from what the database holds; also refreshes Tags.
        /// </summary>
        public async Task<List<KitStat>> GatherStats(string testGuid)
        {
            Dictionary<string, string> tags;
            // A test GatherProfiles never saw starts with an empty Tags.
            Tags = kitTags.TryGetValue(testGuid, out tags) ? tags : new Dictionary<string, string>();

            await Open();
            // The cache and Tags are refreshed from the site together.
            Tags = kitTags[testGuid] = await GatherTags(testGuid, CancellationToken.None);

            // Every stored match of the test, whatever its cM.
            List<Ancestry_matchGroups> matches = await Matches(testGuid, 0, decimal.MaxValue);
            HashSet<string> ids = new HashSet<string>(matches.Select(x => x.matchGuid));
            List<CL_ICW> icw = await db.GetCLICW(testGuid, 0, 99999);
            // Example: three matches with 40 tree people each give "Trees: 3 (120 people)". The
            // first number counts distinct matches, the second counts rows.
            List<Ancestry_matchTrees> trees = (await db.SPAncTrees()).Where(x => ids.Contains(x.matchid)).ToList();
            List<Ancestry_matchEthnicity> ethnicity = (await db.SPAncEthnicity()).Where(x => x.testGuid == testGuid).ToList();

            return new List<KitStat>
            {
                new KitStat { name = "Matches: " + matches.Count + " (" + matches.Count(x => x.fetchedSegmentInfo) + " with segment info)" },
                new KitStat { name = "ICW: " + icw.Count },
                new KitStat { name = "Trees: " + trees.Select(x => x.matchid).Distinct().Count() + " (" + trees.Count + " people)" },
                new KitStat { name = "Ethnicity: " + ethnicity.Count },
                new KitStat { name = "Tags: " + Tags.Count },
            };
        }

        /// <summary>
        /// The matches within [mincM, maxcM], then what the Run switches ask for: segment info, shared matches,
        /// linked trees and ethnicity. Whatever is stored already is not fetched again.
        /// </summary>
        public async Task GatherMatches(string testGuid, CancellationToken token, IProgress<ProgressClass> progress)
        {
            await Open();
            // A reversed range is swapped, so 90 and 20 become 20 to 90. The swap changes the
            // instance's mincM and maxcM, so later calls keep it.
            if (mincM > maxcM)
            {
                decimal tmp = mincM;
                mincM = maxcM;
                maxcM = tmp;
            }

            // AddGroupItem replaces a known match, so what was fetched for it before is carried over.
            Dictionary<string, Ancestry_matchGroups> known = (await Matches(testGuid, 0, decimal.MaxValue)).ToDictionary(x => x.matchGuid);
            string matchesPath = "api/kits/" + testGuid + "/matches";
            List<Ancestry_matchGroups> matches = new List<Ancestry_matchGroups>();
            int total = 0;
            // Page 1 always runs. After that, a page runs while the matches before it are fewer
            // than total. Example: total 120 runs pages 2 and 3 (50 and 100 before them) and stops
            // at page 4 (150).
            for (int page = 1; page == 1 || (page - 1) * PageSize < total; page++)
            {
                JToken list = await Send(HttpMethod.Get, matchesPath + "?page=" + page + "&pageSize=" + PageSize + "&mincm=" + Number(mincM) + "&maxcm=" + Number(maxcM), null, token);
                total = (int)list["total"];
                foreach (JToken m in list["matches"])
                {
                    Ancestry_matchGroups mg = new Ancestry_matchGroups
                    {
                        testGuid = testGuid,
                        matchGuid = (string)m["id"],
                        matchTestDisplayName = (string)m["name"] ?? string.Empty,
                        matchTestAdminDisplayName = (string)m["adminName"] ?? (string)m["name"] ?? string.Empty,
                        sharedCentimorgans = (decimal)m["cm"],
                        groupName = (string)m["group"],
                        matchTreeId = m["treeId"].Type == JTokenType.Null ? null : TreeLink + (string)m["treeId"],
                        matchTreeNodeCount = (int)m["treeSize"],
                        matchTreeIsPrivate = (bool?)m["treePrivate"] == true ? "True" : "False",
                        note = (string)m["note"],
                        created_date = Today()
                    };
                    // Copies the fields filled by later stages and the GF_Sync flag from the
                    // stored row, since the new row would otherwise lack them.
                    Ancestry_matchGroups old;
                    if (known.TryGetValue(mg.matchGuid, out old))
                    {
                        mg.fetchedSegmentInfo = old.fetchedSegmentInfo;
                        mg.totalSharedCentimorgans = old.totalSharedCentimorgans;
                        mg.longestSegmentCentimorgans = old.longestSegmentCentimorgans;
                        mg.GF_Sync = old.GF_Sync;
                    }
                    await db.AddGroupItem(mg);
                    matches.Add(mg);
                    Report(progress, "Gathering matches", matches.Count, total);
                }
            }

            if (RunChromo)
            {
                int cnt = 0;
                foreach (Ancestry_matchGroups mg in matches)
                {
                    // Only matches the database marks as lacking segment info are fetched. With no
                    // segments, both the sum and the longest are 0. Example: segments of 30 and
                    // 12.5 cM give 42.5 total and 30 longest.
                    if (await db.AncestryNeedSegmentInfo(testGuid, mg.matchGuid))
                    {
                        JToken segments = await Send(HttpMethod.Get, matchesPath + "/" + mg.matchGuid + "/segments", null, token);
                        decimal longest = segments.Any() ? segments.Max(x => (decimal)x["cm"]) : 0;
                        await db.UpdateGroupItem(testGuid, mg.matchGuid, segments.Sum(x => (decimal)x["cm"]), longest);
                        // The segment list is also kept as raw JSON once per match.
                        if (await db.AncestryNeedMatchDetail(testGuid, mg.matchGuid))
                            await db.AddAncestryMatchDetail(new Ancestry_matchDetail { loginUsername = db.Username, testGuid = testGuid, matchGuid = mg.matchGuid, detail = segments.ToString(Newtonsoft.Json.Formatting.None), created_date = Today() });
                    }
                    Report(progress, "Gathering segment info", ++cnt, matches.Count);
                }
            }

            if (RunICW)
            {
                // The work list comes from the database for the current range, and the ICW
                // counter's total is its size.
                List<Ancestry_matchGroups> todo = await db.GetAncestryICWTodo(testGuid, mincM, maxcM);
                PCValues["ICW"].tot = todo.Count;
                int cnt = 0;
                foreach (Ancestry_matchGroups mg in todo)
                {
                    foreach (JToken icw in await Send(HttpMethod.Get, matchesPath + "/" + mg.matchGuid + "/icw", null, token))
                        await db.AddICWItem(new Ancestry_ICW { matchid = mg.matchGuid, icwid = (string)icw["id"], created_date = Today() });
                    // The match is marked only after all its shared matches are stored.
                    await db.UpdateAncestryICW(testGuid, mg.matchGuid);
                    PCValues["ICW"].cnt = ++cnt;
                    Report(progress, "Gathering shared matches", cnt, todo.Count);
                }
            }

            if (RunTree)
            {
                // The tree stage takes its own list from the database, independent of the pages
                // just fetched.
                List<Ancestry_matchGroups> todo = await db.GetAncestryTreeGroupData(testGuid, mincM, maxcM);
                PCValues["Tree"].tot = todo.Count;
                int cnt = 0;
                foreach (Ancestry_matchGroups mg in todo)
                {
                    JToken tree = await Send(HttpMethod.Get, matchesPath + "/" + mg.matchGuid + "/tree", null, token);
                    foreach (Ancestry_matchTrees person in TreePeople(mg.matchGuid, tree["people"]))
                        await db.AddMatchTreeItem(person);
                    // Marked after the match's people are stored.
                    await db.UpdateAncestryTree(mg.matchGuid);
                    PCValues["Tree"].cnt = ++cnt;
                    Report(progress, "Gathering trees", cnt, todo.Count);
                }
            }

            if (RunEthnicity)
            {
                int cnt = 0;
                foreach (Ancestry_matchGroups mg in matches)
                {
                    // Only matches the database reports as lacking ethnicity are fetched. The
                    // answer is kept as compact JSON.
                    if (await db.AncestryNeedEthnicity(mg.matchGuid))
                    {
                        JToken ethnicity = await Send(HttpMethod.Get, matchesPath + "/" + mg.matchGuid + "/ethnicity", null, token);
                        await db.AddAncestryEthnicity(new Ancestry_matchEthnicity { loginUsername = db.Username, testGuid = testGuid, matchGuid = mg.matchGuid, ethnicity = ethnicity.ToString(Newtonsoft.Json.Formatting.None), created_date = Today() });
                    }
                    Report(progress, "Gathering ethnicity", ++cnt, matches.Count);
                }
            }
        }

        /// <summary>
        /// Writes the test's reports within [mincM, maxcM] into the database folder as NAME_TEST_KIND.csv:
        /// m (matches, the CL_Match columns) and icw (shared matches, the CL_ICW columns), as the CLM3D page's
        /// file source reads them, then trees and ethnicity. filter, a stats row's name, picks one report.
        /// </summary>
        public async Task RunReports(string testGuid, CancellationToken token, IProgress<ProgressClass> progress, string profileName, decimal mincM, decimal maxcM, string filter = null)
        {
            await Open();
            if (mincM > maxcM)
            {
                decimal tmp = mincM;
                mincM = maxcM;
                maxcM = tmp;
            }
            // The text before ':' of a stats row's name. Null writes every kind.
            string kind = string.IsNullOrEmpty(filter) ? null : filter.Split(':')[0];
            // Example: profile "Ann Lee" and test "t1" give "Ann_Lee_t1_", to which "m.csv" and
            // the other suffixes are appended.
            string file = Path.Combine(dbFolder, (profileName + "_" + testGuid).Replace(' ', '_') + "_");
            // Rows are filtered again to the inclusive range and sorted by shared cM, largest
            // first. ids then limits the trees and ethnicity reports.
            List<CL_Match> matches = (await db.GetCLMatch(testGuid, "Ancestry", mincM, maxcM, string.Empty)).Where(x => x.SharedCM >= mincM && x.SharedCM <= maxcM).OrderByDescending(x => x.SharedCM).ToList();
            HashSet<string> ids = new HashSet<string>(matches.Select(x => x.MatchID));

            string[] kinds = { "Matches", "ICW", "Trees", "Ethnicity" };
            for (int i = 0; i < kinds.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                // With a filter, only the named kind runs. Its progress still shows its position,
                // so "ICW: 5" reports 1 of 4.
                if (kind != null && kind != kinds[i]) continue;
                Report(progress, kinds[i], i, kinds.Length);
                switch (kinds[i])
                {
                    case "Matches":
                        WriteCsv(file + "m.csv", matches);
                        break;
                    case "ICW":
                        // Shared matches are written as GetCLICW returns them for the range; they
                        // are not filtered by ids.
                        WriteCsv(file + "icw.csv", await db.GetCLICW(testGuid, mincM, maxcM));
                        break;
                    case "Trees":
                        WriteCsv(file + "trees.csv", (await db.GetCLAncestor(testGuid, "Ancestry", mincM, maxcM, string.Empty)).Where(x => ids.Contains(x.MatchID)).ToList());
                        break;
                    case "Ethnicity":
                        // Each stored ethnicity array becomes one row per region. The anonymous
                        // type's properties give the MatchID, Region and Percent columns.
                        WriteCsv(file + "ethnicity.csv", (await db.SPAncEthnicity()).Where(x => x.testGuid == testGuid && ids.Contains(x.matchGuid))
                            .SelectMany(x => JArray.Parse(x.ethnicity).Select(r => new { MatchID = x.matchGuid, Region = (string)r["region"], Percent = (decimal)r["percent"] })).ToList());
                        break;
                }
            }
            // Final report at the full count, also when a filter ran one kind.
            Report(progress, "Done", kinds.Length, kinds.Length);
        }

        /// <summary>
        /// Uploads the test's unsynced matches within [mincM, maxcM], and their shared matches when includeICW,
        /// to the GF service, and marks what was sent as synced.
        /// </summary>
        public async Task SyncToGF(string testGuid, string gfToken, CancellationToken token, IProgress<ProgressClass> progress, decimal mincM, decimal maxcM, bool includeICW)
        {
            await Open();
            if (mincM > maxcM)
            {
                decimal tmp = mincM;
                mincM = maxcM;
                maxcM = tmp;
            }
            // An empty token falls back to the constructor's.
            gfToken = string.IsNullOrEmpty(gfToken) ? this.gfToken : gfToken;

            // Matches are kept within the range. Upload is handed a callback that marks a row as
            // synced by its Id.
            List<Ancestry_matchGroups> matches = (await db.GetAncestryMatchDataForGuid(testGuid)).Where(x => x.sharedCentimorgans >= mincM && x.sharedCentimorgans <= maxcM).ToList();
            await Upload(gfToken, "AncestryMatch", testGuid, matches, token, progress, x => db.AncestryMatchGF_Sync(x.Id));

            if (includeICW)
            {
                HashSet<string> ids = new HashSet<string>((await Matches(testGuid, mincM, maxcM)).Select(x => x.matchGuid));
                // A pair is sent only when both the match and the shared match are in range.
                List<Ancestry_ICW> icw = (await db.GetAncestryICWDataForGuid(testGuid)).Where(x => ids.Contains(x.matchid) && ids.Contains(x.icwid)).ToList();
                await Upload(gfToken, "AncestryICW", testGuid, icw, token, progress, x => db.AncestryICWGF_Sync(x.Id));
            }
            // The reports still queued on the caller's context show before its own final message.
            await Task.Yield();
        }

        /// <summary>
        /// Clears one kind of gathered data of the test; resetType is the reset button's ClassId.
        /// </summary>
        public async Task Reset(string testGuid, string resetType)
        {
            await Open();
            // An unknown resetType clears nothing.
            switch (resetType)
            {
                case "SegmentInfo":
                    await db.AncestryClearSegmentInfo(testGuid);
                    break;
                case "ICW":
                    await db.AncestryClearICW(testGuid);
                    break;
                case "Tree":
                    await db.AncestryClearTrees(testGuid);
                    break;
                case "Ethnicity":
                    await db.AncestryClearEthnicity(testGuid);
                    break;
            }
        }

        /// <summary>
        /// Adds the matches to one of the test's tags on the site, and stores the assignments.
        /// </summary>
        public async Task AddExistingTag(string testGuid, List<string> matchIds, string tagKey, CancellationToken token, IProgress<ProgressClass> progress)
        {
            await Open();
            // One post carries every id, with the tag key escaped for the path. A failed post
            // throws before any assignment is stored.
            await Send(HttpMethod.Post, "api/kits/" + testGuid + "/tags/" + Uri.EscapeDataString(tagKey), new JObject { ["matches"] = new JArray(matchIds) }, token);
            int cnt = 0;
            foreach (string id in matchIds)
            {
                await db.Add_DNATag(new DNA_Tag { company = "Ancestry", matchguid = id, testguid = testGuid, name = tagKey, created_date = Today() });
                Report(progress, "Adding to " + tagKey, ++cnt, matchIds.Count);
            }
        }

        // The test's tags, name to name, with their members stored as DNA_Tag rows.
        private async Task<Dictionary<string, string>> GatherTags(string testGuid, CancellationToken token)
        {
            // Maps each tag name to itself; a repeated name keeps one entry.
            Dictionary<string, string> tags = new Dictionary<string, string>();
            foreach (JToken tag in await Send(HttpMethod.Get, "api/kits/" + testGuid + "/tags", null, token))
            {
                string name = (string)tag["name"];
                tags[name] = name;
                foreach (JToken member in tag["members"])
                    await db.Add_DNATag(new DNA_Tag { company = "Ancestry", matchguid = (string)member, testguid = testGuid, name = name, created_date = Today() });
            }
            return tags;
        }

        private async Task<List<Ancestry_matchGroups>> Matches(string testGuid, decimal mincM, decimal maxcM)
        {
            // Inclusive cM filter over all stored group rows of the test.
            return (await db.GetGroupData()).Where(x => x.testGuid == testGuid && x.sharedCentimorgans >= mincM && x.sharedCentimorgans <= maxcM).ToList();
        }

        // A tree's people with Ahnentafel numbers: the match's own person is 1, a person n's father 2n and mother 2n+1.
        private IEnumerable<Ancestry_matchTrees> TreePeople(string matchGuid, JToken people)
        {
            // Example: person 1's father is 2 and mother 3; 2's parents are 4 and 5, 3's are 6 and
            // 7. This is one pass in list order, so a person's parents get numbers only if the
            // person was numbered before the loop reached them. Everyone unnumbered gets relid 0.
            Dictionary<string, int> relid = new Dictionary<string, int>();
            if (people.Any()) relid[(string)people[0]["id"]] = 1;
            foreach (JToken p in people)
            {
                int n;
                if (!relid.TryGetValue((string)p["id"], out n)) continue;
                if (p["father"] != null) relid[(string)p["father"]] = 2 * n;
                if (p["mother"] != null) relid[(string)p["mother"]] = 2 * n + 1;
            }
            foreach (JToken p in people)
            {
                int year;
                string birth = (string)p["birthdate"];
                yield return new Ancestry_matchTrees
                {
                    matchid = matchGuid,
                    relid = relid.TryGetValue((string)p["id"], out int n) ? n : 0,
                    personId = (string)p["id"],
                    fatherId = (string)p["father"],
                    motherId = (string)p["mother"],
                    given = (string)p["given"],
                    surname = (string)p["surname"],
                    birthdate = birth,
                    birthplace = (string)p["birthplace"],
                    deathdate = (string)p["deathdate"],
                    deathplace = (string)p["deathplace"],
                    birthdt1 = birth != null && birth.Length >= 4 && int.TryParse(birth.Substring(birth.Length - 4), out year) ? new DateTime(year, 1, 1) : DateTime.MinValue,
                    created_date = Today()
                };
            }
        }

        /// <summary>
        /// Checks for cancel before sending. The Cookie header is added only when a session is
        /// held, and a body goes as JSON. A non-success status throws from EnsureSuccessStatusCode,
        /// and the answer is parsed whole.
        /// </summary>
        private async Task<JToken> Send(HttpMethod method, string path, JToken body, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            HttpRequestMessage request = new HttpRequestMessage(method, Sites.Url(Site + path));
            if (cookieHeader.Length > 0) request.Headers.Add("Cookie", cookieHeader);
            if (body != null) request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await http.SendAsync(request, token);
            response.EnsureSuccessStatusCode();
            return JToken.Parse(await response.Content.ReadAsStringAsync(token));
        }

        // Each public property of T is a column, the way DBManager.ExportToCSVfile writes them.
        private static void WriteCsv<T>(string fileOut, List<T> rows)
        {
            // Writes UTF-8 with no byte order mark, one column per public property of T, with the
            // names as the header row.
            System.Reflection.PropertyInfo[] columns = typeof(T).GetProperties();
            using (StreamWriter sw = new StreamWriter(fileOut, false, new UTF8Encoding(false)))
            {
                sw.WriteLine(string.Join(",", columns.Select(c => c.Name)));
                foreach (T row in rows)
                {
                    sw.WriteLine(string.Join(",", columns.Select(c =>
                    {
                        string v = Convert.ToString(c.GetValue(row), CultureInfo.InvariantCulture) ?? string.Empty;
                        // Quotes are removed and line breaks become spaces. A value with a comma
                        // is then wrapped in quotes: He said "hi", ok becomes "He said hi, ok".
                        v = v.Replace("\"", "").Replace("\r", " ").Replace("\n", " ");
                        return v.Contains(',') ? "\"" + v + "\"" : v;
                    })));
                }
            }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator in query strings.
        /// </summary>
        private static string Number(decimal d)
        {
            return d.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Local date as yyyy-MM-dd, stamped on every row this class stores.
        /// </summary>
        private static string Today()
        {
            return DateTime.Now.ToString("yyyy-MM-dd");
        }
    }
}
