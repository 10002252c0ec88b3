using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using Genetic.Family.CLM3D;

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

        /// <summary>
        /// Sends the rows to GF as one upload of uploadType for the kit, in batches of 500 (each row as shape
        /// gives it, or as it is), and after each batch marks its rows synced with markSynced. Returns the
        /// number of rows GF stored.
        /// </summary>
        protected static async Task<string> Upload<T>(string gfToken, string uploadType, string kit, List<T> rows, CancellationToken token, IProgress<ProgressClass> progress, Func<T, Task> markSynced = null, Func<T, object> shape = null)
        {
            Report(progress, uploadType, 0, rows.Count);
            if (rows.Count == 0)
                return "0";
            token.ThrowIfCancellationRequested();
            string upload = await GFDirect.BeginSynctoGF(gfToken, uploadType, kit);
            if (string.IsNullOrEmpty(upload))
                throw new Exception("The GF service did not start the " + uploadType + " upload.");
            for (int i = 0; i < rows.Count; i += 500)
            {
                token.ThrowIfCancellationRequested();
                List<T> batch = rows.Skip(i).Take(500).ToList();
                if (await GFDirect.SyncToGF(gfToken, upload, batch.Select(shape ?? (x => x)).ToList()) == null)
                    throw new Exception("The GF service refused the upload.");
                if (markSynced != null)
                    foreach (T row in batch)
                        await markSynced(row);
                Report(progress, uploadType, i + batch.Count, rows.Count);
            }
            return await GFDirect.EndSynctoGF(gfToken, upload);
        }

        protected static void Report(IProgress<ProgressClass> progress, string message, int cnt, int tot)
        {
            progress?.Report(new ProgressClass { message = message, cnt = cnt, tot = tot, percent = tot == 0 ? 100 : 100f * cnt / tot });
        }
    }
}
