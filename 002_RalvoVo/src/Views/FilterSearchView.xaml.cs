using System;
using System.Linq;
using System.Text.RegularExpressions;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfDataGrid.XForms;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilterSearchViewPage : ContentView
    {
        bool _hidden = false;

        /// <summary>
        /// Each match is a single character: a digit, a backspace control character or a slash.
        /// Everything else is dropped.
        /// </summary>
        private static Regex allowedDateText = new Regex("[0-9\\b\\/]");

        private Grid GetColumnGrid(int columnCnt)
        {
            Grid grid = new Grid();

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

            // Assigning Text raises TextChanged again. The filtered text passes the filter
            // unchanged, so the second pass makes no further change.
            if (newText != entry.Text)
                entry.Text = newText;
        }

        private void DateChanged(Entry entry, TextChangedEventArgs args)
        {
            string newText = args.NewTextValue;
            string oldText = args.OldTextValue;

            string cleanText = FilterTextAs(entry.Text);

            if (cleanText != entry.Text)
                entry.Text = cleanText;

            // The slash is added only when text grows, so deleting a slash doesn't bring it
            // straight back. OldTextValue is null on the first change. For example, "12" becomes
            // "12/" and "12/34" becomes "12/34/".
            if (oldText != null && newText.Length > oldText.Length)
            {
                if (newText.Length == 2 && !newText.EndsWith("/"))
                {
                    entry.Text += "/";
                }
                else if (newText.Length == 5 && !newText.EndsWith("/"))
                {
                    entry.Text += "/";
                }
            }
        }

        private string FilterTextAs(string text)
        {
            string numberAsText = "";

            // The text is rebuilt from the allowed characters in order, for example "12a/3x"
            // becomes "12/3".
            var matches = allowedDateText.Matches(text).Cast<Match>().Select(m => m.Value).ToList();

            matches.ForEach(x => numberAsText += x);

            return numberAsText;
        }

        public async System.Threading.Tasks.Task ShowHideBtn()
        {
            if (_hidden)
            {
                Margin = new Thickness(00, 0, 0, 0);
                Grid.SetColumn(Collapser, 0);

                await CollapseBtn.RotateTo(0, 150, Easing.Linear);

                ViewModelBase.SearchBar.Margin = new Thickness(6, 0, 6, 0);
                ViewModelBase.DataGrid.Margin = new Thickness(0, 0, 00, 0);

                _hidden = false;
            }
            else
            {
                // The negative margin slides the panel 264 units off to the left. The collapser
                // moves to column 2 so it stays visible at the edge.
                Margin = new Thickness(-264, 0, 0, 0);
                Grid.SetColumn(Collapser, 2);

                await CollapseBtn.RotateTo(180, 150, Easing.Linear);

                // The left margin of 36 leaves room for the collapser, and the grid shifts 6 units
                // left to close the gap.
                ViewModelBase.SearchBar.Margin = new Thickness(36, 0, 6, 0);
                ViewModelBase.DataGrid.Margin = new Thickness(-6, 0, 0, 0);

                _hidden = true;
            }
        }
    }

    public class FilterSearch
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public bool To { get; set; }
        public bool From { get; set; }

        public FilterSearch() { }

        /// <summary>
        /// The constructor takes from before to, the reverse of the property order, so positional
        /// calls must follow the parameter list.
        /// </summary>
        public FilterSearch(string name, string text, bool from = false, bool to = false)
        {
            Name = name;
            Text = text;
            To = to;
            From = from;
        }
    }
}
