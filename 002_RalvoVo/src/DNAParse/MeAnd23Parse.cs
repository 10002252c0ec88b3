using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;

namespace DNAParse
{
    /// <summary>
    /// Gathers the DNA relatives of a 23andMe profile, with segments, ICW and triangulation,
    /// into the MeAnd23W tables.
    /// </summary>
    public class MeAnd23Parse : GatherBase
    {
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
            throw new NotImplementedException("issue 8");
        }

        public async Task GatherProfiles()
        {
            throw new NotImplementedException("issue 8");
        }

        public async Task ChangeProfile(string profileGuid, CancellationToken token)
        {
            throw new NotImplementedException("issue 8");
        }

        public async Task GetRelativeFinder(CancellationToken token, IProgress<ProgressClass> progress, bool quicker)
        {
            throw new NotImplementedException("issue 8");
        }

        public async Task GatherICW(string shareId, bool quicker, CancellationToken token, IProgress<ProgressClass> progress)
        {
            throw new NotImplementedException("issue 8");
        }

        public async Task GatherICWNew(string shareId, bool quicker, bool relatives, CancellationToken token, IProgress<ProgressClass> progress)
        {
            throw new NotImplementedException("issue 8");
        }

        public async Task RunReports(string shareId, CancellationToken token, IProgress<ProgressClass> progress, decimal mincM, decimal maxcM, string filter)
        {
            throw new NotImplementedException("issue 8");
        }
    }
}
