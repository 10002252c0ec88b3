/*
 * Row classes for kits, relatives, matches, shared-match totals, triangulation flags, segments,
 * profiles, shares and haplogroups, mapped by sqlite-net to tables named after each class. Each
 * class has an auto-increment Id key that is filled on insert. Most rows are tagged with
 * loginUsername and carry created_date and sync as text. MeAnd23W_ICW and MeAnd23W_Triag instead
 * link rows through id strings.
 */
using SQLite;

namespace DatabaseCore
{
    public class MeAnd23W_Kit
    {
        /// <summary>
        /// AutoIncrement makes SQLite assign the key. Inserting with Id left at zero lets
        /// sqlite-net write the generated value back to the object.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string loginUsername { get; set; }
        public string kitnumber { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string created_date { get; set; }
        public string sync { get; set; }
    }

    /// <summary>
    /// Same columns as MeAnd23W_Matches plus icw_date. Copying a match into this type property by
    /// property leaves icw_date null.
    /// </summary>
    public class MeAnd23W_Relatives
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string loginUsername { get; set; }
        public string psid { get; set; }
        public string Name { get; set; }
        public string Sex { get; set; }
        public string BirthYear { get; set; }
        public string Relationship { get; set; }
        public string PredictedRelationship { get; set; }
        public string PredictedRange { get; set; }
        /// <summary>
        /// DNAShared and SegmentsShared are text, so they sort and compare as strings, with '9'
        /// after '10'. Numeric work on them needs parsing first.
        /// </summary>
        public string DNAShared { get; set; }
        public string SegmentsShared { get; set; }
        public string MaternalHaplogroup { get; set; }
        public string PaternalHaplogroup { get; set; }
        public string Birthplace { get; set; }
        public string Residence { get; set; }
        public string Ancestry { get; set; }
        public string FamilySurnames { get; set; }
        public string FamilyLocations { get; set; }
        public string Notes { get; set; }
        public string SharingStatus { get; set; }
        public string IntroductionStatus { get; set; }
        public string can_resend { get; set; }
        public string resend_date { get; set; }
        public string added { get; set; }
        public string patsid { get; set; }
        public string matside { get; set; }
        public string rel_user { get; set; }
        public string rel_alg { get; set; }
        public string img { get; set; }
        public string eiid { get; set; }
        public string ehid { get; set; }
        public string eid { get; set; }
        public string first { get; set; }
        public string last { get; set; }
        public string visible { get; set; }
        public string url { get; set; }
        public string disc { get; set; }
        public string created_date { get; set; }
        /// <summary>
        /// Text rather than DateTime, so an unset value is null, unlike the non-nullable DateTime
        /// fields on FTDNA_Matches2 and GM_Match.
        /// </summary>
        public string icw_date { get; set; }
        public string sync { get; set; }
    }

    public class MeAnd23W_Matches
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string loginUsername { get; set; }
        public string psid { get; set; }
        public string Name { get; set; }
        public string Sex { get; set; }
        public string BirthYear { get; set; }
        public string Relationship { get; set; }
        public string PredictedRelationship { get; set; }
        public string PredictedRange { get; set; }
        public string DNAShared { get; set; }
        public string SegmentsShared { get; set; }
        public string MaternalHaplogroup { get; set; }
        public string PaternalHaplogroup { get; set; }
        public string Birthplace { get; set; }
        public string Residence { get; set; }
        public string Ancestry { get; set; }
        public string FamilySurnames { get; set; }
        public string FamilyLocations { get; set; }
        public string Notes { get; set; }
        public string SharingStatus { get; set; }
        public string IntroductionStatus { get; set; }
        public string can_resend { get; set; }
        public string resend_date { get; set; }
        public string added { get; set; }
        public string patsid { get; set; }
        public string matside { get; set; }
        public string rel_user { get; set; }
        public string rel_alg { get; set; }
        public string img { get; set; }
        public string eiid { get; set; }
        public string ehid { get; set; }
        public string eid { get; set; }
        public string first { get; set; }
        public string last { get; set; }
        public string visible { get; set; }
        public string url { get; set; }
        public string disc { get; set; }
        public string created_date { get; set; }
        public string sync { get; set; }
    }

    public class MeAnd23W_ICW
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string id1 { get; set; }
        public string id2 { get; set; }
        /// <summary>
        /// totalCM and percent_shared are decimals here, while the relatives and matches tables
        /// keep shared amounts as text.
        /// </summary>
        public decimal totalCM { get; set; }
        public decimal percent_shared { get; set; }
        public string GF_Sync { get; set; }
    }

    public class MeAnd23W_Triag
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string psid { get; set; }
        public string id1 { get; set; }
        public string id2 { get; set; }
        /// <summary>
        /// Nullable, so the column holds three states: true, false and null, and null is distinct
        /// from false.
        /// </summary>
        public bool? triag { get; set; }
    }

    public class MeAnd23W_FIANew
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string loginUsername { get; set; }
        public string Chromosome { get; set; }
        /// <summary>
        /// Segment bounds, distance and SNP counts are all text, so range checks on StartPoint and
        /// EndPoint need parsing. Full is a plain bool and defaults to false when not set.
        /// </summary>
        public string StartPoint { get; set; }
        public string EndPoint { get; set; }
        public string GeneticDistance { get; set; }
        public string SNPs { get; set; }
        public bool Full { get; set; }
        public string ShareID1 { get; set; }
        public string ShareID { get; set; }
        public string created_date { get; set; }
        public string sync { get; set; }
    }

    /// <summary>
    /// MeAnd23W_Profiles and MeAnd23W_Shares have identical columns but map to separate tables, so
    /// a row written to one is not seen in the other.
    /// </summary>
    public class MeAnd23W_Profiles
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string loginUsername { get; set; }
        public string psid { get; set; }
        public string guid { get; set; }
        public string name { get; set; }
        public string source { get; set; }
        public string created_date { get; set; }
        public string sync { get; set; }
    }

    public class MeAnd23W_Shares
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string loginUsername { get; set; }
        public string psid { get; set; }
        public string guid { get; set; }
        public string name { get; set; }
        public string source { get; set; }
        public string created_date { get; set; }
        public string sync { get; set; }
    }

    public class MeAnd23W_Haplo
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Each row pairs a haplogroup name with you_id and user_id text values for one login.
        /// </summary>
        public string haplogroup_name { get; set; }
        public string you_id { get; set; }
        public string user_id { get; set; }
        public string loginUsername { get; set; }
        public string created_date { get; set; }
        public string sync { get; set; }
    }

}
