/*
 * Gathers a 23andMe account's profiles, the people sharing with a profile, and the profile's DNA
 * relatives with their segments, shared relatives and triangulations, from the site's JSON API
 * into the MeAnd23W tables, then writes them as CSV files or uploads them. Login stores the
 * session, fills pil and picks the first profile as psid. Every later API URL is built from psid,
 * so Login or ChangeProfile has to come first. All requests go through Call, which sends the
 * session cookie and throws on a failure status. GetRelativeFinder merges freshly listed relatives
 * with stored rows keyed by ehid, keeping the fields only the database holds.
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
    /// Gathers the DNA relatives of a 23andMe profile, with segments, ICW and triangulation,
    /// into the MeAnd23W tables.
    /// </summary>
    public class MeAnd23Parse : GatherBase
    {
        private const string Site = "https://you.23andme.com/";

        /// <summary>
        /// No cookie jar: the session goes out as the Cookie header that Login keeps.
        /// </summary>
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseCookies = false });

        /// <summary>
        /// Kept so GatherProfiles can store them with the kit row.
        /// </summary>
        protected string username;
        protected string password;

        /// <summary>
        /// Id of the signed-in account's current profile.
        /// </summary>
        public string psid { get; set; } = string.Empty;

        /// <summary>
        /// The site's version; "Original" has no shares.
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// The profiles sharing with the current profile.
        /// </summary>
        public List<ProfileItem> sil { get; set; } = new List<ProfileItem>();

        public MeAnd23Parse(string username, string password, string dbFolder, string dbName) : base(dbFolder, dbName)
        {
            this.username = username;
            this.password = password;
        }

        /// <summary>
        /// Signs in; with loadProfiles the account's profiles are put in pil as well.
        /// </summary>
        public async Task<bool> Login(string username, string password, CancellationToken token, bool loadProfiles)
        {
            this.username = username;
            this.password = password;
            // pil is emptied before the request, so a failed login leaves no profiles.
            pil = new List<ProfileItem>();

            // Call has already thrown on a failure status; here the answer's "ok" flag decides,
            // and its "error" text becomes ErrorMsg.
            JToken r = await Call("api/login", token, new JObject { ["username"] = username, ["password"] = password });
            if (!(bool)r["ok"])
            {
                ErrorMsg = (string)r["error"];
                return false;
            }
            SetCookies("session=" + (string)r["session"]);
            db.Username = username;

            if (loadProfiles)
            {
                foreach (JToken k in await Call("api/kits", token))
                    pil.Add(new ProfileItem { guid = (string)k["id"], name = (string)k["name"] });
            }
            // Without loadProfiles, pil stays empty and psid becomes empty.
            psid = pil.Count > 0 ? pil[0].guid : string.Empty;
            return true;
        }

        /// <summary>
        /// Stores the login and its profiles, each also as a DNA kit.
        /// </summary>
        public async Task GatherProfiles()
        {
            // The kit row is keyed by psid, which Login must already have set.
            await db.AddKit(new MeAnd23W_Kit { kitnumber = psid, username = username, password = password, created_date = Today() });
            foreach (ProfileItem pi in pil)
            {
                await db.AddProfileItem(new MeAnd23W_Profiles { psid = psid, guid = pi.guid, name = pi.name, source = "23andMe", created_date = Today() });
                // Each profile is stored twice: as a profile row under psid and as a DNA kit under
                // its own guid.
                await db.Add_DNAKit(new DNA_Kits { company = "23andMe", guid = pi.guid, name = pi.name, created_date = Today() });
            }
        }

        /// <summary>
        /// Makes the profile the current one; its shares come with GatherShares.
        /// </summary>
        public Task ChangeProfile(string profileGuid, CancellationToken token)
        {
            // Only the id changes; the shares list is cleared and nothing is fetched.
            psid = profileGuid;
            sil = new List<ProfileItem>();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads and stores the people sharing with the current profile.
        /// </summary>
        public async Task GatherShares(CancellationToken token, IProgress<ProgressClass> progress)
        {
            JToken shares = await Call("api/kits/" + psid + "/shares", token);
            sil = new List<ProfileItem>();
            foreach (JToken s in shares)
            {
                token.ThrowIfCancellationRequested();
                sil.Add(new ProfileItem { guid = (string)s["id"], name = (string)s["name"] });
                Report(progress, sil.Count, shares.Count(), "Shares");
                await db.AddShareItem(new MeAnd23W_Shares { psid = psid, guid = (string)s["id"], name = (string)s["name"], source = "23andMe", created_date = Today() });
            }
        }

        /// <summary>
        /// Reads the profile's DNA relatives in the cM range and stores new ones or refreshes stored
        /// ones; then, as RunChromo, RunICW and RunTriag say, their segments, shared relatives and
        /// triangulations.
        /// </summary>
        public async Task GetRelativeFinder(CancellationToken token, IProgress<ProgressClass> progress, bool quicker)
        {
            // Clears the "ERROR2" segment placeholders left by an earlier gather, so those
            // relatives are tried again.
            await db.ClearFIAErrors();

            List<JToken> relatives = new List<JToken>();
            JToken page;
            int pageNo = 1;
            do
            {
                // Pages run 1, 2, 3 and so on; paging stops on an empty page or once the count
                // reaches the page's total.
                page = await Call("api/kits/" + psid + "/matches?page=" + pageNo++ + "&pageSize=50&mincm=" + mincM.ToString(CultureInfo.InvariantCulture) + "&maxcm=" + maxcM.ToString(CultureInfo.InvariantCulture), token);
                relatives.AddRange(page["matches"]);
            }
            while (page["matches"].Any() && relatives.Count < (int)page["total"]);

            Dictionary<string, MeAnd23W_Relatives> stored = new Dictionary<string, MeAnd23W_Relatives>();
            // Keyed by ehid; if two stored rows share an ehid, the last one read wins.
            foreach (MeAnd23W_Relatives r in await db.GetM23Relatives(psid))
                stored[r.ehid] = r;

            // Fresh progress entries on each run; the ICW total is the relative count only when
            // RunICW is set.
            PCValues["ICW"] = new ProgressClass { tot = RunICW ? relatives.Count : 0 };
            PCValues["Chromosome"] = new ProgressClass();

            int cnt = 0;
            foreach (JToken m in relatives)
            {
                token.ThrowIfCancellationRequested();
                cnt++;
                Report(progress, cnt, relatives.Count, "Relatives");

                // Fill works on a clone, so m is left intact for the second Fill below.
                MeAnd23W_Relatives rel = Fill<MeAnd23W_Relatives>(m);
                rel.Sex = rel.Sex ?? string.Empty;
                MeAnd23W_Relatives old;
                // A known relative keeps its database Id, login user, first created date, ICW date
                // and sync flag. Without these, the update would overwrite them with Fill's
                // values, e.g. created_date with today.
                if (stored.TryGetValue(rel.ehid, out old))
                {
                    rel.Id = old.Id;
                    rel.loginUsername = old.loginUsername;
                    rel.created_date = old.created_date;
                    rel.icw_date = old.icw_date;
                    rel.sync = old.sync;
                    await db.M23UpdateRelative(rel);
                }
                else
                {
                    await db.AddRelativeItem(rel);
                    await db.AddMatchItem(Fill<MeAnd23W_Matches>(m));
                    // Adds up to two haplogroup rows, one for each non-empty maternal or paternal
                    // value.
                    foreach (string h in new[] { rel.MaternalHaplogroup, rel.PaternalHaplogroup }.Where(h => !string.IsNullOrEmpty(h)))
                        await db.AddHaploItem(new MeAnd23W_Haplo { haplogroup_name = h, you_id = psid, user_id = rel.ehid, created_date = Today() });
                }

                if (RunChromo && await db.Todo_MEChromo(psid, rel.ehid))
                {
                    PCValues["Chromosome"].message = "Segments of " + rel.Name + " (" + cnt + " of " + relatives.Count + ")";
                    try
                    {
                        foreach (JToken s in await Call("api/kits/" + psid + "/matches/" + rel.ehid + "/segments", token))
                        {
                            await db.AddFIAItem(new MeAnd23W_FIANew
                            {
                                ShareID1 = psid, ShareID = rel.ehid, Chromosome = (string)s["chr"], StartPoint = (string)s["start"], EndPoint = (string)s["end"],
                                GeneticDistance = (string)s["cm"], SNPs = (string)s["snps"], created_date = Today()
                            });
                        }
                    }
                    catch (HttpRequestException)
                    {
                        // The placeholder keeps this gather from asking again; the next one clears it.
                        await db.AddFIAItem(new MeAnd23W_FIANew { ShareID1 = psid, ShareID = rel.ehid, Chromosome = "ERROR2", created_date = Today() });
                    }
                }

                // ICW progress advances for every relative, whether fetched or not; StoreICW then
                // marks the relative as done.
                if (RunICW)
                {
                    PCValues["ICW"].cnt = cnt;
                    PCValues["ICW"].message = "Shared relatives of " + rel.Name + " (" + cnt + " of " + relatives.Count + ")";
                    if (await db.Todo_MEICW(psid, rel.ehid))
                        await StoreICW(rel.ehid, true, token);
                }

                // Triangulation is requested for every relative on each run, without a stored
                // check; one row is added per distinct other id.
                if (RunTriag)
                {
                    foreach (string id2 in (await Call("api/kits/" + psid + "/matches/" + rel.ehid + "/triangulation", token)).Select(t => (string)t["id"]).Distinct())
                        await db.AddM23Triag(new MeAnd23W_Triag { psid = psid, id1 = rel.ehid, id2 = id2, triag = true });
                }
            }
        }

        public async Task GatherICW(string shareId, bool quicker, CancellationToken token, IProgress<ProgressClass> progress)
        {
            // Fetches regardless of what is stored, and does not mark the relative.
            await StoreICW(shareId, false, token);
            Report(progress, 1, 1, "ICW");
        }

        public async Task GatherICWNew(string shareId, bool quicker, bool relatives, CancellationToken token, IProgress<ProgressClass> progress)
        {
            if (!quicker || await db.Todo_MEICW(psid, shareId))
                await StoreICW(shareId, relatives, token);
            Report(progress, 1, 1, "ICW");
        }

        /// <summary>
        /// Writes the profile's relatives, shared relatives, segments and triangulations in the cM
        /// range to CSV files in the database folder.
        /// </summary>
        public async Task RunReports(string shareId, CancellationToken token, IProgress<ProgressClass> progress, decimal mincM, decimal maxcM, string filter)
        {
            // Files are named after the profile's name in pil, falling back to shareId when it is
            // not found.
            string name = pil.Where(p => p.guid == shareId).Select(p => p.name).FirstOrDefault() ?? shareId;
            string file = Path.Combine(dbFolder, name + "_23andMe_");

            // A relative is kept when DNAShared, converted to cM by InRange, lies within the
            // range.
            List<MeAnd23W_Relatives> relatives = (await db.GetM23Relatives(shareId)).Where(r => InRange(r.DNAShared, mincM, maxcM)).ToList();
            WriteCSV(file + "Relatives.csv", relatives);
            Report(progress, 1, 4, "Relatives");
            // Cancellation is checked between files, so files already written stay in place when
            // it stops.
            token.ThrowIfCancellationRequested();

            WriteCSV(file + "ICW.csv", await db.GetCLICW(shareId, mincM, maxcM, "23andMe"));
            Report(progress, 2, 4, "ICW");
            token.ThrowIfCancellationRequested();

            // Segments are filtered again on their own cM after GetCMAChromo returns.
            WriteCSV(file + "Segments.csv", (await db.GetCMAChromo(shareId, "23andMe", mincM, maxcM)).Where(c => c.cM >= mincM && c.cM <= maxcM).ToList());
            Report(progress, 3, 4, "Segments");
            token.ThrowIfCancellationRequested();

            WriteCSV(file + "Triangulation.csv", await db.GetM23Triag(shareId));
            Report(progress, 4, 4, "Triangulation");
        }

        /// <summary>
        /// Uploads the profile's relatives in the cM range to GF, and with includeICW and
        /// includeChromo their shared relatives and segments.
        /// </summary>
        public async Task SyncToGF(string guid, string gfToken, CancellationToken token, IProgress<ProgressClass> progress, decimal mincM, decimal maxcM, bool includeICW, bool includeChromo)
        {
            // The range is applied both by GetCLMatch and by the in-memory filter on SharedCM.
            var rows = (await db.GetCLMatch(guid, "23andMe", mincM, maxcM, string.Empty)).Where(m => m.SharedCM >= mincM && m.SharedCM <= maxcM).ToList();
            await Upload(gfToken, "Match", guid, rows, token, progress);
            if (includeICW)
                await Upload(gfToken, "ICW", guid, await db.GetCLICW(guid, mincM, maxcM, "23andMe"), token, progress);
            if (includeChromo)
                await Upload(gfToken, "Chromosome", guid, await db.GetCMAChromo(guid, "23andMe", mincM, maxcM), token, progress);
            // The reports still queued on the caller's context show before its own final message.
            await Task.Yield();
        }

        /// <summary>
        /// Clears one kind of gathered data of the profile: "Chromosome", "ICW" or "Triag".
        /// </summary>
        public async Task Reset(string guid, string resetType)
        {
            // Any other resetType matches no case and clears nothing.
            switch (resetType)
            {
                case "Chromosome":
                    await db.M23ClearChromosome(guid);
                    break;
                case "ICW":
                    await db.M23ClearICW(guid);
                    break;
                case "Triag":
                    await db.M23ClearTriag(guid);
                    break;
            }
        }

        /// <summary>
        /// Each shared relative is stored with dnaShared × 100 as percent_shared, e.g. "0.0125"
        /// becomes 1.25; a missing value counts as 0. With markRelative, Update_MEICW marks the
        /// relative as done.
        /// </summary>
        private async Task StoreICW(string ehid, bool markRelative, CancellationToken token)
        {
            foreach (JToken i in await Call("api/kits/" + psid + "/matches/" + ehid + "/icw", token))
            {
                await db.AddM23ICW(new MeAnd23W_ICW
                {
                    id1 = ehid, id2 = (string)i["id"], totalCM = (decimal)i["cm"],
                    percent_shared = decimal.Parse((string)i["dnaShared"] ?? "0", CultureInfo.InvariantCulture) * 100
                });
            }
            if (markRelative)
                await db.Update_MEICW(psid, ehid);
        }

        /// <summary>
        /// Calls the site with the session; a body makes it a POST.
        /// </summary>
        private async Task<JToken> Call(string path, CancellationToken token, JObject body = null)
        {
            HttpRequestMessage req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, Sites.Url(Site + path));
            if (cookieHeader.Length > 0)
                req.Headers.Add("Cookie", cookieHeader);
            if (body != null)
                req.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            // The response is disposed once its body is read. A failure status throws
            // HttpRequestException, the exception GetRelativeFinder catches for segments.
            using (HttpResponseMessage res = await client.SendAsync(req, token))
            {
                res.EnsureSuccessStatusCode();
                return JToken.Parse(await res.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// A relatives row of the current profile from a relative as the site lists it.
        /// </summary>
        private T Fill<T>(JToken m)
        {
            // Renames the API's "id" to "ehid" and adds psid and created_date; ToObject then maps
            // the JSON properties onto T, so {"id":"x"} gives ehid "x" under the current psid.
            JObject o = (JObject)m.DeepClone();
            o.Remove("id");
            o["psid"] = psid;
            o["ehid"] = m["id"];
            o["created_date"] = Today();
            return o.ToObject<T>();
        }

        /// <summary>
        /// DNAShared holds the shared fraction of the 7440 cM genome.
        /// </summary>
        private static bool InRange(string dnaShared, decimal mincM, decimal maxcM)
        {
            decimal share;
            decimal.TryParse(dnaShared, NumberStyles.Float, CultureInfo.InvariantCulture, out share);
            // A share of 0.01 is 74.4 cM, in range for 20 to 100; unparsable text leaves share at
            // 0.
            return share * 7440 >= mincM && share * 7440 <= maxcM;
        }

        private static void WriteCSV<T>(string file, List<T> rows)
        {
            // The header comes from T rather than from the rows, so an empty list still gets a
            // header line.
            var props = typeof(T).GetProperties();
            using (StreamWriter sw = new StreamWriter(file, false, Encoding.UTF8))
            {
                sw.WriteLine(string.Join(",", props.Select(p => p.Name)));
                // Nulls become empty fields; a value containing a comma or quote is quoted with
                // inner quotes doubled.
                foreach (T row in rows)
                    sw.WriteLine(string.Join(",", props.Select(p => Convert.ToString(p.GetValue(row), CultureInfo.InvariantCulture) ?? string.Empty)
                        .Select(v => v.Contains(',') || v.Contains('"') ? "\"" + v.Replace("\"", "\"\"") + "\"" : v)));
            }
        }

        private static void Report(IProgress<ProgressClass> progress, int cnt, int tot, string message)
        {
            // A null progress is ignored. percent is 100·cnt/tot, so 5 of 20 gives 25, and a zero
            // total counts as 100.
            progress?.Report(new ProgressClass { cnt = cnt, tot = tot, message = message, percent = tot > 0 ? 100f * cnt / tot : 100f });
        }

        private static string Today()
        {
            // Month/day/year with invariant culture, the date form the MeAnd23W rows get.
            return DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        }
    }
}
