/*
 * Builds a side panel of filter fields for a view model's Syncfusion data grid, along with the
 * search bar's column and condition pickers. Each field sends its text to the view model on every
 * change. Range fields send the column name with a from or to flag, and text fields send the name
 * alone, so the view model does the filtering. Range input is stripped to allowed characters
 * first. FilterSearch records supply initial field values, and ShowHideBtn slides the panel aside
 * and back while shifting the grid and search bar margins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Syncfusion.SfDataGrid.XForms;
using RalvoVo.ViewModels;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilterSearchViewPage : ContentView
    {
        bool _hidden = false;

        /// <summary>
        /// Inside a character class \b means backspace, so each match is one digit, '/' or
        /// backspace character.
        /// </summary>
        private static Regex allowedDateText = new Regex("[0-9\\b\\/]");

        public ViewModelBase ViewModelBase { get; set; }

        /// <summary>
        /// One filter field for each grid column not in HiddenSearchField: a From/To pair for numeric and date
        /// columns (whole numbers; dates filter by year), a text field for the rest. searches gives initial values.
        /// </summary>
        public FilterSearchViewPage(ViewModelBase viewModel, List<FilterSearch> searches)
        {
            InitializeComponent();
            ViewModelBase = viewModel;
            BindingContext = new FilterSearchViewModel(this);
            // 'All Columns' always comes first, followed by each shown column's mapping name in
            // grid order.
            SearchColumn.Items.Add("All Columns");
            SearchCondition.ItemsSource = new List<string> { "Contains", "Equals", "NotEquals" };

            foreach (GridColumn column in viewModel.DataGrid.Columns)
            {
                if (viewModel.HiddenSearchField != null && viewModel.HiddenSearchField.Contains(column)) continue;

                string name = column.MappingName;
                SearchColumn.Items.Add(name);
                FilterFields.Children.Add(new Label { Text = string.IsNullOrEmpty(column.HeaderText) ? name : column.HeaderText });

                if (column is GridNumericColumn || column is GridDateTimeColumn)
                {
                    Grid grid = GetColumnGrid(2);
                    Entry fromEntry = new Entry { Placeholder = "From" };
                    Entry toEntry = new Entry { Placeholder = "To" };
                    // Named by their filter keys, as FindByName finds them.
                    NameScope.GetNameScope(this).RegisterName(name + "From", fromEntry);
                    NameScope.GetNameScope(this).RegisterName(name + "To", toEntry);
                    // NumberChanged runs first and may rewrite the text, so the view model reads
                    // the cleaned text. The rewrite also raises TextChanged again, which sends
                    // that cleaned text a second time.
                    fromEntry.TextChanged += (s, e) => { NumberChanged(fromEntry, e); viewModel.OnFiltersRangeChanged(name, fromEntry.Text, true); };
                    toEntry.TextChanged += (s, e) => { NumberChanged(toEntry, e); viewModel.OnFiltersRangeChanged(name, toEntry.Text, false); };
                    grid.Children.Add(fromEntry, 0, 0);
                    grid.Children.Add(toEntry, 1, 0);
                    FilterFields.Children.Add(grid);

                    // The handlers are attached before these values are set, so a restored value
                    // already reaches the view model during construction. If several saved entries
                    // share a name and flag, the last one wins.
                    if (searches != null)
                    {
                        foreach (FilterSearch search in searches.Where(x => x.Name == name))
                        {
                            if (search.From) fromEntry.Text = search.Text;
                            if (search.To) toEntry.Text = search.Text;
                        }
                    }
                }
                else
                {
                    Entry entry = new Entry();
                    NameScope.GetNameScope(this).RegisterName(name, entry);
                    entry.TextChanged += (s, e) => viewModel.OnFiltersTextChanged(name, entry.Text);
                    FilterFields.Children.Add(entry);

                    // Only a saved entry with neither flag set fills a text field; range entries
                    // for the same name are ignored here.
                    FilterSearch search = searches?.FirstOrDefault(x => x.Name == name && !x.From && !x.To);
                    if (search != null) entry.Text = search.Text;
                }
            }
            SearchColumn.SelectedItem = viewModel.SelectedColumn;
            SearchCondition.SelectedItem = viewModel.SelectedCondition;
        }

        /// <summary>
        /// The search bar's column and condition; the search text is applied again with them.
        /// </summary>
        void SearchOption_Changed(object sender, EventArgs e)
        {
            if (SearchColumn.SelectedItem == null || SearchCondition.SelectedItem == null) return;
            ViewModelBase.SelectedColumn = (string)SearchColumn.SelectedItem;
            ViewModelBase.SelectedCondition = (string)SearchCondition.SelectedItem;
            // The self-assignment passes the current text through the FilterText setter once more,
            // and is skipped while the grid has no View.
            if (ViewModelBase.DataGrid.View != null) ViewModelBase.FilterText = ViewModelBase.FilterText;
        }

        private Grid GetColumnGrid(int columnCnt)
        {
            Grid grid = new Grid();

            // A default ColumnDefinition has star width, so the columns share the width equally.
            // With 2, the From and To entries get half each.
            ColumnDefinitionCollection collection = new ColumnDefinitionCollection();

            for (int i = 0; i < columnCnt; i++)
            {
                ColumnDefinition col = new ColumnDefinition();

                collection.Add(col);
            }

            grid.ColumnDefinitions = collection;

            return grid;
        }

        private void NumberChanged(Entry entry, TextChangedEventArgs args)
        {
            string newText = FilterTextAs(entry.Text);

            // The comparison ends the loop. Setting Text raises TextChanged again, but on that
            // pass the text is already clean, so nothing is rewritten.
            if (newText != entry.Text)
                entry.Text = newText;
        }

        private void DateChanged(Entry entry, TextChangedEventArgs args)
        {
            string oldText = args.OldTextValue;

            string cleanText = FilterTextAs(entry.Text);

            if (cleanText != entry.Text)
                entry.Text = cleanText;

            if (oldText != null && cleanText.Length > oldText.Length)
            {
                if (cleanText.Length == 2 && !cleanText.EndsWith("/"))
                {
                    entry.Text += "/";
                }
                else if (cleanText.Length == 5 && !cleanText.EndsWith("/"))
                {
                    entry.Text += "/";
                }
            }
        }

        private string FilterTextAs(string text)
        {
            string numberAsText = "";

            // Matches are joined in order and everything else is dropped, so "12a/3" becomes
            // "12/3".
            var matches = allowedDateText.Matches(text).Cast<Match>().Select(m => m.Value).ToList();

            matches.ForEach(x => numberAsText += x);

            return numberAsText;
        }

        public async System.Threading.Tasks.Task ShowHideBtn()
        {
            if (_hidden)
            {
                Margin = new Thickness(0, 0, 0, 0);
                Grid.SetColumn(Collapser, 0);

                await CollapseBtn.RotateTo(0, 150, Easing.Linear);

                ViewModelBase.SearchBar.Margin = new Thickness(6, 0, 6, 0);
                ViewModelBase.DataGrid.Margin = new Thickness(0, 0, 0, 0);

                _hidden = false;
            }
            else
            {
                // Hiding shifts the panel 264 units left, moves the collapser to column 2 and
                // turns the button 180 degrees. The search bar and grid margins change only after
                // the 150 ms rotation, and _hidden flips last, so a call made during the rotation
                // still takes this branch.
                Margin = new Thickness(-264, 0, 0, 0);
                Grid.SetColumn(Collapser, 2);

                await CollapseBtn.RotateTo(180, 150, Easing.Linear);

                ViewModelBase.SearchBar.Margin = new Thickness(36, 0, 6, 0);
                ViewModelBase.DataGrid.Margin = new Thickness(-6, 0, 0, 0);

                _hidden = true;
            }
        }
    }

    /// <summary>
    /// Holds one saved filter value. Name is the column's mapping name, and From or To marks the
    /// lower or upper end of a range field; with both false it fills a text field. For example, new
    /// FilterSearch("Amount", "100", from: true) sets the From entry of column Amount.
    /// </summary>
    public class FilterSearch
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public bool To { get; set; }
        public bool From { get; set; }

        public FilterSearch() { }

        public FilterSearch(string name, string text, bool from = false, bool to = false)
        {
            Name = name;
            Text = text;
            To = to;
            From = from;
        }
    }
}
