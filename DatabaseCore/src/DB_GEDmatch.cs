/*
 * Row classes for kits, segments, matches, shared-match totals and triangulations, mapped by
 * sqlite-net to tables named after each class. Every class except GM_ICW has an auto-increment Id
 * key. kita and kitb hold the two kits on each row as text.
 */
using SQLite;
using System;

namespace DatabaseCore
{
    public class GM_Kit
    {

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string kit_num { get; set; }
        public string name { get; set; }
        public string sex { get; set; }
        public int WTId { get; set; }
        public string WTNameID { get; set; }
        public string email { get; set; }
        public string id_ged { get; set; }
        public string mtHaplo { get; set; }
        public string YHaplo { get; set; }
        public int familyID { get; set; }
        public int gedID { get; set; }
        public int k2 { get; set; }
        public int kittype { get; set; }
        public string Source { get; set; }

    }

    public class GM_Segment
    {

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string kita { get; set; }
        public string kitb { get; set; }
        public int chromosome { get; set; }
        public decimal cm { get; set; }
        public int p1 { get; set; }
        public int p2 { get; set; }
        public int snps { get; set; }
        public string created_date { get; set; }
    }

    public class GM_Match
    {

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string kita { get; set; }
        public string kitb { get; set; }
        public decimal largest { get; set; }
        public decimal x_largest { get; set; }
        public decimal x_shared { get; set; }
        public decimal shared { get; set; }
        public decimal gen { get; set; }
        /// <summary>
        /// matchdate and icwdate are non-nullable DateTime, so an unset value reads back as
        /// DateTime.MinValue.
        /// </summary>
        public DateTime matchdate { get; set; }
        public DateTime icwdate { get; set; }

    }
    /// <summary>
    /// With no [PrimaryKey] property, sqlite-net creates this table without a key. Rows can
    /// therefore be duplicated, and they cannot be updated or deleted by object. totalCM is a float
    /// here, not a decimal as in the other classes.
    /// </summary>
    public class GM_ICW
    {

        public string kita { get; set; }
        public string kitb { get; set; }
        public float totalCM { get; set; }

    }

    /// <summary>
    /// Where kitc, a shared match of kita's match kitb, shares the same segment with both.
    /// </summary>
    public class GM_Triag
    {

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string kita { get; set; }
        public string kitb { get; set; }
        public string kitc { get; set; }
        public int chromosome { get; set; }
        /// <summary>
        /// p1 and p2 are long here but int in GM_Segment. A position copied from a segment always
        /// fits, but not the reverse.
        /// </summary>
        public long p1 { get; set; }
        public long p2 { get; set; }

    }

}
