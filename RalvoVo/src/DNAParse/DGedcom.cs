using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DatabaseCore;
using GeneGenie.Gedcom;
using Newtonsoft.Json;

namespace DNAParse
{
    /// <summary>
    /// The people of a GEDCOM file, by personId.
    /// </summary>
    public class DGedcom
    {
        public Dictionary<string, DGIndividual> dgil { get; set; } = new Dictionary<string, DGIndividual>();

        /// <summary>
        /// The families of the file by id: the two partners and their children, as personIds.
        /// </summary>
        Dictionary<string, DGFamily> dgfl = new Dictionary<string, DGFamily>();

        class DGFamily
        {
            public string husband;
            public string wife;
            public List<string> children = new List<string>();
        }

        /// <summary>
        /// Reads the individuals (INDI) and families (FAM) of the GEDCOM file at path. Only the first
        /// NAME of a person counts; a child's parents are the partners of the first family listing it.
        /// </summary>
        public DGedcom(string path)
        {
            DGIndividual ind = null;
            DGFamily fam = null;
            string fact = null;

            foreach (string line in File.ReadLines(path))
            {
                // level, optional @xref@, tag, optional value
                Match m = Regex.Match(line, @"^\s*(\d+)\s+(?:@([^@]+)@\s+)?(\S+)\s?(.*)$");
                if (!m.Success)
                    continue;
                string level = m.Groups[1].Value;
                string tag = m.Groups[3].Value.ToUpperInvariant();
                string value = m.Groups[4].Value.Trim();

                if (level == "0")
                {
                    ind = null;
                    fam = null;
                    if (tag == "INDI")
                    {
                        ind = new DGIndividual { source = "GEDCOM", personId = m.Groups[2].Value };
                        dgil[ind.personId] = ind;
                    }
                    else if (tag == "FAM")
                    {
                        fam = new DGFamily();
                        dgfl[m.Groups[2].Value] = fam;
                    }
                }
                else if (level == "1")
                {
                    fact = tag;
                    if (ind != null && tag == "NAME")
                    {
                        if (ind.surname != null)
                        {
                            fact = null;
                            continue;
                        }
                        string[] name = value.Split('/');
                        ind.given = name[0].Trim();
                        ind.surname = name.Length > 1 ? name[1].Trim() : "";
                    }
                    else if (ind != null && tag == "SEX")
                        ind.sex = value;
                    else if (fam != null && tag == "HUSB")
                        fam.husband = value.Trim('@');
                    else if (fam != null && tag == "WIFE")
                        fam.wife = value.Trim('@');
                    else if (fam != null && tag == "CHIL")
                        fam.children.Add(value.Trim('@'));
                }
                else if (level == "2" && ind != null)
                {
                    switch (fact + " " + tag)
                    {
                        case "NAME GIVN": ind.given = value; break;
                        case "NAME SURN": ind.surname = value; break;
                        case "BIRT DATE": ind.birthdate = value; break;
                        case "BIRT PLAC": ind.birthplace = value; break;
                        case "DEAT DATE": ind.deathdate = value; break;
                        case "DEAT PLAC": ind.deathplace = value; break;
                    }
                }
            }

            foreach (DGFamily f in dgfl.Values)
            {
                foreach (string c in f.children)
                {
                    if (dgil.TryGetValue(c, out DGIndividual child) && child.fatherId == null && child.motherId == null)
                    {
                        child.fatherId = f.husband;
                        child.motherId = f.wife;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the WATO tree of personId to sw as JSON: the person at the root and their
        /// descendants below, each child's half holding the ids of its half-siblings.
        /// </summary>
        public void DGCreateWATO(StreamWriter sw, string personId)
        {
            DGIndividual person = dgil[personId];
            WATOMain main = new WATOMain
            {
                id = personId,
                name = WATOName(person),
                subjectname = WATOName(person),
                children = WATOChildren(personId, new HashSet<string> { personId })
            };
            sw.Write(JsonConvert.SerializeObject(main));
        }

        /// <summary>
        /// The children of parentId in all their families; seen keeps a person from appearing twice.
        /// </summary>
        List<WATOChild> WATOChildren(string parentId, HashSet<string> seen)
        {
            List<DGFamily> families = dgfl.Values.Where(f => f.husband == parentId || f.wife == parentId).ToList();
            List<WATOChild> children = new List<WATOChild>();
            foreach (DGFamily f in families)
            {
                foreach (string c in f.children.Where(c => dgil.ContainsKey(c) && seen.Add(c)))
                {
                    children.Add(new WATOChild { id = c, name = WATOName(dgil[c]), parentid = parentId, children = WATOChildren(c, seen) });
                }
            }
            foreach (DGFamily f in families)
            {
                foreach (WATOChild child in children.Where(c => f.children.Contains(c.id)))
                    child.half.AddRange(children.Where(c => !f.children.Contains(c.id)).Select(c => c.id));
            }
            return children;
        }

        /// <summary>
        /// Given name and surname, then the years of birth and death where GedcomDate reads them.
        /// </summary>
        string WATOName(DGIndividual ind)
        {
            int? birth = Year(ind.birthdate);
            int? death = Year(ind.deathdate);
            string name = (ind.given + " " + ind.surname).Trim();
            return birth == null && death == null ? name : name + " (" + birth + "-" + death + ")";
        }

        int? Year(string date)
        {
            GedcomDate gd = new GedcomDate();
            gd.ParseDateString(date);
            return gd.DateTime1?.Year;
        }
    }
}
