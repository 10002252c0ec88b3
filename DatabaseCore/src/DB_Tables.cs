/*
 * Maps the program's SQLite tables through sqlite-net attributes. Each class with a PrimaryKey,
 * AutoIncrement Id is a stored table whose Id SQLite assigns on insert. Gather_History_Summary,
 * GWDSurname and GWDPerson declare no key, so the library's update and delete by key do not apply
 * to them. No foreign keys are declared: identifiers such as loginUsername, testGuid, matchGuid
 * and matchid are plain columns. Some tables keep dates as text and others as DateTime, so code
 * that writes or compares them must follow each column's type.
 */
using SQLite;
using System;

namespace DatabaseCore
{
    /// <summary>
    /// Tables that InitDB creates; the columns are those that the SQL and the callers use.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// With AutoIncrement, SQLite hands out the Id, and sqlite-net writes the new value back
        /// into the object after Insert, so a caller can read it straight away.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// No Unique attribute is declared, so the mapping itself lets one key appear in several
        /// rows.
        /// </summary>
        public string key { get; set; }
        public string val { get; set; }
    }

    public class DNA_Login
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string company { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string created_date { get; set; }
    }

    public class DNA_Kits
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string company { get; set; }
        public string guid { get; set; }
        public string name { get; set; }
        public string id2 { get; set; }
        public string id3 { get; set; }
        public string created_date { get; set; }
    }

    public class DNA_Process
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// This column has no declared foreign key, so the mapping does not check that its value
        /// matches an Id in another table.
        /// </summary>
        public int dk_id { get; set; }
        /// <summary>
        /// This is a DateTime column, unlike the text created_date of most tables; sqlite-net
        /// stores it as ticks or as text according to the connection's storeDateTimeAsTicks
        /// setting.
        /// </summary>
        public DateTime start_time { get; set; }
    }

    public class DNA_Tag
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string company { get; set; }
        public string matchguid { get; set; }
        public string testguid { get; set; }
        public string name { get; set; }
        public string created_date { get; set; }
    }

    public class DNA_Schedule
    {
        /// <summary>
        /// The Id is nullable, so a new schedule object starts with null rather than 0, which tells
        /// an unsaved schedule apart from a stored one.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }
        public string company { get; set; }
        public string userID { get; set; }
        public string kitIdentifier { get; set; }
        public string kitDescription { get; set; }
        public string recurType { get; set; }
        public string recurValue { get; set; }
        /// <summary>
        /// runTime is text, not a DateTime, so any parsing of the time happens outside this class.
        /// </summary>
        public string runTime { get; set; }
        /// <summary>
        /// sqlite-net stores bool as the integer 0 or 1, so SQL that tests these flags must compare
        /// with 1, not the word true.
        /// </summary>
        public bool gatherICW { get; set; }
        public bool gatherChromo { get; set; }
        public bool gatherTree { get; set; }
        /// <summary>
        /// These bounds are whole numbers, while Gather_History keeps decimals. Copying 7 into
        /// history gives 7 exactly, but a history bound of 7.5 cast back to int becomes 7.
        /// </summary>
        public int minCM { get; set; }
        public int maxCM { get; set; }
    }

    public class Gather_History
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string company { get; set; }
        public string userID { get; set; }
        public string kitIdentifier { get; set; }
        public string kitDescription { get; set; }
        public bool gatherICW { get; set; }
        public bool gatherChromo { get; set; }
        public bool gatherTree { get; set; }
        public decimal minCM { get; set; }
        public decimal maxCM { get; set; }
        /// <summary>
        /// These are non-nullable DateTime values, so one that is never set, such as endDate before
        /// a run finishes, holds DateTime.MinValue rather than null.
        /// </summary>
        public DateTime requestDate { get; set; }
        public DateTime startDate { get; set; }
        public DateTime endDate { get; set; }
        public decimal metricMinCM { get; set; }
        public decimal metricMaxCM { get; set; }
        public int metricMatchCount { get; set; }
        public int metricICWCount { get; set; }
        public int metricChromoCount { get; set; }
        public int metricTreeCount { get; set; }
    }

    /// <summary>
    /// This type declares no PrimaryKey. sqlite-net can still read query rows into it, filling a
    /// property only when a result column's name matches it; an alias such as LastRequestDate must
    /// be spelled to match, or the property keeps its default.
    /// </summary>
    public class Gather_History_Summary
    {
        public string company { get; set; }
        public string kitIdentifier { get; set; }
        public string kitDescription { get; set; }
        public string userID { get; set; }
        public DateTime LastRequestDate { get; set; }
        public decimal MaxCM { get; set; }
        public decimal MinCM { get; set; }
        public int MatchCount { get; set; }
        public int ICWCount { get; set; }
        public int TreeCount { get; set; }
        public int ChromoCount { get; set; }
    }

    public class DGTree
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string source { get; set; }
        /// <summary>
        /// treeid is text here, but DGIndividual.treeid is an int, so code that moves a value
        /// between them must convert it.
        /// </summary>
        public string treeid { get; set; }
        public string matchid { get; set; }
        public string treeurl { get; set; }
        public string created_date { get; set; }
    }

    public class DGIndividual
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int treeid { get; set; }
        public string matchid { get; set; }
        public string source { get; set; }
        public string personId { get; set; }
        public string fatherId { get; set; }
        public string motherId { get; set; }
        public string surname { get; set; }
        public string given { get; set; }
        public string sex { get; set; }
        public string birthdate { get; set; }
        public string birthplace { get; set; }
        public string deathdate { get; set; }
        public string deathplace { get; set; }
        public string created_date { get; set; }
    }

    /// <summary>
    /// Like GWDPerson, this type has no key; it only gives rows a shape with LastName and two
    /// integer counts.
    /// </summary>
    public class GWDSurname
    {
        public string LastName { get; set; }
        public int Files { get; set; }
        public int People { get; set; }
    }

    public class GWDPerson
    {
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string BirthDate { get; set; }
        public string DeathDate { get; set; }
        public string BirthLocation { get; set; }
        public string DeathLocation { get; set; }
        public string Sex { get; set; }
    }

    public class Ancestry_Kit
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string loginUsername { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string created_date { get; set; }
        /// <summary>
        /// Every Ancestry_ table has a text sync column, and matchGroups and ICW also have GF_Sync.
        /// A new row holds null in them until they are set, because string properties default to
        /// null.
        /// </summary>
        public string sync { get; set; }
    }

    public class Ancestry_Profiles
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// loginUsername appears in every Ancestry_ table and in FTDNA_Kit, so rows from several
        /// logins can share a table, and a query for one login must filter on it.
        /// </summary>
        public string loginUsername { get; set; }
        public string guid { get; set; }
        public string name { get; set; }
        public string created_date { get; set; }
        public string sync { get; set; }
    }

    public class Ancestry_matchGroups
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string loginUsername { get; set; }
        public string testGuid { get; set; }
        public string matchGuid { get; set; }
        public string groupName { get; set; }
        public string matchTestDisplayName { get; set; }
        public string matchTestAdminDisplayName { get; set; }
        public string matchTreeId { get; set; }
        public string matchTreeIsPrivate { get; set; }
        public int matchTreeNodeCount { get; set; }
        public decimal sharedCentimorgans { get; set; }
        public decimal totalSharedCentimorgans { get; set; }
        public decimal longestSegmentCentimorgans { get; set; }
        public bool fetchedSegmentInfo { get; set; }
        public string note { get; set; }
        /// <summary>
        /// As text, run dates compare character by character, so ordering them in SQL is
        /// chronological only when every value uses one year-first format.
        /// </summary>
        public string icwRunDate { get; set; }
        public string treeRunDate { get; set; }
        public string created_date { get; set; }
        public string GF_Sync { get; set; }
        public string sync { get; set; }
    }

    public class Ancestry_matchTrees
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string loginUsername { get; set; }
        public string matchid { get; set; }
        public int relid { get; set; }
        public string personId { get; set; }
        public string fatherId { get; set; }
        public string motherId { get; set; }
        public string surname { get; set; }
        public string given { get; set; }
        public string birthdate { get; set; }
        public string birthplace { get; set; }
        public string deathdate { get; set; }
        public string deathplace { get; set; }
        /// <summary>
        /// birthdt1 is a DateTime beside the text birthdate. Since DateTime cannot be null, a row
        /// whose birthdt1 is never set holds DateTime.MinValue.
        /// </summary>
        public DateTime birthdt1 { get; set; }
        public string created_date { get; set; }
        public string sync { get; set; }
    }

    public class Ancestry_matchEthnicity
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string loginUsername { get; set; }
        public string testGuid { get; set; }
        public string matchGuid { get; set; }
        public string ethnicity { get; set; }
        public string created_date { get; set; }
        public string sync { get; set; }
    }

    public class Ancestry_matchDetail
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string loginUsername { get; set; }
        public string testGuid { get; set; }
        public string matchGuid { get; set; }
        public string detail { get; set; }
        public string created_date { get; set; }
        public string sync { get; set; }
    }

    public class Ancestry_ICW
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string loginUsername { get; set; }
        public string matchid { get; set; }
        public string icwid { get; set; }
        public string created_date { get; set; }
        public string GF_Sync { get; set; }
        public string sync { get; set; }
    }

    public class FTDNA_Kit
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string loginUsername { get; set; }
        public string kitnumber { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string created_date { get; set; }
        public string sync { get; set; }
    }

    public class FTDNA_Matches
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string resultId1 { get; set; }
        public string resultId2 { get; set; }
        public string kitEncrypted { get; set; }
        public string Name { get; set; }
        public string MatchPersonName { get; set; }
        public string Prefix { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Suffix { get; set; }
        public string Email { get; set; }
        public string HasFamilyTree { get; set; }
        public string ThirdParty { get; set; }
        public string Note { get; set; }
        public string Female { get; set; }
        public string contactId { get; set; }
        public string AboutMe { get; set; }
        public string PaternalAncestorName { get; set; }
        public string MaternalAncestorName { get; set; }
        public string strRbdate { get; set; }
        public string Relationship { get; set; }
        public string strRelationshipRange { get; set; }
        public string strSuggestedRelationship { get; set; }
        public string strRelationshipName { get; set; }
        /// <summary>
        /// totalCM and longestCentimorgans are text, so SQL comparisons on them compare characters,
        /// where "9" sorts after "10". The decimal totalCMf and longestCentimorgansf columns
        /// compare as numbers.
        /// </summary>
        public string totalCM { get; set; }
        public string userSurnames { get; set; }
        public string longestCentimorgans { get; set; }
        public string ydnaMarkers { get; set; }
        public string mtDNAMarkers { get; set; }
        public string yHaplo { get; set; }
        public string mtHaplo { get; set; }
        public string isxMatch { get; set; }
        public string ffBack { get; set; }
        public string bucketType { get; set; }
        public string nRownum { get; set; }
        public string familyTreeUrl { get; set; }
        public string created_date { get; set; }
        /// <summary>
        /// These are non-nullable DateTime columns, unlike the text run dates of MH_Match, so a
        /// match never processed still carries DateTime.MinValue.
        /// </summary>
        public DateTime icw_date { get; set; }
        public DateTime icw_tree { get; set; }
        public decimal totalCMf { get; set; }
        public decimal longestCentimorgansf { get; set; }
        public string GF_Sync { get; set; }
    }

    public class MH_Match
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string guid { get; set; }
        public string testid { get; set; }
        public string matchid { get; set; }
        public string name { get; set; }
        /// <summary>
        /// totalCM is text with no decimal column beside it, so a numeric filter on it needs a cast
        /// in SQL.
        /// </summary>
        public string totalCM { get; set; }
        public string estimated_relationship { get; set; }
        public string tree_url { get; set; }
        public string tree_size { get; set; }
        public string person_url { get; set; }
        public string notes { get; set; }
        public string CreatedDate { get; set; }
        public string icwRunDate { get; set; }
        public decimal icwcMlow { get; set; }
        public string treeRunDate { get; set; }
        public string chromoRunDate { get; set; }
        public string triagRunDate { get; set; }
        public string GF_Sync { get; set; }
    }

    public class MH_Chromo
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string guid { get; set; }
        public string guid1 { get; set; }
        public string guid2 { get; set; }
        public int chromosome { get; set; }
        /// <summary>
        /// start and end are int, holding at most 2,147,483,647, while CMA_Chromo uses long for the
        /// same kind of position.
        /// </summary>
        public int start { get; set; }
        public int end { get; set; }
        /// <summary>
        /// cm is text, while chromosome, start, end and snps are integers.
        /// </summary>
        public string cm { get; set; }
        public int snps { get; set; }
        public string created_date { get; set; }
        public string GF_Sync { get; set; }
    }

    public class MH_ICW
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// The mapping puts no order or uniqueness on the id1/id2 pair, so the same two ids can be
        /// stored once in each order.
        /// </summary>
        public string id1 { get; set; }
        public string id2 { get; set; }
        public string created_date { get; set; }
        public string GF_Sync { get; set; }
    }

    public class MH_Tree
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string treeurl { get; set; }
        public string treeid { get; set; }
        public string created_date { get; set; }
    }

    public class MH_Ancestors
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// TreeId is an int, while MH_Tree has both an int Id and a text treeid; which one this
        /// holds is not fixed by the mapping.
        /// </summary>
        public int TreeId { get; set; }
        public string matchid { get; set; }
        public string personId { get; set; }
        public string fatherId { get; set; }
        public string motherId { get; set; }
        public string surname { get; set; }
        public string given { get; set; }
        public string birthdate { get; set; }
        public string birthplace { get; set; }
        public string deathdate { get; set; }
        public string deathplace { get; set; }
        public string created_date { get; set; }
    }

    public class MH_Triangulate
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Like MH_Chromo, this table keeps chromosome, start and end as int, but it holds no cM or
        /// SNP count.
        /// </summary>
        public string kitid { get; set; }
        public string guid1 { get; set; }
        public string guid2 { get; set; }
        public int chromosome { get; set; }
        public int start { get; set; }
        public int end { get; set; }
        public string created_date { get; set; }
    }
}
