using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;

namespace DNAParse
{
    /// <summary>
    /// Gathers a login's Ancestry tests and their matches into the Ancestry tables.
    /// </summary>
    public class GatherAncestry : GatherBase
    {
        protected string gfToken;

        public bool RunEthnicity { get; set; }

        /// <summary>
        /// The account's match groups (tags), key to display name; GatherStats fills it.
        /// </summary>
        public Dictionary<string, string> Tags { get; set; } = new Dictionary<string, string>();

        public GatherAncestry(string dbFolder, string dbName, string gfToken) : base(dbFolder, dbName)
        {
            this.gfToken = gfToken;
        }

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
            throw new NotImplementedException("issue 6");
        }

        public async Task<bool> GatherProfiles(CancellationToken token = default)
        {
            throw new NotImplementedException("issue 6");
        }

        public async Task<List<KitStat>> GatherStats(string testGuid)
        {
            throw new NotImplementedException("issue 6");
        }

        public async Task GatherMatches(string testGuid, CancellationToken token, IProgress<ProgressClass> progress)
        {
            throw new NotImplementedException("issue 6");
        }

        public async Task RunReports(string testGuid, CancellationToken token, IProgress<ProgressClass> progress, string profileName, decimal mincM, decimal maxcM, string filter = null)
        {
            throw new NotImplementedException("issue 6");
        }

        public async Task SyncToGF(string testGuid, string gfToken, CancellationToken token, IProgress<ProgressClass> progress, decimal mincM, decimal maxcM, bool includeICW)
        {
            throw new NotImplementedException("issue 6");
        }

        public async Task Reset(string testGuid, string resetType)
        {
            throw new NotImplementedException("issue 6");
        }

        public async Task AddExistingTag(string testGuid, List<string> matchIds, string tagKey, CancellationToken token, IProgress<ProgressClass> progress)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
