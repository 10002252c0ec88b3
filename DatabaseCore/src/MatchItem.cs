/*
 * Holds four public string fields naming a match, a test, a tree id and a node count.
 */
namespace DatabaseCore
{
    public class MatchItem
    {
        public string matchGuid;
        public string testGuid;
        public string matchTreeId;
        public string matchTreeNodeCount;
    }
}
