using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DatabaseCore;
using Genetic.Family.CLM3D;
using Newtonsoft.Json.Linq;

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
    /// <remarks>
    /// The rule, for each chromosome (every one, or Options.Chromosome only; X is 23):
    /// 1. A match takes part when its shared cM is within [mincM, maxcM] and it passes the tags: with
    ///    IncludeTags, it must carry one of them; it must carry none of ExcludeTags (tags from TagInfo).
    /// 2. Its segments on the chromosome with at least minSNPs SNPs are taken.
    /// 3. Two segments of different matches overlap when each starts before the other ends.
    /// 4. Two matches are in common (ICW) when ICWs holds the pair either way round.
    /// 5. A segment stays when it overlaps a segment of a match in common with its own; with
    ///    IncludeNonICW, when it overlaps any other match's segment. The rest are left out.
    /// The report holds, per chromosome, the segments that stay, ordered by start, as rows and as
    /// columns; a cell marks two overlapping segments as "ICW" or "X" (not in common), and a pair in
    /// common whose segments do not overlap as "i".
    /// </remarks>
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

        private volatile bool cancelled;

        public CMATool()
        {
            ICWs = new List<CMA_ICW>();
            Matches = new Dictionary<string, CMA_Match>();
            Chromos = new List<CMA_Chromo>();
            Ancestors = new List<CL_Ancestor>();
            Options = new CMAOptions();
        }

        /// <summary>
        /// Stops a running WriteData before it writes anything.
        /// </summary>
        public void Cancel()
        {
            cancelled = true;
        }

        /// <summary>
        /// Reads an exported match file (MatchID,Name,SharedCM,TreeURL) into Matches, keeping the cM
        /// range. Returns an error text, or empty.
        /// </summary>
        public string ReadMatches(string path, string format)
        {
            List<string[]> rows;
            string err = ReadCsv(path, "match", out rows, "MatchID", "Name", "SharedCM", "TreeURL");
            if (err != string.Empty)
                return err;
            Matches = new Dictionary<string, CMA_Match>();
            foreach (string[] r in rows)
            {
                decimal cm = Number(r[2]);
                if (cm >= Options.mincM && cm <= Options.maxcM && !Matches.ContainsKey(r[0]))
                    Matches.Add(r[0], new CMA_Match { MatchID = r[0], Name = r[1], SharedCM = cm, TreeURL = r[3] });
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads an exported ICW file (MatchID,MatchName,ICWID,ICWName) into ICWs, keeping the pairs of
        /// two matches read. Returns an error text, or empty.
        /// </summary>
        public string ReadICWs(string path, string format)
        {
            List<string[]> rows;
            string err = ReadCsv(path, "ICW", out rows, "MatchID", "ICWID");
            if (err != string.Empty)
                return err;
            ICWs = rows.Where(r => Matches.ContainsKey(r[0]) && Matches.ContainsKey(r[1]))
                .Select(r => new CMA_ICW { MatchID = r[0], ICWID = r[1] }).ToList();
            return string.Empty;
        }

        /// <summary>
        /// Reads an exported chromosome file (MatchID,Name,Chromosome,Start,End,cM,SNPs) into Chromos,
        /// keeping the segments of the matches read. Returns an error text, or empty.
        /// </summary>
        public string ReadChromos(string path, string format)
        {
            List<string[]> rows;
            string err = ReadCsv(path, "chromosome", out rows, "MatchID", "Chromosome", "Start", "End", "cM", "SNPs");
            if (err != string.Empty)
                return err;
            Chromos = rows.Where(r => Matches.ContainsKey(r[0])).Select(r => new CMA_Chromo
            {
                KitID = r[0],
                Chromosome = r[1].ToUpperInvariant() == "X" ? 23 : (int)Number(r[1]),
                Start = (long)Number(r[2]),
                End = (long)Number(r[3]),
                cM = Number(r[4]),
                SNPS = (int)Number(r[5])
            }).ToList();
            return string.Empty;
        }

        /// <summary>
        /// Writes the report into folder and sets fileName to its path; after Cancel it writes nothing
        /// and leaves fileName as it was.
        /// </summary>
        public void WriteData(string name, string folder, ref string fileName)
        {
            Dictionary<string, List<string>> tags = MatchTags();
            HashSet<string> icw = new HashSet<string>(ICWs.SelectMany(i => new[] { i.MatchID + "|" + i.ICWID, i.ICWID + "|" + i.MatchID }));
            Dictionary<string, CMA_Match> matches = Matches.Values
                .Where(m => m.SharedCM >= Options.mincM && m.SharedCM <= Options.maxcM)
                .Where(m => Options.IncludeTags.Count == 0 || tags[m.MatchID].Any(t => Options.IncludeTags.Contains(t)))
                .Where(m => !tags[m.MatchID].Any(t => Options.ExcludeTags.Contains(t)))
                .ToDictionary(m => m.MatchID);
            List<int> chromosomes = Options.Chromosome > 0 ? new List<int> { Options.Chromosome } : Enumerable.Range(1, 23).ToList();

            StringBuilder html = new StringBuilder();
            html.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>CMA " + Html(name) + "</title><style>");
            html.AppendLine("table{border-collapse:collapse;font:12px sans-serif}td,th{border:1px solid #ccc;padding:2px 4px}");
            html.AppendLine(".icw{background:#7c7}.x{background:#fd6}.i{background:#def}.self{background:#999}</style></head><body>");
            html.AppendLine("<h1>Chromosome Matrix: " + Html(name) + "</h1>");
            html.AppendLine(string.Format(CultureInfo.InvariantCulture, "<p>Shared cM {0} to {1}, at least {2} SNPs{3}.</p>",
                Options.mincM, Options.maxcM, Options.minSNPs, Options.IncludeNonICW ? ", matches not in common included" : ""));
            bool any = false;

            for (int c = 0; c < chromosomes.Count; c++)
            {
                int chr = chromosomes[c];
                string label = chr == 23 ? "X" : chr.ToString();
                ProgressChanged?.Invoke(this, new ProgressEventArgs(c + 1, chromosomes.Count, "Chromosome " + label));

                List<CMA_Chromo> segs = Chromos.Where(s => s.Chromosome == chr && s.SNPS >= Options.minSNPs && matches.ContainsKey(s.KitID))
                    .OrderBy(s => s.Start).ThenBy(s => s.End).ToList();
                List<CMA_Chromo> kept = segs.Where(s => segs.Any(o => o.KitID != s.KitID && Overlap(s, o)
                    && (Options.IncludeNonICW || icw.Contains(s.KitID + "|" + o.KitID)))).ToList();
                if (kept.Count == 0)
                    continue;
                any = true;

                html.AppendLine("<h2>Chromosome " + label + "</h2><table><tr><th>#</th><th>Name</th><th>Shared cM</th><th>Start</th><th>End</th><th>cM</th><th>SNPs</th>");
                if (tags.Values.Any(t => t.Count > 0))
                    html.Append("<th>Tags</th>");
                if (Ancestors != null && Ancestors.Count > 0)
                    html.Append("<th>Ancestors</th>");
                for (int j = 0; j < kept.Count; j++)
                    html.Append("<th title=\"" + Html(matches[kept[j].KitID].Name) + "\">" + (j + 1) + "</th>");
                html.AppendLine("</tr>");

                for (int i = 0; i < kept.Count; i++)
                {
                    if (cancelled)
                    {
                        ProgressChanged?.Invoke(this, new ProgressEventArgs(0, 0, "Cancelled."));
                        return;
                    }
                    CMA_Chromo s = kept[i];
                    CMA_Match m = matches[s.KitID];
                    string url = string.IsNullOrEmpty(m.MatchURL) ? m.TreeURL : m.MatchURL;
                    html.Append(string.Format(CultureInfo.InvariantCulture, "<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3:N0}</td><td>{4:N0}</td><td>{5}</td><td>{6:N0}</td>",
                        i + 1, (string.IsNullOrEmpty(url) ? Html(m.Name) : "<a href=\"" + Html(url) + "\">" + Html(m.Name) + "</a>")
                        + (url != m.TreeURL && !string.IsNullOrEmpty(m.TreeURL) ? " (<a href=\"" + Html(m.TreeURL) + "\">tree</a>)" : ""), m.SharedCM, s.Start, s.End, s.cM, s.SNPS));
                    if (tags.Values.Any(t => t.Count > 0))
                        html.Append("<td>" + Html(string.Join(", ", tags[m.MatchID])) + "</td>");
                    if (Ancestors != null && Ancestors.Count > 0)
                        html.Append("<td>" + Html(string.Join(", ", Ancestors.Where(a => a.MatchID == m.MatchID && !string.IsNullOrWhiteSpace(a.Surname))
                            .Select(a => a.Surname.Trim()).Distinct().OrderBy(x => x))) + "</td>");
                    for (int j = 0; j < kept.Count; j++)
                    {
                        CMA_Chromo o = kept[j];
                        bool inCommon = icw.Contains(s.KitID + "|" + o.KitID);
                        if (o.KitID == s.KitID)
                            html.Append("<td class=\"self\"></td>");
                        else if (Overlap(s, o))
                            html.Append(inCommon ? "<td class=\"icw\">ICW</td>" : "<td class=\"x\">X</td>");
                        else
                            html.Append(inCommon ? "<td class=\"i\">i</td>" : "<td></td>");
                    }
                    html.AppendLine("</tr>");
                }
                html.AppendLine("</table>");
            }
            if (!any)
                html.AppendLine("<p>No overlapping segments found.</p>");
            html.AppendLine("</body></html>");

            if (cancelled)
            {
                ProgressChanged?.Invoke(this, new ProgressEventArgs(0, 0, "Cancelled."));
                return;
            }
            string file = Path.Combine(folder, "CMA_" + string.Concat((string.IsNullOrEmpty(name) ? "Report" : name)
                .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == ' ' ? '_' : ch)) + ".html");
            File.WriteAllText(file, html.ToString());
            fileName = file;
            ProgressChanged?.Invoke(this, new ProgressEventArgs(0, 0, "Report written to " + file));
        }

        private static bool Overlap(CMA_Chromo a, CMA_Chromo b)
        {
            return a.Start < b.End && b.Start < a.End;
        }

        /// <summary>
        /// The tags of each match, from TagInfo's Data rows (Kit2Identifier, TagText); none without it.
        /// </summary>
        private Dictionary<string, List<string>> MatchTags()
        {
            Dictionary<string, List<string>> tags = Matches.Keys.ToDictionary(k => k, k => new List<string>());
            JToken data = (TagInfo as JToken)?["Data"];
            if (data != null)
                foreach (JToken d in data)
                {
                    string match = (string)d["Kit2Identifier"];
                    if (match != null && tags.ContainsKey(match) && !tags[match].Contains((string)d["TagText"]))
                        tags[match].Add((string)d["TagText"]);
                }
            return tags;
        }

        /// <summary>
        /// Reads a CSV file with a header row; each row gives the named columns, in order.
        /// </summary>
        private static string ReadCsv(string path, string kind, out List<string[]> rows, params string[] columns)
        {
            rows = new List<string[]>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return "The " + kind + " file was not found.";
            string[] lines = File.ReadAllLines(path);
            List<string> header = lines.Length == 0 ? new List<string>() : Fields(lines[0]).Select(h => h.Trim()).ToList();
            int[] index = columns.Select(c => header.FindIndex(h => string.Equals(h, c, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (index.Contains(-1))
                return "The " + kind + " file has no " + columns[Array.IndexOf(index, -1)] + " column.";
            foreach (string line in lines.Skip(1).Where(l => l.Trim().Length > 0))
            {
                List<string> f = Fields(line);
                rows.Add(index.Select(i => i < f.Count ? f[i] : string.Empty).ToArray());
            }
            return string.Empty;
        }

        private static List<string> Fields(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (quoted && ch == '"' && i + 1 < line.Length && line[i + 1] == '"')
                    field.Append(line[++i]);
                else if (ch == '"')
                    quoted = !quoted;
                else if (ch == ',' && !quoted)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                    field.Append(ch);
            }
            fields.Add(field.ToString());
            return fields;
        }

        private static decimal Number(string s)
        {
            decimal d;
            decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            return d;
        }

        private static string Html(string s)
        {
            return WebUtility.HtmlEncode(s ?? string.Empty);
        }
    }
}
