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
    /// Gathers an FTDNA kit's matches, segments, ICW and trees into the FTDNA tables.
    /// </summary>
    /// <remarks>
    /// A login is one kit: the kit number is the username and the ProfileItem guid (DNA_Kits.id2),
    /// and the site names the kit and its matches by their encrypted kit ids (eKit, DNA_Kits.id3),
    /// which key the FTDNA_*2 tables and the older FTDNA_* tables that GF sync reads.
    /// </remarks>
    public class GatherFTDNA : GatherBase
    {
        protected string gfToken;

        private const string Site = "https://www.familytreedna.com/";
        private const string TreeLink = "https://tree.familytreedna.com/?sharedView=";

        private string kitNumber = string.Empty;
        private readonly HttpClient client = new HttpClient();

        /// <summary>
        /// The encrypted kit id of the login's kit.
        /// </summary>
        public string eKit { get; set; } = string.Empty;

        /// <summary>
        /// Segments below this many cM are not gathered.
        /// </summary>
        public decimal ChromoCm { get; set; }

        public GatherFTDNA(string dbFolder, string dbName, string gfToken) : base(dbFolder, dbName)
        {
            this.gfToken = gfToken;
        }

        /// <summary>
        /// Signs in with kit number and password; with loadProfiles the kits of the login are put
        /// in pil as well.
        /// </summary>
        public async Task<bool> Login(string username, string password, CancellationToken token, bool loadProfiles)
        {
            await Init();

            var body = new JObject { ["username"] = username, ["password"] = password };
            var res = await client.PostAsync(Sites.Url(Site + "api/login"), new StringContent(body.ToString(), Encoding.UTF8, "application/json"), token);
            var reply = JObject.Parse(await res.Content.ReadAsStringAsync());
            if (!(bool)reply["ok"])
            {
                ErrorMsg = (string)reply["error"];
                return false;
            }

            SetCookies("session=" + (string)reply["session"]);
            kitNumber = username;
            await db.AddFTDNA_kit(new FTDNA_Kit { kitnumber = username, username = username, password = password, created_date = Today() });

            if (loadProfiles)
                await GatherProfiles();
            return true;
        }

        /// <summary>
        /// The login's kit: pil holds it under its kit number, eKit is set, and DNA_Kits gets the
        /// row that maps the kit number to the eKit.
        /// </summary>
        public async Task GatherProfiles()
        {
            pil.Clear();
            foreach (var kit in JArray.Parse(await Get("api/kits", CancellationToken.None)))
            {
                eKit = (string)kit["id"];
                pil.Add(new ProfileItem { guid = kitNumber, name = (string)kit["name"] });
                await db.Add_DNAKit(new DNA_Kits { company = "FTDNA", guid = Uri.EscapeDataString(eKit), name = (string)kit["name"], id2 = kitNumber, id3 = eKit, created_date = Today() });
            }
        }

        /// <summary>
        /// One row per report: its name is the report's name, then what the database holds for it.
        /// </summary>
        public async Task<List<KitStat>> GatherStats(string guid)
        {
            string kit = await db.GetFTDNAeKitForGuid(guid);
            var matches = await db.GetCLMatch(kit, "FTDNA", 0, 99999, "");
            var trees = await db.GetFTDNA_Matches2(kit);
            var icw = await db.GetCLICW(kit, 0, 99999, "FTDNA");
            var chromo = await db.GetCMAChromo(kit, "FTDNA", 0, 99999);

            return new List<KitStat>
            {
                new KitStat { name = "Matches: " + matches.Count + " (" + trees.Count + " with trees)" },
                new KitStat { name = "ICW: " + icw.Count },
                new KitStat { name = "Chromosome: " + chromo.Count }
            };
        }

        /// <summary>
        /// Stores the kit's matches within [mincM, maxcM], then for each one what the switches ask
        /// and is not stored yet: its segments of at least ChromoCm, its shared matches and its
        /// public tree.
        /// </summary>
        public async Task GatherMatches(string guid, CancellationToken token, IProgress<ProgressClass> progress)
        {
            if (string.IsNullOrEmpty(guid))
                guid = kitNumber;
            string kit = await db.GetFTDNAeKitForGuid(guid);
            string created = Today();

            var matches = new List<FTDNA_Matches2>();
            var trees = new Dictionary<FTDNA_Matches2, JToken>();
            int total = 0;
            for (int page = 1; page == 1 || matches.Count < total; page++)
            {
                token.ThrowIfCancellationRequested();
                var reply = JObject.Parse(await Get(string.Format(CultureInfo.InvariantCulture, "api/kits/{0}/matches?page={1}&pageSize=50&mincm={2}&maxcm={3}", kit, page, mincM, maxcM), token));
                total = (int)reply["total"];
                if (!reply["matches"].Any())
                    break;

                foreach (var m in reply["matches"])
                {
                    var fm = new FTDNA_Matches2
                    {
                        eKit1 = kit,
                        eKit2 = (string)m["id"],
                        Name = (string)m["name"] ?? string.Empty,
                        MatchPersonName = (string)m["name"],
                        strRelationshipRange = (string)m["relationshipRange"],
                        totalCM = ((decimal)m["cm"]).ToString(CultureInfo.InvariantCulture),
                        totalCMf = (decimal)m["cm"],
                        longestCentimorgans = ((decimal)m["longest"]).ToString(CultureInfo.InvariantCulture),
                        longestCentimorgansf = (decimal)m["longest"],
                        HasFamilyTree = m["treeId"]?.Type == JTokenType.String && !(bool)m["treePrivate"] ? "True" : "False",
                        created_date = created
                    };
                    if (fm.HasFamilyTree == "True")
                        fm.familyTreeUrl = TreeLink + (string)m["treeId"];
                    await db.AddFTDNA_matchitem2(fm);
                    await db.AddFTDNA_matchitem(new FTDNA_Matches
                    {
                        resultId1 = kit, resultId2 = fm.eKit2, kitEncrypted = fm.eKit2, Name = fm.Name, MatchPersonName = fm.MatchPersonName,
                        strRelationshipRange = fm.strRelationshipRange, totalCM = fm.totalCM, totalCMf = fm.totalCMf,
                        longestCentimorgans = fm.longestCentimorgans, longestCentimorgansf = fm.longestCentimorgansf,
                        HasFamilyTree = fm.HasFamilyTree, familyTreeUrl = fm.familyTreeUrl, created_date = created
                    });
                    matches.Add(fm);
                    progress?.Report(new ProgressClass { message = "Gathering matches", cnt = matches.Count, tot = total, percent = 100f * matches.Count / Math.Max(total, 1) });
                }
            }

            PCValues["ICW"].tot = RunICW ? matches.Count : 0;
            PCValues["ICW"].cnt = 0;
            int segments = 0, people = 0;
            for (int i = 0; i < matches.Count; i++)
            {
                var fm = matches[i];
                string path = "api/kits/" + kit + "/matches/" + fm.eKit2;
                token.ThrowIfCancellationRequested();
                progress?.Report(new ProgressClass { message = "Gathering match details", cnt = i + 1, tot = matches.Count, percent = 100f * (i + 1) / matches.Count });

                if (RunChromo && !await db.FTDNA_HasChromo2(fm))
                {
                    foreach (var s in JArray.Parse(await Get(path + "/segments", token)).Where(s => (decimal)s["cm"] >= ChromoCm))
                    {
                        var c = new FTDNA_Chromo2 { eKit1 = kit, eKit2 = fm.eKit2, chromosome = (int)s["chr"], cmfloat = (decimal)s["cm"], p1 = (int)s["start"], p2 = (int)s["end"], snpsI = (int)s["snps"], created_date = created };
                        await db.AddFTDNA_Chromo2(c);
                        await db.AddFTDNA_Chromo(new FTDNA_Chromo { resultId1 = kit, resultId2 = fm.eKit2, chromosome = c.chromosome, cm = c.cmfloat.ToString(CultureInfo.InvariantCulture), cmfloat = c.cmfloat, p1 = c.p1, p2 = c.p2, snps = c.snpsI.ToString(), snpsI = c.snpsI, created_date = created });
                        segments++;
                    }
                    PCValues["Chromosome"].message = string.Format("Chromosome: {0} of {1} matches, {2} new segments", i + 1, matches.Count, segments);
                }

                if (RunICW)
                {
                    if (await db.FTDNA_HasICW(fm))
                    {
                        var icw = JArray.Parse(await Get(path + "/icw", token)).Select(x => (string)x["id"]).ToList();
                        await db.AddFTDNA_icw2(icw.Select(x => new FTDNA_ICW2 { eKitKit = kit, eKitMatch1 = fm.eKit2, eKitMatch2 = x, created_date = created }).ToList());
                        foreach (var x in icw)
                            await db.AddFTDNA_icw(new FTDNA_ICW { resultId1 = kit, resultId2 = fm.eKit2, icw_resultId1 = kit, icw_resultId2 = x, created_date = created });
                        fm.icw_date = DateTime.Now;
                        await db.UpdateFTDNAMatch2(fm);
                    }
                    PCValues["ICW"].cnt = i + 1;
                    PCValues["ICW"].message = string.Format("ICW: {0} of {1} matches", i + 1, matches.Count);
                }

                if (RunTree && fm.familyTreeUrl != null && !await db.FTDNA_HasTree(fm))
                {
                    var tree = JObject.Parse(await Get(path + "/tree", token));
                    int treeId = await db.Add_DGTree(new DGTree { source = "FTDNA", treeid = (string)tree["id"], matchid = fm.eKit2, treeurl = fm.familyTreeUrl, created_date = created });
                    foreach (var p in tree["people"])
                    {
                        await db.Add_DGIndividual(new DGIndividual
                        {
                            treeid = treeId, matchid = fm.eKit2, source = "FTDNA", personId = (string)p["id"], fatherId = (string)p["father"], motherId = (string)p["mother"],
                            surname = (string)p["surname"], given = (string)p["given"], sex = (string)p["sex"], birthdate = (string)p["birthdate"], birthplace = (string)p["birthplace"],
                            deathdate = (string)p["deathdate"], deathplace = (string)p["deathplace"], created_date = created
                        });
                        // The Kit pages read the tree people here, one row a person of the match's kit; a date
                        // such as "12 Mar 1921" is split into its day, month and year.
                        var birth = ((string)p["birthdate"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Reverse().ToArray();
                        var death = ((string)p["deathdate"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Reverse().ToArray();
                        await db.AddFTDNA_Tree(new FTDNA_Tree
                        {
                            treeId = (string)p["id"], personKitNum = fm.eKit2, fatherId = (string)p["father"], motherId = (string)p["mother"], person_firstName = (string)p["given"],
                            person_lastName = (string)p["surname"], person_gender = (string)p["sex"], person_birthPlace = (string)p["birthplace"], person_deathPlace = (string)p["deathplace"],
                            person_birthYear = birth.ElementAtOrDefault(0), person_birthMonth = birth.ElementAtOrDefault(1), person_birthDay = birth.ElementAtOrDefault(2),
                            person_deathYear = death.ElementAtOrDefault(0), person_deathMonth = death.ElementAtOrDefault(1), person_deathDay = death.ElementAtOrDefault(2)
                        });
                        people++;
                    }
                    PCValues["Tree"].message = string.Format("Trees: {0} people from match {1} of {2}", people, i + 1, matches.Count);
                }
            }
        }

        /// <summary>
        /// Writes the kit's report files into the database folder, for the matches within
        /// [mincM, maxcM]; a filter (a stats row's name) writes that one report only. The files are
        /// NAME_KIT_FTDNA_m.csv (MatchID,Name,SharedCM,TreeURL), NAME_KIT_FTDNA_ICW.csv
        /// (MatchID,MatchName,ICWID,ICWName) and NAME_KIT_FTDNA_chromosomes.csv
        /// (MatchID,Name,Chromosome,Start,End,cM,SNPs), NAME being the profile name with its spaces
        /// as "_", so that the CLM3D and CMA pages find the siblings and the name again.
        /// </summary>
        public async Task RunReports(string guid, CancellationToken token, IProgress<ProgressClass> progress, string profileName, decimal mincM, decimal maxcM, string filter = null)
        {
            string kit = await db.GetFTDNAeKitForGuid(guid);
            string report = string.IsNullOrEmpty(filter) ? null : filter.Split(':')[0];
            string baseName = Path.Combine(dbFolder, (profileName + " " + guid + " FTDNA").Replace(' ', '_'));

            var matches = (await db.GetCLMatch(kit, "FTDNA", 0, 99999, "")).Where(m => m.SharedCM >= mincM && m.SharedCM <= maxcM).OrderByDescending(m => m.SharedCM).ToList();
            var names = matches.ToDictionary(m => m.MatchID, m => m.Name);

            if (report == null || report == "Matches")
            {
                progress?.Report(new ProgressClass { message = "Matches", cnt = 1, tot = 3, percent = 0 });
                await WriteCsv(baseName + "_m.csv", "MatchID,Name,SharedCM,TreeURL", matches.Select(m => new object[] { m.MatchID, m.Name, m.SharedCM, m.TreeURL }), token);
            }
            if (report == null || report == "ICW")
            {
                progress?.Report(new ProgressClass { message = "ICW", cnt = 2, tot = 3, percent = 33 });
                var icw = await db.GetCLICW(kit, mincM, maxcM, "FTDNA");
                await WriteCsv(baseName + "_ICW.csv", "MatchID,MatchName,ICWID,ICWName", icw.Select(i => new object[] { i.MatchID, names.GetValueOrDefault(i.MatchID), i.ICWID, names.GetValueOrDefault(i.ICWID) }), token);
            }
            if (report == null || report == "Chromosome")
            {
                progress?.Report(new ProgressClass { message = "Chromosome", cnt = 3, tot = 3, percent = 67 });
                var chromo = (await db.GetCMAChromo(kit, "FTDNA", 0, 99999)).Where(c => names.ContainsKey(c.KitID)).OrderBy(c => c.KitID).ThenBy(c => c.Chromosome).ThenBy(c => c.Start);
                await WriteCsv(baseName + "_chromosomes.csv", "MatchID,Name,Chromosome,Start,End,cM,SNPs", chromo.Select(c => new object[] { c.KitID, names[c.KitID], c.Chromosome, c.Start, c.End, c.cM, c.SNPS }), token);
            }
            progress?.Report(new ProgressClass { message = "done", cnt = 3, tot = 3, percent = 100 });
        }

        /// <summary>
        /// Uploads the kit's matches within [mincM, maxcM] not yet synced, and if asked its ICW and
        /// segments not yet synced, each kind in its own GF upload, and marks the rows synced.
        /// </summary>
        public async Task SyncToGF(string guid, string gfToken, CancellationToken token, IProgress<ProgressClass> progress, decimal mincM, decimal maxcM, bool includeICW, bool includeChromo)
        {
            string kit = await db.GetFTDNAeKitForGuid(guid);

            var matches = (await db.GetFTDNAMatchDataForGuid(guid)).Where(m => m.totalCMf >= mincM && m.totalCMf <= maxcM).ToList();
            await Upload(gfToken, "Match", kit, matches, token, progress, m => db.FTDNAMatchGF_Sync(m.Id));

            if (includeICW)
            {
                var icw = await db.GetFTDNAICWDataForGuid(guid);
                await Upload(gfToken, "ICW", kit, icw, token, progress, i => db.FTDNAICWGF_Sync(i.Id));
            }

            if (includeChromo)
            {
                var chromo = await db.GetFTDNAChromoDataForGuid(guid);
                await Upload(gfToken, "Chromo", kit, chromo, token, progress, c => db.FTDNAChromoGF_Sync(c.Id));
            }
            // The reports still queued on the caller's context show before its own final message.
            await Task.Yield();
        }

        /// <summary>
        /// resetType is the reset button's ClassId: "Chromosome", "ICW" or "Tree".
        /// </summary>
        public async Task Reset(string guid, string resetType)
        {
            string kit = await db.GetFTDNAeKitForGuid(guid);
            switch (resetType)
            {
                case "Chromosome":
                    await db.FTDNAClearChromosome(kit);
                    break;
                case "ICW":
                    await db.FTDNAClearICW(kit);
                    break;
                case "Tree":
                    await db.FTDNAClearTrees(kit);
                    break;
            }
        }

        private async Task<string> Get(string path, CancellationToken token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Sites.Url(Site + path));
            request.Headers.Add("Cookie", cookieHeader);
            var res = await client.SendAsync(request, token);
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadAsStringAsync();
        }

        private static async Task WriteCsv(string file, string header, IEnumerable<object[]> rows, CancellationToken token)
        {
            using (var sw = new StreamWriter(file, false, new UTF8Encoding(false)))
            {
                await sw.WriteLineAsync(header);
                foreach (var row in rows)
                {
                    token.ThrowIfCancellationRequested();
                    await sw.WriteLineAsync(string.Join(",", row.Select(Csv)));
                }
            }
        }

        /// <summary>
        /// A value as a CSV field: quoted when it holds a comma or a quote, numbers in invariant form.
        /// </summary>
        private static string Csv(object value)
        {
            string s = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            return s.IndexOfAny(new[] { ',', '"' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }

        private static string Today()
        {
            return DateTime.Now.ToString("yyyy-MM-dd");
        }
    }
}
