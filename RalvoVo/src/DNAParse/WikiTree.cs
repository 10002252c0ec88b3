using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DatabaseCore;
using Genetic.Family.CLM3D;
using Newtonsoft.Json.Linq;
using RalvoVo;

namespace DNAParse
{
    /// <summary>
    /// Fetches a person's ancestors from WikiTree into the trees of the database in dbFolder.
    /// </summary>
    public class WikiTree
    {
        protected string dbFolder;

        /// <summary>
        /// Generations fetched above the person.
        /// </summary>
        const int Depth = 4;
        const string ApiUrl = "https://api.wikitree.com/api.php";

        // The signed-in member's session lives in the cookies of this client.
        HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false });

        public WikiTree(string dbFolder)
        {
            this.dbFolder = dbFolder;
        }

        /// <summary>
        /// Returns the status text shown to the user.
        /// </summary>
        public async Task<string> GetAncestors(string wikiTreeId, string username, string password)
        {
            if (string.IsNullOrWhiteSpace(wikiTreeId))
                return "Please enter a WikiTree ID.";

            try
            {
                // Public profiles need no login; a member also sees the private ones that trust them.
                if (!string.IsNullOrEmpty(username) && !await Login(username, password))
                    return "WikiTree login failed.";

                var db = new DBManager { ExportDir = dbFolder };
                await db.InitDB(AppSettings.DBName);
                var count = await Store(db, wikiTreeId.Trim(), null);
                if (count < 0)
                    return $"WikiTree has no profile {wikiTreeId}.";
                return $"{count} ancestors of {wikiTreeId} stored.";
            }
            catch (Exception ex)
            {
                return "Error reading WikiTree — " + ex.Message;
            }
        }

        async Task<bool> Login(string username, string password)
        {
            var res = await client.PostAsync(Sites.Url(ApiUrl), new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["action"] = "clientLogin", ["doLogin"] = "1", ["wpEmail"] = username, ["wpPassword"] = password ?? "", ["returnURL"] = ApiUrl
            }));
            var location = res.Headers.Location?.ToString() ?? "";
            if (!location.Contains("authcode="))
                return false;

            res = await client.PostAsync(Sites.Url(ApiUrl), new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["action"] = "clientLogin", ["authcode"] = location.Substring(location.IndexOf("authcode=") + 9)
            }));
            return (string)JObject.Parse(await res.Content.ReadAsStringAsync())["clientLogin"]["result"] == "Success";
        }

        /// <summary>
        /// Stores the person and the ancestors as a DGTree (source WikiTree, treeid the WikiTree ID) with
        /// its DGIndividual rows. Returns how many people WikiTree gave, or -1 for an unknown ID.
        /// </summary>
        internal async Task<int> Store(DBManager db, string wikiTreeId, string matchId)
        {
            var res = await client.GetStringAsync(Sites.Url($"{ApiUrl}?action=getAncestors&key={Uri.EscapeDataString(wikiTreeId)}&depth={Depth}"
                + "&fields=Id,Name,FirstName,LastNameAtBirth,Gender,BirthDate,DeathDate,BirthLocation,DeathLocation,Father,Mother"));
            var answer = JArray.Parse(res)[0];
            if (answer["ancestors"] == null)
                return -1;

            var created = DateTime.Now.ToString("yyyy-MM-dd");
            var treeId = await db.Add_DGTree(new DGTree { source = "WikiTree", treeid = wikiTreeId, matchid = matchId, treeurl = "https://www.wikitree.com/wiki/" + wikiTreeId, created_date = created });
            foreach (var p in answer["ancestors"])
            {
                await db.Add_DGIndividual(new DGIndividual
                {
                    source = "WikiTree", treeid = treeId, matchid = matchId, personId = (string)p["Id"],
                    fatherId = (string)p["Father"], motherId = (string)p["Mother"],
                    given = (string)p["FirstName"], surname = (string)p["LastNameAtBirth"], sex = ((string)p["Gender"] + "U").Substring(0, 1),
                    birthdate = Date((string)p["BirthDate"]), birthplace = (string)p["BirthLocation"],
                    deathdate = Date((string)p["DeathDate"]), deathplace = (string)p["DeathLocation"], created_date = created
                });
            }
            return answer["ancestors"].Count();
        }

        // WikiTree writes an unknown date as 0000-00-00.
        static string Date(string d)
        {
            return (string.IsNullOrEmpty(d) || d.StartsWith("0000")) ? null : d;
        }
    }
}
