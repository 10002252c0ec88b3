using System;
using System.Collections.Generic;
using System.IO;
using DatabaseCore;

namespace DNAParse
{
    /// <summary>
    /// The people of a GEDCOM file, by personId.
    /// </summary>
    public class DGedcom
    {
        public Dictionary<string, DGIndividual> dgil { get; set; } = new Dictionary<string, DGIndividual>();

        /// <summary>
        /// Writes the WATO tree of personId to sw.
        /// </summary>
        public void DGCreateWATO(StreamWriter sw, string personId)
        {
            throw new NotImplementedException("issue 15");
        }
    }
}
