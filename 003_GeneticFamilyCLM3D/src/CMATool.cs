using System;
using System.Collections.Generic;
using DatabaseCore;
using Genetic.Family.CLM3D;

namespace Genetic.Family.ASDA
{
    /// <summary>
    /// Settings of one CMATool run. Chromosome 0 means every chromosome; 23 is X.
    /// </summary>
    public class CMAOptions
    {
        public string KitID { get; set; }
        public decimal mincM { get; set; }
        public decimal maxcM { get; set; }
        public int minSNPs { get; set; }
        public bool IncludeNonICW { get; set; }
        public int Chromosome { get; set; }
        public List<string> IncludeTags { get; set; }
        public List<string> ExcludeTags { get; set; }

        public CMAOptions()
        {
            KitID = string.Empty;
            mincM = 1;
            maxcM = 1500;
            IncludeTags = new List<string>();
            ExcludeTags = new List<string>();
        }
    }

    /// <summary>
    /// Chromosome matrix of a kit's matches and their shared segments, written as an HTML report.
    /// </summary>
    public class CMATool
    {
        public List<CMA_ICW> ICWs { get; set; }
        public Dictionary<string, CMA_Match> Matches { get; set; }
        public List<CMA_Chromo> Chromos { get; set; }
        public List<CL_Ancestor> Ancestors { get; set; }

        public CMAOptions Options { get; set; }

        /// <summary>
        /// Tag information per match from the local bridge (Kit/TagInfo), or null.
        /// </summary>
        public dynamic TagInfo { get; set; }

        public event EventHandler<ProgressEventArgs> ProgressChanged;

        public CMATool()
        {
            ICWs = new List<CMA_ICW>();
            Matches = new Dictionary<string, CMA_Match>();
            Chromos = new List<CMA_Chromo>();
            Ancestors = new List<CL_Ancestor>();
            Options = new CMAOptions();
        }

        /// <summary>
        /// Reads an exported match file into Matches. Returns an error text, or empty.
        /// </summary>
        public string ReadMatches(string path, string format)
        {
            throw new NotImplementedException("issue 13");
        }

        /// <summary>
        /// Reads an exported ICW file into ICWs. Returns an error text, or empty.
        /// </summary>
        public string ReadICWs(string path, string format)
        {
            throw new NotImplementedException("issue 13");
        }

        /// <summary>
        /// Reads an exported chromosome (segment) file into Chromos. Returns an error text, or empty.
        /// </summary>
        public string ReadChromos(string path, string format)
        {
            throw new NotImplementedException("issue 13");
        }

        /// <summary>
        /// Writes the report into folder and sets fileName to its path.
        /// </summary>
        public void WriteData(string name, string folder, ref string fileName)
        {
            throw new NotImplementedException("issue 13");
        }
    }
}
