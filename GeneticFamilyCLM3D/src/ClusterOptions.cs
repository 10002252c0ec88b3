/*
 * Holds the settings of one clustering run as enums and a settings class, which ClusterTool reads
 * when it reads the match files, forms clusters and writes the report.
 */
using System.Collections.Generic;

namespace Genetic.Family.CLM3D
{
    public enum SortOption
    {
        Match,
        ICW
    }

    public enum InclusionThreshold
    {
        Top5,
        TopCount
    }

    public enum ClusterSortOption
    {
        Kit,
        Ancestor,
        BranchSize,
        Number
    }

    public enum TagWeightOption
    {
        None,
        Light,
        Moderate,
        Heavy
    }

    /// <summary>
    /// Settings of one ClusterTool run. The page sets them before FindClusters, and TagWeight before WriteData.
    /// </summary>
    public class ClusterOptions
    {
        public string KitID { get; set; }
        public string Company { get; set; }
        public decimal mincM { get; set; }
        public decimal maxcM { get; set; }
        public bool IncludeOrphans { get; set; }
        public SortOption SortBy { get; set; }
        public InclusionThreshold Threshold { get; set; }
        public ClusterSortOption ClusterSort { get; set; }
        public bool HighlightMidline { get; set; }
        public List<string> IncludeTags { get; set; }
        public List<string> ExcludeTags { get; set; }
        public TagWeightOption TagWeight { get; set; }

        public ClusterOptions()
        {
            KitID = string.Empty;
            Company = string.Empty;
            // The shared-cM range includes both ends, so a match at exactly 1 or 400 cM is kept.
            mincM = 1;
            maxcM = 400;
            // Empty lists mean no tag filter: no match is excluded, and every cluster can be
            // reported.
            IncludeTags = new List<string>();
            ExcludeTags = new List<string>();
        }
    }
}
