/*
 * Plain data classes without sqlite-net attributes, each deriving from the empty KSType, so kits,
 * surnames, names, trees and matches can share one collection or parameter typed as KSType. Only
 * KSMatch holds logic, in its TagDisplay property.
 */
using SQLite;
using System;

namespace DatabaseCore
{
    public class KSKit : KSType
    {
        public string Company { get; set; }
        public string KitIdentifier { get; set; }
        public string KitName { get; set; }
        public int SurnameCount { get; set; }
        public int AncestorCount { get; set; }
        public int TreeCount { get; set; }
        public int MatchCount { get; set; }
        public int ICWCount { get; set; }
        public int ChromosomeCount { get; set; }

    }

    public class KSSurname : KSType
    {
        public string Surname { get; set; }
        public int NameCount { get; set; }
        public int TreeCount { get; set; }

    }

    public class KSName : KSType
    {
        public string Name { get; set; }
        public string Surname { get; set; }
        public int TreeCount { get; set; }
        public string TreeLink { get; set; }
        public string MatchLink { get; set; }
        public string BirthDateFmt { get; set; }
        public string DeathDateFmt { get; set; }
        public string BirthDate { get; set; }
        public string DeathDate { get; set; }
        /// <summary>
        /// Dates appear three ways: raw text, formatted text and DateTime. The DateTime members are
        /// non-nullable, so an unset one reads as DateTime.MinValue.
        /// </summary>
        public DateTime BirthDT { get; set; }
        public DateTime DeathDT { get; set; }
        public string BirthPlace { get; set; }
        public string DeathPlace { get; set; }
    }

    public class KSTree : KSType
    {

        public string NodeCount { get; set; }
        public string TreeLink { get; set; }
        public string MatchLink { get; set; }
        public string TreeName { get; set; }
        public string MatchName { get; set; }
        public decimal cM { get; set; }
    }

    /// <summary>
    /// Empty base type. It adds no members, so an item held as KSType exposes only object members
    /// until it is cast back.
    /// </summary>
    public class KSType
    {

    }

    public class KSMatch : KSType
    {
        
        public string Id { get; set; }
        public string MatchId { get; set; }
        public string Name { get; set; }
        public decimal SharedCM { get; set; }
        public decimal LargestCM { get; set; }
        public int NumberOfSegments { get; set; }
        public string ActualRelationship { get; set; }
        public string CompanyRelationship { get; set; }
        public string CalculatedRelationship { get; set; }
        public string FamilyTree { get; set; }
        public string Contact { get; set; }
        public string Notes { get; set; }
        public string ChromoBrowser { get; set; }
        public string[] Tags { get; set; }
        /// <summary>
        /// Rebuilds a newline-terminated list of the tags on every read. Null Tags gives an empty
        /// string. Tags {'a','b'} gives 'a' + NewLine + 'b' + NewLine, so the text ends with a line
        /// break whenever any tag exists. Each += makes a new string, so the cost grows with the
        /// square of the total length.
        /// </summary>
        public string TagDisplay { get { 
                string returnstr = string.Empty;
                if (Tags != null)
                {
                    for (int i = 0; i < Tags.Length; i++)
                    {
                        returnstr += Tags[i] + Environment.NewLine;
                    }
                }
                return returnstr;
            }
        } 
        public int TreeCount { get; set; }
        public string MatchLink { get; set; }
        public bool CanCompare { get; set; }

    }
}
