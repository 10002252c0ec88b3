/*
 * In-memory objects with no sqlite-net attributes that form a tree. WATOMain is the root, and each
 * WATOChild holds its own children list of the same type, so the nesting can go to any depth.
 */
using SQLite;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace DatabaseCore
{
    public class WATOChild
    {
        public string id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// The constructor does not create children, so it stays null until assigned and recursive
        /// walks must check it. half starts as an empty list.
        /// </summary>
        public List<WATOChild> children { get; set; }
        public List<string> half { get; set; }
        public string parentid { get; set; }
        public bool edit { get; set; }
        public bool active { get; set; }
        public bool match { get; set; }
        public decimal cms { get; set; }
        public WATOChild()
        {
            this.half = new List<string>();
        }
    }

    public class WATOMain
    {
        public decimal enteredcms { get; set; }
        public string id { get; set; }
        public bool active { get; set; }
        public bool edit { get; set; }
        public string name { get; set; }
        public decimal cms { get; set; }
        public bool match { get; set; }
        public bool edithalves { get; set; }
        public List<string> half { get; set; }
        /// <summary>
        /// As in WATOChild, children starts null while half starts empty.
        /// </summary>
        public List<WATOChild> children { get; set; }
        public string question { get; set; }
        public string description { get; set; }
        public string subjectname { get; set; }
        public WATOMain()
        {
            this.half = new List<string>();
        }
    }

    public class WATOSiblings
    {
        public string id { get; set; }
        public string name { get; set; }
    }

}
