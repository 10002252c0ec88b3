using System;
using System.Threading.Tasks;

namespace DNAParse
{
    /// <summary>
    /// Fetches a person's ancestors from WikiTree into the trees of the database in dbFolder.
    /// </summary>
    public class WikiTree
    {
        protected string dbFolder;

        public WikiTree(string dbFolder)
        {
            this.dbFolder = dbFolder;
        }

        /// <summary>
        /// Returns the status text shown to the user.
        /// </summary>
        public async Task<string> GetAncestors(string wikiTreeId, string username, string password)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
