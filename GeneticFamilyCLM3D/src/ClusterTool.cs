using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DatabaseCore;
using Newtonsoft.Json.Linq;

namespace Genetic.Family.CLM3D
{
    /// <summary>
    /// Collins-Leeds clustering of a kit's matches by their shared (ICW) matches, written as an HTML report.
    /// The rule:
    /// 1. The matches are those within Options.mincM..maxcM, less those carrying an excluded tag. An ICW pair
    ///    counts when both of its ends are kept, in both directions.
    /// 2. The matches are ranked by SortBy: Match = shared cM, highest first; ICW = most shared matches first,
    ///    then shared cM.
    /// 3. In rank order, a match joins the cluster that holds most of its counted shared matches, if these are
    ///    at least half of that cluster's members (so the members of a cluster are in common with each other);
    ///    otherwise it starts a new cluster. Threshold Top5 counts only its 5 highest ranked shared matches,
    ///    TopCount all of them.
    /// 4. A match with no shared match, or left alone in its cluster, is an orphan: orphans are reported as one
    ///    last group only with IncludeOrphans. With IncludeTags, only the clusters (and orphans) holding a
    ///    match that carries one of those tags are reported.
    /// 5. ClusterSort orders the clusters: Kit = the cluster with the closest match to the kit first;
    ///    Ancestor = by the surname found most in the members' trees (clusters without one last);
    ///    BranchSize = most members first; Number = in the order they were formed.
    /// 6. WriteData writes the matches in cluster order as rows and columns, members by rank; a TagWeight
    ///    lifts tagged matches within their cluster (their rank key times 1.25, 1.5 or 2). A cell is marked
    ///    where two matches are in common, coloured by the cluster when both are in it, grey otherwise;
    ///    HighlightMidline marks the diagonal.
    /// </summary>
    public class ClusterTool
    {
        public List<CL_ICW> ICWs { get; set; }
        public Dictionary<string, CL_Match> Matches { get; set; }
        public List<CL_Ancestor> Ancestors { get; set; }
        public List<CMA_Chromo> Chromos { get; set; }

        public ClusterOptions Options { get; set; }

        /// <summary>
        /// Tag information per match from the local bridge (Kit/TagInfo: {Data:[{Kit2Identifier,TagText}]}), or null.
        /// </summary>
        public dynamic TagInfo { get; set; }

        /// <summary>
        /// Cancels FindClusters and WriteData, which then throw OperationCanceledException.
        /// </summary>
        public CancellationToken Cancellation { get; set; }

        public event EventHandler<ProgressEventArgs> ProgressChanged;

        private Dictionary<string, HashSet<string>> links;
        private Dictionary<string, List<string>> tags;
        private List<List<string>> clusters;
        private List<string> clusterNames;
        private List<string> orphans;

        public ClusterTool()
        {
            ICWs = new List<CL_ICW>();
            Matches = new Dictionary<string, CL_Match>();
            Ancestors = new List<CL_Ancestor>();
            Chromos = new List<CMA_Chromo>();
            Options = new ClusterOptions();
        }

        /// <summary>
        /// Reads a match report file ("Ancestry", "FTDNA" or "GEDmatch", as the gatherers write them: a header
        /// row naming at least MatchID, Name and SharedCM) into Matches, within the cM range. Returns an error
        /// text, or empty.
        /// </summary>
        public string ReadMatches(string path, string format)
        {
            List<string[]> rows = ReadCsv(path);
            if (rows == null) return "Cannot read the " + format + " match file '" + path + "'.";
            int id = Column(rows[0], "MatchID"), name = Column(rows[0], "Name"), cm = Column(rows[0], "SharedCM");
            if (id < 0 || name < 0 || cm < 0) return "This is not a " + format + " match file (MatchID, Name, SharedCM).";
            foreach (string[] r in rows.Skip(1))
            {
                decimal shared;
                if (!decimal.TryParse(Field(r, cm), NumberStyles.Number, CultureInfo.InvariantCulture, out shared)) continue;
                if (Field(r, id) == string.Empty || shared < Options.mincM || shared > Options.maxcM || Matches.ContainsKey(r[id])) continue;
                Matches.Add(r[id], new CL_Match
                {
                    MatchID = r[id], Name = Field(r, name), SharedCM = shared, Notes = Field(r, Column(rows[0], "Notes")),
                    TreeURL = Field(r, Column(rows[0], "TreeURL")), MatchURL = Field(r, Column(rows[0], "MatchURL")), TreePrivate = Field(r, Column(rows[0], "TreePrivate"))
                });
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads an ICW report file (columns MatchID and ICWID) into ICWs, the pairs of matches read by
        /// ReadMatches only. Returns an error text, or empty.
        /// </summary>
        public string ReadICWs(string path, string format)
        {
            List<string[]> rows = ReadCsv(path);
            if (rows == null) return "Cannot read the " + format + " ICW file '" + path + "'.";
            int id = Column(rows[0], "MatchID"), icw = Column(rows[0], "ICWID");
            if (id < 0 || icw < 0) return "This is not a " + format + " ICW file (MatchID, ICWID).";
            foreach (string[] r in rows.Skip(1))
            {
                if (Matches.ContainsKey(Field(r, id)) && Matches.ContainsKey(Field(r, icw)))
                    ICWs.Add(new CL_ICW { MatchID = r[id], ICWID = r[icw] });
            }
            return string.Empty;
        }

        public void FindClusters()
        {
            Cancellation.ThrowIfCancellationRequested();
            tags = ReadTags();
            var kept = Matches.Values.Where(m => m.SharedCM >= Options.mincM && m.SharedCM <= Options.maxcM && !Tagged(m.MatchID, Options.ExcludeTags)).ToDictionary(m => m.MatchID);
            links = kept.Keys.ToDictionary(k => k, k => new HashSet<string>());
            foreach (CL_ICW i in ICWs)
            {
                if (i.MatchID == i.ICWID || !links.ContainsKey(i.MatchID) || !links.ContainsKey(i.ICWID)) continue;
                links[i.MatchID].Add(i.ICWID);
                links[i.ICWID].Add(i.MatchID);
            }

            List<string> ranked = kept.Values.OrderByDescending(m => Key(m.MatchID)).ThenByDescending(m => m.SharedCM).ThenBy(m => m.MatchID).Select(m => m.MatchID).ToList();
            Dictionary<string, int> rank = ranked.Select((m, n) => new { m, n }).ToDictionary(x => x.m, x => x.n);
            var formed = new List<List<string>>();
            var clusterOf = new Dictionary<string, List<string>>();
            for (int n = 0; n < ranked.Count; n++)
            {
                Cancellation.ThrowIfCancellationRequested();
                string m = ranked[n];
                if (links[m].Count > 0)
                {
                    var counted = links[m].OrderBy(x => rank[x]).Take(Options.Threshold == InclusionThreshold.Top5 ? 5 : int.MaxValue);
                    var best = counted.Where(clusterOf.ContainsKey).GroupBy(x => clusterOf[x]).OrderByDescending(g => g.Count()).ThenBy(g => formed.IndexOf(g.Key)).FirstOrDefault();
                    List<string> c = best != null && best.Count() * 2 >= best.Key.Count ? best.Key : null;
                    if (c == null)
                    {
                        c = new List<string>();
                        formed.Add(c);
                    }
                    c.Add(m);
                    clusterOf[m] = c;
                }
                ProgressChanged?.Invoke(this, new ProgressEventArgs(n + 1, ranked.Count, "Clustering"));
            }

            bool wanted(string m) => Options.IncludeTags.Count == 0 || Tagged(m, Options.IncludeTags);
            clusters = formed.Where(c => c.Count > 1 && c.Any(wanted)).ToList();
            orphans = Options.IncludeOrphans ? ranked.Where(m => !formed.Any(c => c.Count > 1 && c.Contains(m)) && wanted(m)).ToList() : new List<string>();
            var surnames = clusters.ToDictionary(c => c, c => (Ancestors ?? new List<CL_Ancestor>()).Where(a => c.Contains(a.MatchID) && !string.IsNullOrWhiteSpace(a.Surname) && a.Surname != "Unknown")
                .GroupBy(a => a.Surname).OrderByDescending(g => g.Select(a => a.MatchID).Distinct().Count()).ThenBy(g => g.Key).Select(g => g.Key).FirstOrDefault());
            switch (Options.ClusterSort)
            {
                case ClusterSortOption.Kit:
                    clusters = clusters.OrderByDescending(c => c.Max(m => kept[m].SharedCM)).ToList();
                    break;
                case ClusterSortOption.Ancestor:
                    clusters = clusters.OrderBy(c => surnames[c] == null).ThenBy(c => surnames[c], StringComparer.OrdinalIgnoreCase).ToList();
                    break;
                case ClusterSortOption.BranchSize:
                    clusters = clusters.OrderByDescending(c => c.Count).ToList();
                    break;
            }
            clusterNames = clusters.Select(c => surnames[c]).ToList();
        }

        /// <summary>
        /// Writes the report into folder and sets fileName to its path.
        /// </summary>
        public void WriteData(string name, string folder, ref string fileName)
        {
            Cancellation.ThrowIfCancellationRequested();
            double weight = Options.TagWeight == TagWeightOption.Light ? 1.25 : Options.TagWeight == TagWeightOption.Moderate ? 1.5 : Options.TagWeight == TagWeightOption.Heavy ? 2 : 1;
            var groups = clusters.Select(c => c.OrderByDescending(m => Key(m) * (tags.ContainsKey(m) ? weight : 1)).ThenByDescending(m => Matches[m].SharedCM).ToList()).ToList();
            if (orphans.Count > 0) groups.Add(orphans);
            var rows = groups.SelectMany((g, n) => g.Select(m => new { m, n })).ToList();
            bool ancestors = Ancestors != null && Ancestors.Count > 0, segments = Chromos != null && Chromos.Count > 0;

            var h = new StringBuilder();
            h.AppendLine("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>CLM3D " + Html(name) + "</title>");
            h.AppendLine("<style>body{font-family:sans-serif;font-size:12px} table{border-collapse:collapse} td,th{border:1px solid #ddd;padding:2px 4px;white-space:nowrap} td.c{width:12px;padding:0} td.mid{background:#333} th.n{writing-mode:vertical-rl}</style></head><body>");
            h.AppendLine("<h1>Collins-Leeds Method 3D: " + Html(name) + "</h1>");
            h.AppendLine("<p>" + rows.Count + " matches from " + Options.mincM + " to " + Options.maxcM + " cM in " + clusters.Count + " clusters; sorted by " + Options.SortBy + ", threshold " + Options.Threshold + ", clusters by " + Options.ClusterSort + ".</p>");
            h.Append("<table><tr><th>#</th><th>Cluster</th><th>Name</th><th>Shared cM</th><th>Tree</th><th>Match</th>");
            if (tags.Count > 0) h.Append("<th>Tags</th>");
            if (ancestors) h.Append("<th>Ancestors</th>");
            if (segments) h.Append("<th>Segments</th>");
            for (int i = 0; i < rows.Count; i++) h.Append("<th class=\"n\">" + (i + 1) + "</th>");
            h.AppendLine("</tr>");
            for (int i = 0; i < rows.Count; i++)
            {
                Cancellation.ThrowIfCancellationRequested();
                CL_Match m = Matches[rows[i].m];
                string cluster = rows[i].n < clusters.Count ? (rows[i].n + 1) + (clusterNames[rows[i].n] == null ? "" : " " + Html(clusterNames[rows[i].n])) : "-";
                h.Append("<tr><td>" + (i + 1) + "</td><td style=\"background:" + Colour(rows[i].n) + "\">" + cluster + "</td><td>" + Html(m.Name) + "</td><td>" + m.SharedCM.ToString(CultureInfo.InvariantCulture) + "</td>");
                h.Append("<td>" + Link(m.TreeURL, "Tree") + (m.TreePrivate == "1" || string.Equals(m.TreePrivate, "true", StringComparison.OrdinalIgnoreCase) ? " (private)" : "") + "</td><td>" + Link(m.MatchURL, "Match") + "</td>");
                if (tags.Count > 0) h.Append("<td>" + Html(string.Join(", ", tags.GetValueOrDefault(m.MatchID) ?? new List<string>())) + "</td>");
                if (ancestors) h.Append("<td>" + Html(string.Join("; ", Ancestors.Where(a => a.MatchID == m.MatchID).Select(a => (a.Given + " " + a.Surname).Trim() + Years(a)))) + "</td>");
                if (segments) h.Append("<td>" + Html(string.Join("; ", Chromos.Where(c => c.KitID == m.MatchID).OrderBy(c => c.Chromosome).ThenBy(c => c.Start)
                    .Select(c => (c.Chromosome == 23 ? "X" : c.Chromosome.ToString()) + ":" + c.Start.ToString("N0", CultureInfo.InvariantCulture) + "-" + c.End.ToString("N0", CultureInfo.InvariantCulture) + " " + c.cM.ToString(CultureInfo.InvariantCulture) + " cM"))) + "</td>");
                for (int j = 0; j < rows.Count; j++)
                {
                    if (i == j) h.Append(Options.HighlightMidline ? "<td class=\"c mid\"></td>" : "<td class=\"c\"></td>");
                    else if (links[m.MatchID].Contains(rows[j].m)) h.Append("<td class=\"c\" style=\"background:" + (rows[i].n == rows[j].n && rows[i].n < clusters.Count ? Colour(rows[i].n) : "#bbb") + "\"></td>");
                    else h.Append("<td class=\"c\"></td>");
                }
                h.AppendLine("</tr>");
                ProgressChanged?.Invoke(this, new ProgressEventArgs(i + 1, rows.Count, "Writing"));
            }
            h.AppendLine("</table></body></html>");

            Directory.CreateDirectory(folder);
            fileName = Path.Combine(folder, string.Join("_", (name + " CLM3D.html").Split(Path.GetInvalidFileNameChars())).Replace(' ', '_'));
            File.WriteAllText(fileName, h.ToString());
            ProgressChanged?.Invoke(this, new ProgressEventArgs(0, 0, "Report written: " + fileName));
        }

        // The rank key of SortBy: the number of shared matches for ICW, else the shared cM.
        private double Key(string m)
        {
            return Options.SortBy == SortOption.ICW ? links[m].Count : (double)Matches[m].SharedCM;
        }

        private bool Tagged(string m, List<string> names)
        {
            return tags.ContainsKey(m) && tags[m].Any(names.Contains);
        }

        private Dictionary<string, List<string>> ReadTags()
        {
            var r = new Dictionary<string, List<string>>();
            JArray data = (TagInfo as JToken)?["Data"] as JArray;
            if (data == null) return r;
            foreach (JToken t in data)
            {
                string m = (string)t["Kit2Identifier"], text = (string)t["TagText"];
                if (m == null || text == null) continue;
                if (!r.ContainsKey(m)) r[m] = new List<string>();
                if (!r[m].Contains(text)) r[m].Add(text);
            }
            return r;
        }

        // Rows of a CSV file, the header first; null if it cannot be read or is empty. A file name that differs
        // only in case is found too (the sites write "_icw" and "_ICW", and macOS names ignore case).
        private static List<string[]> ReadCsv(string path)
        {
            try
            {
                if (!File.Exists(path))
                    path = Directory.GetFiles(Path.GetDirectoryName(path)).FirstOrDefault(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase)) ?? path;
                List<string[]> rows = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).Select(Split).ToList();
                return rows.Count > 0 ? rows : null;
            }
            catch
            {
                return null;
            }
        }

        // One CSV line: fields split by commas, a quoted field may hold commas and doubled quotes.
        private static string[] Split(string line)
        {
            var fields = new List<string>();
            var f = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"') { f.Append(c); i++; }
                else if (c == '"') quoted = !quoted;
                else if (c == ',' && !quoted) { fields.Add(f.ToString().Trim()); f.Clear(); }
                else f.Append(c);
            }
            fields.Add(f.ToString().Trim());
            return fields.ToArray();
        }

        private static int Column(string[] header, string name)
        {
            return Array.FindIndex(header, h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase));
        }

        private static string Field(string[] row, int column)
        {
            return column >= 0 && column < row.Length ? row[column] : string.Empty;
        }

        private string Colour(int cluster)
        {
            return cluster < clusters.Count ? "hsl(" + (cluster * 47 % 360) + ",70%,70%)" : "#fff";
        }

        private static string Html(string s)
        {
            return WebUtility.HtmlEncode(s ?? string.Empty);
        }

        private static string Link(string url, string text)
        {
            if (string.IsNullOrEmpty(url)) return string.Empty;
            return url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "<a href=\"" + Html(url) + "\">" + text + "</a>" : Html(url);
        }

        private static string Years(CL_Ancestor a)
        {
            string b = Regex.Match(a.BirthDate ?? "", @"\d{4}").Value, d = Regex.Match(a.DeathDate ?? "", @"\d{4}").Value;
            return b == "" && d == "" ? "" : " (" + b + "-" + d + ")";
        }
    }
}
