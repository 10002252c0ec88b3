using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using DatabaseCore;

namespace DNAParse
{
    /// <summary>
    /// What the five site gatherers share: the database they write, the site session, the kits of
    /// the login, the options a gather runs with and its per-category progress.
    /// </summary>
    public abstract class GatherBase
    {
        protected string dbFolder;
        protected string dbName;
        protected DBManager db;

        /// <summary>
        /// The Cookie header ("a=b; c=d") sent with every request to the site; empty when signed out.
        /// </summary>
        protected string cookieHeader = string.Empty;

        public List<ProfileItem> pil { get; set; } = new List<ProfileItem>();

        /// <summary>
        /// Progress of the categories gathered beside the matches. The pages poll it from a timer
        /// thread while the gather writes it, so the keys exist from the start.
        /// </summary>
        public ConcurrentDictionary<string, ProgressClass> PCValues { get; } = new ConcurrentDictionary<string, ProgressClass>();

        public decimal mincM { get; set; }
        public decimal maxcM { get; set; } = 99999;

        public bool RunChromo { get; set; }
        public bool RunICW { get; set; }
        public bool RunTriag { get; set; }
        public bool RunTree { get; set; }

        public string ErrorMsg { get; set; } = string.Empty;

        protected GatherBase(string dbFolder, string dbName)
        {
            this.dbFolder = dbFolder;
            this.dbName = dbName;
            db = new DBManager();
            db.ExportDir = dbFolder;

            PCValues["ICW"] = new ProgressClass();
            PCValues["Chromosome"] = new ProgressClass();
            PCValues["Tree"] = new ProgressClass();
        }

        /// <summary>
        /// Opens the database the gathered data goes to.
        /// </summary>
        public async Task Init()
        {
            await db.InitDB(dbName);
        }

        /// <summary>
        /// Takes over the session of a web login, as the Cookie header of the site's address.
        /// </summary>
        public void SetCookies(string cookieHeader)
        {
            this.cookieHeader = cookieHeader ?? string.Empty;
        }

        /// <summary>
        /// Drops the session; the site itself is signed out in the web view.
        /// </summary>
        public Task Logout()
        {
            cookieHeader = string.Empty;
            return Task.CompletedTask;
        }
    }
}
