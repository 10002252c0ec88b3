/*
 * Filters the rows of a Syncfusion SfDataGrid view in two ways at once. One is a single search
 * text matched against a chosen column, or under "All Columns" against the known fields of each
 * row type. The other is a dictionary of per-field text and From/To range filters. Setting
 * FilterText or calling the OnFilters*Changed handlers updates this shared state and reinstalls a
 * predicate on DataGrid.View, and a row passes only if both FilterRecords and FiltersRecords
 * accept it. SetDataGrid must run before any filter change, since both refresh paths read
 * DataGrid.View.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RalvoVo.Views;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using DatabaseCore;

namespace RalvoVo.ViewModels
{
    public partial class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Raises PropertyChanged for the given name; when the argument is omitted,
        /// CallerMemberName supplies the calling member's name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers the event is null and the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Per-field filter values keyed by field name, with "From" and "To" suffixes for range
        /// bounds; GetFilter reads a missing key or a null value as empty, which FiltersRecords
        /// treats as no filter for that field.
        /// </summary>
        public Dictionary<string, string> FilterTexts { get => filterTexts; set => filterTexts = value; }
        /// <summary>
        /// The single search text used by FilterRecords. Setting it reinstalls the grid filter and
        /// refreshes the view before notifying, so it must not be set before SetDataGrid has stored
        /// a grid. A null value reaching FilterRecords would fail on ToLower, which
        /// OnFilterTextChanged avoids by mapping null to empty.
        /// </summary>
        public string FilterText
        {
            get => filterText;
            set
            {
                filterText = value;
                OnFilterChanged();
                OnPropertyChanged("FilterText");
            }
        }
        /// <summary>
        /// The comparison used when a single column is chosen: "Contains" (string path only),
        /// "Equals" or "NotEquals"; any other value makes every row fail. Setting it does not
        /// refresh the grid, so it takes effect on the next filter change.
        /// </summary>
        public string SelectedCondition { get => selectedCondition; set => selectedCondition = value; }
        /// <summary>
        /// Either "All Columns", which switches both filters to per-type field checks, or the name
        /// of a row property looked up by reflection. Setting it does not refresh the grid.
        /// </summary>
        public string SelectedColumn { get => selectedColumn; set => selectedColumn = value; }

        /// <summary>
        /// Compares one row property, named by option, with FilterText case-insensitively. option
        /// must be a public property of the row's runtime type, since the PropertyInfo is used
        /// without a check. A null value reads as empty text.
        /// </summary>
        private bool MakeStringFilter<T>(T o, string option, string condition)
        {
            PropertyInfo propertyInfo = o.GetType().GetProperty(option);
            var value = propertyInfo.GetValue(o, null) ?? "";
            value = value.ToString().ToLower();

            // Both sides are lowercased, so "SMITH" matches a value "Smith" under Equals, and
            // "mit" matches it under Contains.
            var searchText = FilterText.ToLower();

            var methods = typeof(string).GetMethods();

            if (methods.Length > 0)
            {
                // "Contains" is looked up by name and string argument and invoked through reflection with
                // the lowercased search text.
                var method = typeof(string).GetMethod(condition, new[] { typeof(string) });
                // Only "Contains" goes through the reflected method; for "Equals" and "NotEquals"
                // the method found is left unused.
                if (condition == "Contains")
                {
                    var result = (bool)(method.Invoke(value, new object[] { searchText }));
                    return result;
                }
                else
                {
                    // Equal lowercased strings give Equals true and NotEquals false, and unequal
                    // ones give NotEquals true. Any other condition, and Equals on unequal text,
                    // ends at the false below.
                    if (value.ToString() == searchText)
                    {
                        var result = string.Equals(value.ToString(), searchText);
                        if (condition == "Equals") return result;
                        if (condition == "NotEquals") return !result;
                    }
                    else if (condition == "NotEquals"){
                        return true;
                    }

                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Compares one row property, named by option, with FilterText as numbers. A value that is
        /// null or does not parse as a double skips the switch and fails the row, as does any
        /// condition other than "Equals" or "NotEquals".
        /// </summary>
        private bool MakeNumericFilter<T>(T o, string option, string condition)
        {
            PropertyInfo propertyInfo = o.GetType().GetProperty(option);
            var value = propertyInfo.GetValue(o, null);
            bool parsed = double.TryParse(value?.ToString(), out double tResult);
            if (parsed)
            switch (condition)
            {
                case "Equals":
                    try
                    {
                        // Equals needs the value's text to match FilterText exactly before the
                        // numeric check runs, so a value 5 does not match the text "5.0", even
                        // though both convert to 5.
                        if (value.ToString() == FilterText)
                        {
                            if (System.Convert.ToDouble(value) == System.Convert.ToDouble(FilterText)) return true;
                        }
                    }catch (Exception ex) { Console.WriteLine(ex); }
                    break;
                case "NotEquals":
                    try
                    {
                        // NotEquals compares the converted numbers only; if a conversion throws,
                        // the catch keeps the row.
                        if (System.Convert.ToDouble(FilterText) != System.Convert.ToDouble(value)) return true;
                    }
                    catch (Exception ex) { Console.WriteLine(ex); return true; } 
                    break;
            }
            // Also reached when Equals finds no match.
            return false;
        }
        /// <summary>
        /// Collects the grid columns whose mapping names match the given names into
        /// HiddenSearchField, creating the list on first use. Names with no matching column are
        /// skipped, and a later call appends without removing duplicates. DataGrid must already be
        /// set.
        /// </summary>
        public void HideSearchFields(List<string> columns)
        {
            if (HiddenSearchField == null)
            {
                HiddenSearchField = new List<GridColumn>();
            }

            foreach (var column in columns)
            {
                GridColumn hColumn = null;
                // Both names are lowercased, so "surname" finds a column mapped as "Surname".
                hColumn = DataGrid.Columns.FirstOrDefault(c => c.MappingName.ToLower().Equals(column.ToLower()));

                if (hColumn != null)
                {
                    HiddenSearchField.Add(hColumn);
                }
            }
        }
        /// <summary>
        /// Only stores the reference; it does not subscribe to any of the bar's events.
        /// </summary>
        public void SetSearchBar(SearchBar searchbar)
        {
            SearchBar = searchbar;
        }

        /// <summary>
        /// Binds the view model to a grid, and must be called before FilterText or any filter
        /// handler is used. The grid is stored first because HideSearchFields reads
        /// DataGrid.Columns. A FilterSearchViewPage is then built with this view model and the
        /// optional search list, replacing any earlier one.
        /// </summary>
        public void SetDataGrid(SfDataGrid dataGrid, List<string> hideSearchColumns = null, List<FilterSearch> searches = null)
        {
            DataGrid = dataGrid;

            if (hideSearchColumns != null)
            {
                HideSearchFields(hideSearchColumns);
            }
            FilterSearch = new FilterSearchViewPage(this, searches);
        }

        /// <summary>
        /// Decides whether one row passes the single search text. Empty text passes every non-null
        /// row. Numeric text with a chosen column goes to MakeNumericFilter, other text with a
        /// chosen column goes to MakeStringFilter, and "All Columns" searches the row's known
        /// fields by type.
        /// </summary>
        public bool FilterRecords(object obj)
        {
            // Only whether FilterText parses as a double matters here: "12" takes the numeric path
            // for a chosen column, and "12a" takes the string path.
            bool parsed = double.TryParse(FilterText, out double tResult);
            // A null row falls through and is filtered out.

            if (obj != null && FilterText == string.Empty)
            {
                return true;
            }

            if (obj != null)
            {

                // Numeric text takes this path even for a text column, which then matches only
                // values that themselves parse as numbers.
                if (parsed && SelectedColumn != "All Columns")
                {
                    var result = MakeNumericFilter(obj, SelectedColumn, SelectedCondition);
                    return result;
                }
                else if (SelectedColumn == "All Columns")
                {
                    // Under "All Columns" a row passes if any listed field contains the lowercased
                    // text. A null text field counts as no match, and numbers are compared as
                    // text, so TreeCount 125 matches "12". A DGIndividual matches on its given
                    // name, surname, birth date and death date joined with spaces, so "john smith"
                    // can match across two fields. Row types not listed here fail.
                    if (obj is KSKit)
                    {
                        var kit = obj as KSKit;
                        // Each clause is true when that field does not match; the row is rejected
                        // only when all of them hold.
                        if ((kit.KitName == null || !kit.KitName.ToString().ToLower().Contains(FilterText.ToLower())) &&
                            (kit.Company == null || !kit.Company.ToString().ToLower().Contains(FilterText.ToLower())) &&
                            !kit.SurnameCount.ToString().Contains(FilterText.ToLower()) &&
                            !kit.TreeCount.ToString().Contains(FilterText.ToLower()))
                            return false;
                        return true;
                    }
                    else if (obj is KSSurname)
                    {
                        var surname = obj as KSSurname;
                        if ((surname.Surname == null || !surname.Surname.ToLower().Contains(FilterText.ToLower())) &&
                            !surname.TreeCount.ToString().Contains(FilterText.ToLower()) &&
                            (surname.Surname == null || !surname.Surname.Contains(FilterText.ToLower())))
                            return false;
                        return true;
                    }
                    else if (obj is KSName)
                    {
                        var name = obj as KSName;
                        if ((name.Name == null || !name.Name.ToLower().Contains(FilterText.ToLower())) &&
                            (name.BirthDate == null || !name.BirthDate.ToLower().Contains(FilterText.ToLower())) &&
                            (name.DeathDate == null || !name.DeathDate.ToLower().Contains(FilterText.ToLower())) &&
                            (name.BirthPlace == null || !name.BirthPlace.ToLower().Contains(FilterText.ToLower())) &&
                            (name.DeathPlace == null || !name.DeathPlace.ToLower().Contains(FilterText.ToLower())) &&
                            (name.Surname == null || !name.Surname.ToLower().Contains(FilterText.ToLower())) &&
                            !name.TreeCount.ToString().Contains(FilterText.ToLower()))
                            return false;
                        return true;
                    }
                    else if (obj is KSTree)
                    {
                        var tree = obj as KSTree;
                        if ((tree.MatchName == null || !tree.MatchName.ToLower().Contains(FilterText.ToLower())) &&
                            (tree.TreeName == null || !tree.TreeName.ToLower().Contains(FilterText.ToLower())) &&
                            !tree.NodeCount.ToString().Contains(FilterText.ToLower()) &&
                            !tree.cM.ToString().Contains(FilterText.ToLower()))
                            return false;
                        return true;
                    }
                    else if (obj is KSMatch)
                    {
                        var match = obj as KSMatch;
                        // Tags are joined with "|" before the search, so the text can match one
                        // tag or span two adjoining tags such as "a|b".
                        if ((match.Name == null || !match.Name.ToLower().Contains(FilterText.ToLower())) &&
                            (match.ActualRelationship == null || !match.ActualRelationship.ToLower().Contains(FilterText.ToLower())) &&
                            (match.CalculatedRelationship == null || !match.CalculatedRelationship.ToLower().Contains(FilterText.ToLower())) &&
                            (match.CompanyRelationship == null || !match.CompanyRelationship.ToLower().Contains(FilterText.ToLower())) &&
                            (match.Contact == null || !match.Contact.ToLower().Contains(FilterText.ToLower())) &&
                            (match.FamilyTree == null || !match.FamilyTree.ToLower().Contains(FilterText.ToLower())) &&
                            (match.Notes == null || !match.Notes.ToLower().Contains(FilterText.ToLower())) &&
                            (match.Tags == null || !string.Join("|", match.Tags).ToLower().Contains(FilterText.ToLower())) &&
                            !match.SharedCM.ToString().Contains(FilterText.ToLower()) &&
                            !match.NumberOfSegments.ToString().Contains(FilterText.ToLower()) &&
                            !match.LargestCM.ToString().Contains(FilterText.ToLower()))
                            return false;
                        return true;
                    }
                    else if (obj is DGIndividual ind)
                        return (ind.given + " " + ind.surname + " " + ind.birthdate + " " + ind.deathdate).ToLower().Contains(FilterText.ToLower());
                }
                else
                {
                    // A chosen column with non-numeric text compares that property as a string.
                    var result = MakeStringFilter(obj, SelectedColumn, SelectedCondition);
                    return result;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether one row passes the per-field filters in FilterTexts. A null or empty
        /// dictionary passes every non-null row. Under "All Columns" each non-empty filter for the
        /// row's type must hold. With a chosen column, the single search text is applied exactly as
        /// in FilterRecords, so the per-field filters take effect only while "All Columns" is
        /// selected.
        /// </summary>
        public bool FiltersRecords(object obj)
        {
            bool parsed = double.TryParse(FilterText, out double tResult);

            if (obj != null && (FilterTexts == null || FilterTexts.Count == 0))
            {
                return true;
            }

            if (obj != null)
            {
                if (parsed && SelectedColumn != "All Columns")
                {
                    var result = MakeNumericFilter(obj, SelectedColumn, SelectedCondition);
                    return result;
                }
                else if (SelectedColumn == "All Columns")
                {
                    // Each range reads a From key and a To key. An empty bound defaults to 0 or
                    // the type's maximum, and a range with both bounds empty is skipped. A value
                    // passes when value >= from and either value <= to or to < from, so from 10
                    // and to 5 keeps every value of 10 and up. A DGIndividual is checked through
                    // reflection on the keys given, surname, birthdate and deathdate, which must
                    // be property names of that type.
                    if (obj is KSKit)
                    {
                        var kit = obj as KSKit;
                        string kitName = GetFilter("KitName");
                        string company = GetFilter("Company");
                        string surnameCountFrom = GetFilter("SurnameCountFrom");
                        string surnameCountTo = GetFilter("SurnameCountTo");
                        bool scf = string.IsNullOrEmpty(surnameCountFrom);
                        bool sct = string.IsNullOrEmpty(surnameCountTo);
                        // A bound that does not parse reads as 0 through TextToInt, so "abc" as a
                        // From bound sets no lower limit on non-negative counts.
                        int sfrom = scf ? 0 : TextToInt(surnameCountFrom);
                        int sto = sct ? int.MaxValue : TextToInt(surnameCountTo);
                        string ancestorCountFrom = GetFilter("AncestorCountFrom");
                        string ancestorCountTo = GetFilter("AncestorCountTo");
                        bool acf = string.IsNullOrEmpty(ancestorCountFrom);
                        bool act = string.IsNullOrEmpty(ancestorCountTo);
                        int afrom = acf ? 0 : TextToInt(ancestorCountFrom);
                        int ato = act ? int.MaxValue : TextToInt(ancestorCountTo);
                        string treeCountFrom = GetFilter("TreeCountFrom");
                        string treeCountTo = GetFilter("TreeCountTo");
                        bool tcf = string.IsNullOrEmpty(treeCountFrom);
                        bool tct = string.IsNullOrEmpty(treeCountTo);
                        int tfrom = tcf ? 0 : TextToInt(treeCountFrom);
                        int tto = tct ? int.MaxValue : TextToInt(treeCountTo);

                        // Text filters must be contained case-insensitively, and a null field
                        // fails any non-empty text filter. A kit failing any of the five
                        // conditions falls through to the false at the end.
                        if ((string.IsNullOrEmpty(kitName) || (kit.KitName != null && kit.KitName.ToString().ToLower().Contains(kitName.ToLower()))) &&
                        (string.IsNullOrEmpty(company) || (kit.Company != null && kit.Company.ToString().ToLower().Contains(company.ToLower()))) &&
                        ((scf && sct) || (kit.SurnameCount >= sfrom && (kit.SurnameCount <= sto || sto < sfrom))) &&
                        ((acf && act) || (kit.AncestorCount >= afrom && (kit.AncestorCount <= ato || ato < afrom))) &&
                        ((tcf && tct) || (kit.TreeCount >= tfrom && (kit.TreeCount <= tto || tto < tfrom))))
                            return true;

                    }
                    else if (obj is KSSurname)
                    {
                        var surname = obj as KSSurname;
                        string surname1 = GetFilter("Surname");
                        string treeCountFrom = GetFilter("TreeCountFrom");
                        string treeCountTo = GetFilter("TreeCountTo");
                        bool tcf = string.IsNullOrEmpty(treeCountFrom);
                        bool tct = string.IsNullOrEmpty(treeCountTo);
                        int tfrom = tcf ? 0 : TextToInt(treeCountFrom);
                        int tto = tct ? int.MaxValue : TextToInt(treeCountTo);
                        string nameCountFrom = GetFilter("NameCountFrom");
                        string nameCountTo = GetFilter("NameCountTo");
                        bool ncf = string.IsNullOrEmpty(nameCountFrom);
                        bool nct = string.IsNullOrEmpty(nameCountTo);
                        int nfrom = ncf ? 0 : TextToInt(nameCountFrom);
                        int nto = nct ? int.MaxValue : TextToInt(nameCountTo);

                        if ((string.IsNullOrEmpty(surname1) || (surname.Surname != null && surname.Surname.ToLower().Contains(surname1.ToLower()))) &&
                            ((ncf && nct) || (surname.NameCount >= nfrom && (surname.NameCount <= nto || nto < nfrom))) &&
                            ((tcf && tct) || (surname.TreeCount >= tfrom && (surname.TreeCount <= tto || tto < tfrom))))
                            return true;
                    }
                    else if (obj is KSName)
                    {
                        var name = obj as KSName;
                        string name1 = GetFilter("Name");
                        string birthPlace = GetFilter("BirthPlace");
                        string deathPlace = GetFilter("DeathPlace");
                        string surname = GetFilter("Surname");
                        string treeCountFrom = GetFilter("TreeCountFrom");
                        string treeCountTo = GetFilter("TreeCountTo");
                        bool tcf = string.IsNullOrEmpty(treeCountFrom);
                        bool tct = string.IsNullOrEmpty(treeCountTo);
                        int tfrom = tcf ? 0 : TextToInt(treeCountFrom);
                        int tto = tct ? int.MaxValue : TextToInt(treeCountTo);
                        string birthDateFrom = GetFilter("BirthDateFrom");
                        string birthDateTo = GetFilter("BirthDateTo");
                        bool bdf = string.IsNullOrEmpty(birthDateFrom);
                        bool bdt = string.IsNullOrEmpty(birthDateTo);
                        // Date bounds are compared as whole years, such as "1850"; text with
                        // separators, such as "5/3/1890", does not parse and gives 0.
                        int bfrom = bdf ? 0 : TextToInt(birthDateFrom);
                        int bto = bdt ? int.MaxValue : TextToInt(birthDateTo);
                        string deathDateFrom = GetFilter("DeathDateFrom");
                        string deathDateTo = GetFilter("DeathDateTo");
                        bool ddf = string.IsNullOrEmpty(deathDateFrom);
                        bool ddt = string.IsNullOrEmpty(deathDateTo);
                        int dfrom = ddf ? 0 : TextToInt(deathDateFrom);
                        int dto = ddt ? int.MaxValue : TextToInt(deathDateTo);

                        int bdo = 0;
                        int ddo = 0;

                        // The year is taken from the first four characters, so "1875-03-02" gives
                        // 1875, while "12/03/1875" fails to parse and leaves 0. A null or shorter
                        // date also stays 0, which fails any From bound above 0.
                        if (name.BirthDate != null && name.BirthDate.Length > 3) int.TryParse(name.BirthDate.Substring(0, 4), out bdo);
                        if (name.DeathDate != null && name.DeathDate.Length > 3) int.TryParse(name.DeathDate.Substring(0, 4), out ddo);

                        if (
                            (string.IsNullOrEmpty(name1) || (name.Name != null && name.Name.ToLower().Contains(name1.ToLower()))) &&
                            (string.IsNullOrEmpty(birthPlace) || (name.BirthPlace != null && name.BirthPlace.ToLower().Contains(birthPlace.ToLower()))) &&
                            (string.IsNullOrEmpty(deathPlace) || (name.DeathPlace != null && name.DeathPlace.ToLower().Contains(deathPlace.ToLower()))) &&
                            (string.IsNullOrEmpty(surname) || (name.Surname != null && name.Surname.ToLower().Contains(surname.ToLower()))) &&
                            ((bdf && bdt) || (bdo >= bfrom && (bdo <= bto || bto < bfrom))) &&
                            ((ddf && ddt) || (ddo >= dfrom && (ddo <= dto || dto < dfrom))) &&
                            ((tcf && tct) || (name.TreeCount >= tfrom && (name.TreeCount <= tto || tto < tfrom))))

                            return true;
                    }
                    else if (obj is KSTree)
                    {
                        var tree = obj as KSTree;
                        string matchName = GetFilter("MatchName");
                        string treeName = GetFilter("TreeName");
                        string treeLink = GetFilter("TreeLink");
                        string matchLink = GetFilter("MatchLink");
                        string nodeCountFrom = GetFilter("NodeCountFrom");
                        string nodeCountTo = GetFilter("NodeCountTo");
                        bool ncf = string.IsNullOrEmpty(nodeCountFrom);
                        bool nct = string.IsNullOrEmpty(nodeCountTo);
                        int nfrom = ncf ? 0 : TextToInt(nodeCountFrom);
                        int nto = nct ? int.MaxValue : TextToInt(nodeCountTo);
                        string cmFrom = GetFilter("cMFrom");
                        string cmTo = GetFilter("cMTo");
                        bool cmf = string.IsNullOrEmpty(cmFrom);
                        bool cmt = string.IsNullOrEmpty(cmTo);
                        // cM bounds are decimal, so "7.5" keeps its fraction here.
                        decimal cfrom = cmf ? 0 : TextToDecimal(cmFrom);
                        decimal cto = cmt ? decimal.MaxValue : TextToDecimal(cmTo);



                        // NodeCount is held as text; text that is not an integer counts as 0 for
                        // the node range.
                        int.TryParse(tree.NodeCount, out int nodeCount);

                        if ((string.IsNullOrEmpty(matchName) || (tree.MatchName != null && tree.MatchName.ToLower().Contains(matchName.ToLower()))) &&
                            (string.IsNullOrEmpty(treeName) || (tree.TreeName != null && tree.TreeName.ToLower().Contains(treeName.ToLower()))) &&
                            (string.IsNullOrEmpty(treeLink) || (tree.TreeLink != null && tree.TreeLink.ToLower().Contains(treeLink.ToLower()))) &&
                            (string.IsNullOrEmpty(matchLink) || (tree.MatchLink != null && tree.MatchLink.ToLower().Contains(matchLink.ToLower()))) &&
                            ((ncf && nct) || (nodeCount >= nfrom && (nodeCount <= nto || nto < nfrom))) &&
                            ((cmf && cmt) || (tree.cM >= cfrom && (tree.cM <= cto || cto < cfrom))))
                            return true;
                    }

                    else if (obj is KSMatch)
                    {
                        // Eight text filters and three ranges must all hold; a match that fails
                        // any of them falls through to the false at the end.
                        var match = obj as KSMatch;
                        string actualRelationship = GetFilter("ActualRelationship");
                        string calculatedRelationship = GetFilter("CalculatedRelationship");
                        string companyRelationship = GetFilter("CompanyRelationship");
                        string contact = GetFilter("Contact");
                        string familyTree = GetFilter("FamilyTree");
                        string name = GetFilter("Name");
                        string notes = GetFilter("Notes");
                        string tags = GetFilter("Tags");
                        string sharedCmFrom = GetFilter("SharedCMFrom");
                        string sharedCmTo = GetFilter("SharedCMTo");
                        bool scmf = string.IsNullOrEmpty(sharedCmFrom);
                        bool scmt = string.IsNullOrEmpty(sharedCmTo);
                        // SharedCM and LargestCM bounds are decimal; segment bounds go through
                        // TextToInt, where text with a fraction or a non-digit reads as 0.
                        decimal sfrom = scmf ? 0 : TextToDecimal(sharedCmFrom);
                        decimal sto = scmt ? decimal.MaxValue : TextToDecimal(sharedCmTo);
                        string largestFrom = GetFilter("LargestCMFrom");
                        string largestTo = GetFilter("LargestCMTo");
                        bool lcmf = string.IsNullOrEmpty(largestFrom);
                        bool lcmt = string.IsNullOrEmpty(largestTo);
                        decimal lfrom = lcmf ? 0 : TextToDecimal(largestFrom);
                        decimal lto = lcmt ? decimal.MaxValue : TextToDecimal(largestTo);
                        string segmentFrom = GetFilter("NumberOfSegmentsFrom");
                        string segmentTo = GetFilter("NumberOfSegmentsTo");
                        bool sf = string.IsNullOrEmpty(segmentFrom);
                        bool st = string.IsNullOrEmpty(segmentTo);
                        int segfrom = sf ? 0 : TextToInt(segmentFrom);
                        int segto = st ? int.MaxValue : TextToInt(segmentTo);


                        if ((string.IsNullOrEmpty(actualRelationship) || (match.ActualRelationship != null && match.ActualRelationship.ToLower().Contains(actualRelationship.ToLower()))) &&
                            (string.IsNullOrEmpty(calculatedRelationship) || (match.CalculatedRelationship != null && match.CalculatedRelationship.ToLower().Contains(calculatedRelationship.ToLower()))) &&
                            (string.IsNullOrEmpty(companyRelationship) || (match.CompanyRelationship != null && match.CompanyRelationship.ToLower().Contains(companyRelationship.ToLower()))) &&
                            (string.IsNullOrEmpty(contact) || (match.Contact != null && match.Contact.ToLower().Contains(contact.ToLower()))) &&
                            (string.IsNullOrEmpty(familyTree) || (match.FamilyTree != null && match.FamilyTree.ToLower().Contains(familyTree.ToLower()))) &&
                            (string.IsNullOrEmpty(name) || (match.Name != null && match.Name.ToLower().Contains(name.ToLower()))) &&
                            (string.IsNullOrEmpty(notes) || (match.Notes != null && match.Notes.ToLower().Contains(notes.ToLower()))) &&
                            (string.IsNullOrEmpty(tags) || (match.Tags != null && string.Join("|", match.Tags).ToLower().Contains(tags.ToLower()))) &&
                            ((lcmf && lcmt) || (match.LargestCM >= lfrom && (match.LargestCM <= lto || lto < lfrom))) &&
                            ((sf && st) || (match.NumberOfSegments >= segfrom && (match.NumberOfSegments <= segto || segto < segfrom))) &&
                            ((scmf && scmt) || (match.SharedCM >= sfrom && (match.SharedCM <= sto || sto < sfrom))))
                            return true;
                    }
                    else if (obj is DGIndividual ind)
                        return new[] { "given", "surname", "birthdate", "deathdate" }.All(c => string.IsNullOrEmpty(GetFilter(c)) || (typeof(DGIndividual).GetProperty(c).GetValue(ind) ?? "").ToString().ToLower().Contains(GetFilter(c).ToLower()));
                }
                else
                {
                    // The same single-column string comparison as in FilterRecords, driven by
                    // FilterText rather than FilterTexts.
                    var result = MakeStringFilter(obj, SelectedColumn, SelectedCondition);
                    return result;
                }
            }

            // Reached by rows that failed their checks, by row types with no branch, and by null
            // rows.
            return false;
        }


        /// <summary>
        /// Returns 0 when the text is not a whole number, as with "7.5", an empty string, or a
        /// value beyond the int range.
        /// </summary>
        private int TextToInt(string text)
        {
            int.TryParse(text, out int tval);
            return tval;
        }
        /// <summary>
        /// Returns 0 when the text does not parse; parsing uses the current culture, so the
        /// accepted decimal separator depends on it.
        /// </summary>
        private decimal TextToDecimal(string text)
        {
            decimal.TryParse(text, out decimal tval);
            return tval;
        }
        /// <summary>
        /// Returns the stored filter for a key, or an empty string when the dictionary is null, the
        /// key is absent or its value is null, so callers test only IsNullOrEmpty.
        /// </summary>
        private string GetFilter(string val)
        {
            if (FilterTexts != null && FilterTexts.ContainsKey(val))
                {
                var filter = FilterTexts[val];
                if (filter != null) return filter;
            }
            return String.Empty;
        }

        /// <summary>
        /// Stores one per-field filter and refreshes the grid. With range set, the key gets a
        /// "From" suffix (true) or a "To" suffix (false). With date set, the text is read as
        /// day/month/year and, if valid, stored as the culture's short date string. The date branch
        /// takes precedence, so a date passed with a range keeps the bare column key.
        /// </summary>
        public void OnFiltersTextChanged(string column, string text, bool date = false, bool? range = null)
        {
            // The property setter accepts null, so the dictionary is recreated here when needed.
            if (FilterTexts == null) FilterTexts = new Dictionary<string, string>();

            if(date)
            {
                // With date set, text must be non-null, since it is split directly. Parts that are
                // not numbers become 0, and "5/3/1890" gives 5, 3 and 1890.
                string[] arr = text.Split('/');
                List<int> nos = new List<int>();
                foreach(var ar in arr)
                {
                    int.TryParse(ar, out int o);
                    nos.Add(o);
                }

                // Any part count other than three clears the filter; three parts that fail
                // validation leave the original text in place.
                if (nos.Count == 3)
                {
                    var year = nos[2];
                    var month = nos[1];
                    var day = nos[0];
                    // The range checks run before DaysInMonth because it throws for a month
                    // outside 1 to 12. The four-digit year keeps the year within 1000 to 9999.
                    // Leading zeros are lost in parsing, so "05" counts as one digit, and "0890"
                    // becomes a three-digit year that is rejected.
                    if (year.ToString().Length == 4 && month.ToString().Length <= 2 && month.ToString().Length >= 1 && day.ToString().Length <= 2 && day.ToString().Length >= 1 &&
                        month >= 1 && month <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month))
                    {
                        DateTime d = new DateTime(year, month, day);
                        text = d.ToShortDateString();
                    }
                }
                else
                {
                    text = "";
                }
            }
            else if(range != null)
                {
                // The suffix builds keys such as "SurnameCountFrom", which GetFilter reads back in
                // FiltersRecords.
                if (range.Value) column += "From";
                else column += "To";
                }

            // Null is stored as empty, which GetFilter and FiltersRecords treat as no filter.
            if (text == null) FilterTexts[column] = "";
            else FilterTexts[column] = text;
            OnFiltersChanged();
            // Raised with the method's name as the property name.
            OnPropertyChanged("OnFiltersTextChanged");

        }

        /// <summary>
        /// Passes the text on unchanged; date stays false, so no day/month/year conversion happens
        /// on this path.
        /// </summary>
        public void OnFiltersDateChanged(string column, string text)
        {
            OnFiltersTextChanged(column, text);
        }

        /// <summary>
        /// A true from writes the "From" key and a false one the "To" key, so column "TreeCount"
        /// becomes "TreeCountFrom" or "TreeCountTo".
        /// </summary>
        public void OnFiltersRangeChanged(string column, string text, bool from)
        {
            OnFiltersTextChanged(column, text, false, from);
        }





        /// <summary>
        /// Entry point for search text changes. Null becomes empty, so FilterRecords passes every
        /// row rather than failing on ToLower.
        /// </summary>
        public void OnFilterTextChanged(string text)
        {
            if (text == null) FilterText = string.Empty;
            else FilterText = text;
        }

        /// <summary>
        /// Runs on each FilterText change. DataGrid must be set; while its View is still null,
        /// nothing is filtered until a later change.
        /// </summary>
        private void OnFilterChanged()
        {
            if (DataGrid.View != null)
            {
                // The search text and the per-field filters both apply.
                DataGrid.View.Filter = o => FilterRecords(o) && FiltersRecords(o);
                DataGrid.View.RefreshFilter();
            }
        }
        /// <summary>
        /// Runs on each per-field filter change, with the same DataGrid precondition and null View
        /// behavior as OnFilterChanged.
        /// </summary>
        private void OnFiltersChanged()
        {
            if (DataGrid.View != null)
            {
                // The per-field filters and the search text both apply. RefreshFilter re-evaluates
                // every row against the predicate just assigned.
                DataGrid.View.Filter = o => FilterRecords(o) && FiltersRecords(o);
                DataGrid.View.RefreshFilter();
            }
        }

        /// <summary>
        /// Writes the backing fields rather than the properties, so the FilterText setter does not
        /// try to refresh a grid that has not been set yet.
        /// </summary>
        public ViewModelBase()
        {
            // These defaults start with no text filter, all columns searched and the Equals
            // condition. The empty FilterText makes FilterRecords pass every row.
            filterText = string.Empty;
            filterTexts = new Dictionary<string, string>();
            // FilterRecords and FiltersRecords compare against this exact value to choose the
            // per-type field checks.
            selectedColumn = "All Columns";
            selectedCondition = "Equals";
        }
    }
}
