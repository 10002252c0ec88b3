/*
 * Row shapes that carry query results and parsed export rows, and that are not mapped as stored
 * tables. CMATool keys CMA_Match rows by MatchID and keeps CMA_ICW pairs and CMA_Chromo segments
 * only for matches it has read. It fills its report's Ancestors column from the Surname values of
 * CL_Ancestor rows.
 */
using SQLite;
using System;
using System.Collections.Generic;

namespace DatabaseCore
{
    /// <summary>
    /// Rows of queries (no tables).
    /// </summary>
    public class CL_Match
    {
        public string MatchID { get; set; }
        public string Name { get; set; }
        public decimal SharedCM { get; set; }
        public string Notes { get; set; }
        public string TreeURL { get; set; }
        public string MatchURL { get; set; }
        public string TreePrivate { get; set; }
    }

    public class CL_Ancestor
    {
        public string MatchID { get; set; }
        /// <summary>
        /// CMATool lists each match's non-blank Surname values trimmed, deduplicated and sorted, so
        /// "Ames " and "Ames" show once.
        /// </summary>
        public string Surname { get; set; }
        public string Given { get; set; }
        public string BirthDate { get; set; }
        public string DeathDate { get; set; }
        public string BirthPlace { get; set; }
        public string DeathPlace { get; set; }
        public string FatherId { get; set; }
        public string MotherId { get; set; }
        public string PersonId { get; set; }
        public int RelId { get; set; }
    }

    public class CL_ICW
    {
        public string MatchID { get; set; }
        public string ICWID { get; set; }
    }

    public class CMA_Match
    {
        public string MatchID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// CMATool keeps a match only when SharedCM lies within mincM to maxCM, both ends
        /// inclusive; with the defaults, 1500 passes and 1500.01 does not.
        /// </summary>
        public decimal SharedCM { get; set; }
        public string TreeURL { get; set; }
        /// <summary>
        /// WriteData links the name to MatchURL when it is non-empty, else to TreeURL, and adds a
        /// separate tree link only when TreeURL is set and differs from the link used.
        /// </summary>
        public string MatchURL { get; set; }
    }

    public class CMA_ICW
    {
        /// <summary>
        /// A pair counts in either order: WriteData stores both "A|B" and "B|A", so one row serves
        /// both directions.
        /// </summary>
        public string MatchID { get; set; }
        public string ICWID { get; set; }
    }

    public class CMA_Chromo
    {
        /// <summary>
        /// Holds a match's MatchID; ReadChromos fills it from that column, and WriteData joins
        /// segments to Matches through it.
        /// </summary>
        public string KitID { get; set; }
        /// <summary>
        /// Runs 1 to 22, with 23 standing for X; ReadChromos turns an "X" cell, in any case, into
        /// 23.
        /// </summary>
        public int Chromosome { get; set; }
        /// <summary>
        /// Overlap treats segments as half-open: 100–200 and 200–300 do not overlap, because 200
        /// &lt; 200 fails.
        /// </summary>
        public long Start { get; set; }
        public long End { get; set; }
        public decimal cM { get; set; }
        /// <summary>
        /// Compared inclusively with Options.minSNPs; a minSNPs of 0 keeps every segment.
        /// </summary>
        public int SNPS { get; set; }
    }

    public class CB_Match
    {
        public string KitID { get; set; }
        public string Name { get; set; }
        public decimal SharedcM { get; set; }
        public string TreeURL { get; set; }
        /// <summary>
        /// sqlite-net's Ignore leaves this list out of the column mapping, so reading a row never
        /// fills it; it must be set separately.
        /// </summary>
        [Ignore]
        public List<CB_Chromo> Chromo { get; set; }
    }

    public class CB_Chromo
    {
        public int Chromosome { get; set; }
        public decimal cM { get; set; }
        public long Start { get; set; }
        public long End { get; set; }
        public int SNPs { get; set; }
    }

    /// <summary>
    /// A profile or kit of a testing site as the gather pages list it.
    /// </summary>
    public class ProfileItem
    {
        public string guid { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// One saved site login; AppSettings.Credentials holds them.
    /// </summary>
    public class DNA_Credential
    {
        public string Company { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
