/*
 * Row classes that sqlite-net maps to tables of the same name, with one column per public
 * property. Each has an Id that SQLite fills on insert, so new objects are inserted with Id left
 * at zero. FTDNA_ICW and FTDNA_Chromo key pairs by resultId, while the 2-suffixed classes and
 * FTDNA_Matches2 use eKit values. Several measures are kept both as text and as a number.
 */
using SQLite;
using System;

namespace DatabaseCore
{
    public class FTDNA_ICW
    {
        /// <summary>
        /// With AutoIncrement, sqlite-net leaves this column out of the insert and writes the
        /// generated key back to the object. SQLite does not reuse a key after its row is deleted.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Rows carry two pairs of result ids. All ids and created_date are stored as text, so
        /// comparisons and ordering on them work by string.
        /// </summary>
        public string resultId1 { get; set; }
        public string resultId2 { get; set; }
        public string icw_resultId1 { get; set; }
        public string icw_resultId2 { get; set; }
        public string created_date { get; set; }
        public string GF_Sync { get; set; }
    }

    public class FTDNA_Chromo
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string resultId1 { get; set; }
        public string resultId2 { get; set; }
        public int chromosome { get; set; }
        /// <summary>
        /// cm and snps are kept as text next to their numeric copies, cmfloat and snpsI. Range
        /// filters and sorting need the numeric columns, because as text '9' sorts after '10'.
        /// </summary>
        public string cm { get; set; }
        public decimal cmfloat { get; set; }
        /// <summary>
        /// p1 and p2 are plain ints, as in FTDNA_Chromo2, so a value must fit in a 32-bit signed
        /// integer, at most 2,147,483,647.
        /// </summary>
        public int p1 { get; set; }
        public int p2 { get; set; }
        public string snps { get; set; }
        public int snpsI { get; set; }
        public string created_date { get; set; }
        public string GF_Sync { get; set; }
    }

    public class FTDNA_Matches2
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string eKit1 { get; set; }
        public string eKit2 { get; set; }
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
        /// totalCM and longestCentimorgans are text. totalCMf and longestCentimorgansf below are
        /// their decimal counterparts for numeric comparison.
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
        /// icw_date and icw_tree are non-nullable DateTime. An unset value is therefore
        /// DateTime.MinValue, not null, and that is what a row saved without them reads back as.
        /// </summary>
        public DateTime icw_date { get; set; }
        public DateTime icw_tree { get; set; }
        public decimal totalCMf { get; set; }
        public decimal longestCentimorgansf { get; set; }
        public string GF_Sync { get; set; }
    }

    public class FTDNA_ICW2
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Each row holds a kit value and two match values, all as eKit text.
        /// </summary>
        public string eKitKit { get; set; }
        public string eKitMatch1 { get; set; }
        public string eKitMatch2 { get; set; }
        public string created_date { get; set; }
        public string GF_Sync { get; set; }
    }

    /// <summary>
    /// Numeric-only counterpart of FTDNA_Chromo, keyed by an eKit pair. It has no text cm or snps
    /// columns, so cmfloat and snpsI are its only measures.
    /// </summary>
    public class FTDNA_Chromo2
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string eKit1 { get; set; }
        public string eKit2 { get; set; }
        public int chromosome { get; set; }
        public decimal cmfloat { get; set; }
        public int p1 { get; set; }
        public int p2 { get; set; }
        public int snpsI { get; set; }
        public string created_date { get; set; }
        public string GF_Sync { get; set; }
    }

    /// <summary>
    /// Every tree field is text, including flags such as isMatch and birth and death dates split
    /// into day, month and year parts. Unlike the other classes here, it has no GF_Sync column.
    /// </summary>
    public class FTDNA_Tree
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string treeId { get; set; }
        public string personKitNum { get; set; }
        public string personKitNumDirty { get; set; }
        public string contactId { get; set; }
        public string person_prefix { get; set; }
        public string person_firstName { get; set; }
        public string person_middleName { get; set; }
        public string person_lastName { get; set; }
        public string person_suffix { get; set; }
        public string person_gender { get; set; }
        public string person_birthDay { get; set; }
        public string person_birthMonth { get; set; }
        public string person_birthYear { get; set; }
        public string person_birthPlace { get; set; }
        public string person_living { get; set; }
        public string person_deathDay { get; set; }
        public string person_deathMonth { get; set; }
        public string person_deathYear { get; set; }
        public string person_deathPlace { get; set; }
        public string person_email { get; set; }
        public string person_location { get; set; }
        public string person_story { get; set; }
        public string person_pictureUrl { get; set; }
        public string person_newPictureId { get; set; }
        public string person_pictureCropX { get; set; }
        public string person_pictureCropY { get; set; }
        public string person_pictureCropW { get; set; }
        public string person_pictureCropH { get; set; }
        public string person_hasSurnamesChanged { get; set; }
        public string person_surnames { get; set; }
        public string paternalAncestor { get; set; }
        public string maternalAncestor { get; set; }
        public string imageFile { get; set; }
        public string notes { get; set; }
        /// <summary>
        /// Parent and spouse links are stored as id strings rather than object references, so
        /// following a link needs a separate lookup.
        /// </summary>
        public string motherId { get; set; }
        public string fatherId { get; set; }
        public string spouseId { get; set; }
        public string generation { get; set; }
        public string dependsOnId { get; set; }
        public string isTreeOwner { get; set; }
        public string isFamilyPedigree { get; set; }
        public string yHaploGroup { get; set; }
        public string mtHaploGroup { get; set; }
        public string hasFamilyFinder { get; set; }
        public string isFamilyFinderMatch { get; set; }
        public string hasYTest { get; set; }
        public string isyTestMatch { get; set; }
        public string duplicateOfId { get; set; }
        public string yTestName { get; set; }
        public string hasMtTest { get; set; }
        public string isMtTestMatch { get; set; }
        public string mtMatchTest { get; set; }
        public string isMatch { get; set; }
        public string isLinked { get; set; }
        public string privacyLevel { get; set; }
        public string isInspectable { get; set; }
        public string sendLinkNotification { get; set; }
        public string created_date { get; set; }
    }
}
