using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;

namespace DNAParse
{
    /// <summary>
    /// Gathers a GEDmatch kit's matches, segments, ICW and WikiTree trees into the GM tables,
    /// through the service at serviceUrl.
    /// </summary>
    public class GMParse : GatherBase
    {
        protected string serviceUrl;
        protected string key;

        /// <summary>
        /// Skips what is already stored.
        /// </summary>
        public bool Quick { get; set; }

        public GMParse(string dbFolder, string dbName, string serviceUrl, string key) : base(dbFolder, dbName)
        {
            this.serviceUrl = serviceUrl;
            this.key = key;
        }

        public async Task<bool> Login(string username, string password, CancellationToken token)
        {
            throw new NotImplementedException("issue 9");
        }

        public async Task GatherProfiles()
        {
            throw new NotImplementedException("issue 9");
        }

        public async Task<List<KitStat>> GatherStats(string kit)
        {
            throw new NotImplementedException("issue 9");
        }

        public async Task GatherMatches(CancellationToken token, IProgress<ProgressClass> progress, string kit)
        {
            throw new NotImplementedException("issue 9");
        }

        public async Task RunReports(string kit, CancellationToken token, IProgress<ProgressClass> progress, string kitName, decimal mincM, decimal maxcM, string filter = null)
        {
            throw new NotImplementedException("issue 9");
        }

        public async Task SyncToGF(string kit, string gfToken, CancellationToken token, IProgress<ProgressClass> progress, decimal mincM, decimal maxcM, bool includeICW, bool includeChromo)
        {
            throw new NotImplementedException("issue 9");
        }

        public async Task Reset(string kit, string resetType)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
