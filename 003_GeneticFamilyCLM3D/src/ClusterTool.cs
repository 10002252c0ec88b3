using System;
using System.Collections.Generic;
using DatabaseCore;

namespace Genetic.Family.CLM3D
{
    /// <summary>
    /// Collins-Leeds clustering of a kit's matches by their shared (ICW) matches, written as an HTML report.
    /// </summary>
    public class ClusterTool
    {
        public List<CL_ICW> ICWs { get; set; }
        public Dictionary<string, CL_Match> Matches { get; set; }
        public List<CL_Ancestor> Ancestors { get; set; }
        public List<CMA_Chromo> Chromos { get; set; }

        public ClusterOptions Options { get; set; }

        /// <summary>
        /// Tag information per match from the local bridge (Kit/TagInfo), or null.
        /// </summary>
        public dynamic TagInfo { get; set; }

        public event EventHandler<ProgressEventArgs> ProgressChanged;

        public ClusterTool()
        {
            ICWs = new List<CL_ICW>();
            Matches = new Dictionary<string, CL_Match>();
            Ancestors = new List<CL_Ancestor>();
            Chromos = new List<CMA_Chromo>();
            Options = new ClusterOptions();
        }

        /// <summary>
        /// Reads an exported match file ("Ancestry", "FTDNA" or "GEDmatch") into Matches. Returns an error text, or empty.
        /// </summary>
        public string ReadMatches(string path, string format)
        {
            throw new NotImplementedException("issue 12");
        }

        /// <summary>
        /// Reads an exported ICW file into ICWs. Returns an error text, or empty.
        /// </summary>
        public string ReadICWs(string path, string format)
        {
            throw new NotImplementedException("issue 12");
        }

        public void FindClusters()
        {
            throw new NotImplementedException("issue 12");
        }

        /// <summary>
        /// Writes the report into folder and sets fileName to its path.
        /// </summary>
        public void WriteData(string name, string folder, ref string fileName)
        {
            throw new NotImplementedException("issue 12");
        }
    }
}
