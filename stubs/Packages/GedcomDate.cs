// Stands in for GeneGenie.Gedcom.GedcomDate: reads GEDCOM date text such as "ABT 12 JAN 1900" or "BET 1900 AND 1910".
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace GeneGenie.Gedcom
{
    public class GedcomDate
    {
        static readonly string[] Months = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
        static readonly string[] Prefixes = { "ABT", "ABOUT", "EST", "CAL", "BEF", "AFT", "FROM", "TO", "BET", "INT" };

        public DateTime? DateTime1 { get; private set; }
        public DateTime? DateTime2 { get; private set; }

        public void ParseDateString(string text)
        {
            DateTime1 = null;
            DateTime2 = null;
            if (string.IsNullOrWhiteSpace(text))
                return;

            var words = text.ToUpperInvariant().Replace('.', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (Prefixes.Contains(words[0]))
                words.RemoveAt(0);

            int split = words.FindIndex(w => w == "TO" || w == "AND");
            if (split >= 0)
            {
                DateTime1 = ParseDate(words.Take(split).ToArray());
                DateTime2 = ParseDate(words.Skip(split + 1).ToArray());
            }
            else
                DateTime1 = ParseDate(words.ToArray());

            // Not GEDCOM: an ISO date, maybe with time and zone, keeps only its date as written.
            if (DateTime1 == null && Regex.IsMatch(text, @"^\s*\d{4}-") && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
                DateTime1 = date.DateTime.Date;
        }

        static DateTime? ParseDate(string[] words)
        {
            int day = 1, month = 1;
            switch (words.Length)
            {
                case 1:
                    break;
                case 2:
                    month = Month(words[0]);
                    break;
                case 3:
                    month = Month(words[1]);
                    if (!int.TryParse(words[0], out day))
                        return null;
                    break;
                default:
                    return null;
            }

            if (month == 0 || !int.TryParse(words[words.Length - 1], out int year) || year < 1 || year > 9999
                || day < 1 || day > DateTime.DaysInMonth(year, month))
                return null;
            return new DateTime(year, month, day);
        }

        static int Month(string word)
        {
            return word.Length < 3 ? 0 : Array.IndexOf(Months, word.Substring(0, 3)) + 1;
        }
    }
}
