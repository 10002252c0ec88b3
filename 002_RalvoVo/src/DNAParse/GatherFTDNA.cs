using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;

namespace DNAParse
{
    /// <summary>
    /// Gathers an FTDNA kit's matches, segments, ICW and trees into the FTDNA tables.
    /// </summary>
    public class GatherFTDNA : GatherBase
    {
        protected string gfToken;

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
            throw new NotImplementedException("issue 7");
        }

        public async Task GatherProfiles()
        {
            throw new NotImplementedException("issue 7");
        }

        public async Task<List<KitStat>> GatherStats(string guid)
        {
            throw new NotImplementedException("issue 7");
        }

        public async Task GatherMatches(string guid, CancellationToken token, IProgress<ProgressClass> progress)
        {
            throw new NotImplementedException("issue 7");
        }

        public async Task RunReports(string guid, CancellationToken token, IProgress<ProgressClass> progress, string profileName, decimal mincM, decimal maxcM, string filter = null)
        {
            throw new NotImplementedException("issue 7");
        }

        public async Task Reset(string guid, string resetType)
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
