using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;

namespace DNAParse
{
    /// <summary>
    /// Gathers a MyHeritage kit's matches, segments, ICW, triangulations and trees into the MH
    /// tables, or loads them from MyHeritage's exported CSV files.
    /// </summary>
    public class GatherMH : GatherBase
    {
        protected string gfToken;

        public GatherMH(string dbFolder, string dbName, string gfToken) : base(dbFolder, dbName)
        {
            this.gfToken = gfToken;
        }

        public async Task<bool> Login(string username, string password, CancellationToken token)
        {
            throw new NotImplementedException("issue 10");
        }

        public async Task GetKits()
        {
            throw new NotImplementedException("issue 10");
        }

        public async Task GatherProfiles()
        {
            throw new NotImplementedException("issue 10");
        }

        public async Task<List<KitStat>> GatherStats(string guid)
        {
            throw new NotImplementedException("issue 10");
        }

        public async Task GatherMatches(string guid, CancellationToken token, IProgress<ProgressClass> progress)
        {
            throw new NotImplementedException("issue 10");
        }

        public async Task RunReports(string guid, CancellationToken token, IProgress<ProgressClass> progress, string profileName, decimal mincM, decimal maxcM, string filter = null)
        {
            throw new NotImplementedException("issue 10");
        }

        public async Task SyncToGF(string kit, string gfToken, CancellationToken token, IProgress<ProgressClass> progress, decimal mincM, decimal maxcM, bool includeICW, bool includeChromo)
        {
            throw new NotImplementedException("issue 10");
        }

        public async Task Reset(string guid, string resetType)
        {
            throw new NotImplementedException("issue 10");
        }

        public async Task LoadFiles(string matchFile, string chromoFile, CancellationToken token, IProgress<ProgressClass> progress)
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
