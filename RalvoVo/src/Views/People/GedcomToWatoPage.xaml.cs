/*
 * Code-behind for a page that lets the user pick one GEDCOM file with the macOS open panel and
 * passes its parsed contents to a view model that fills a data grid. The constructor gives the
 * view model the grid and the search bar, binds the page to it, and adds the view model's filter
 * control to the Search layout. Grid selection and filter text events are forwarded to the view
 * model unchanged.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfDataGrid.XForms;
using System.Threading.Tasks;
using GeneGenie.Gedcom;

namespace RalvoVo.Views.People
{
    public partial class GedcomToWatoPage : ContentPage
    {
        ViewModels.GedcomToWatoViewModel ViewModel;

        public GedcomToWatoPage()
        {
            InitializeComponent();

            // Bind view model to Wato page.
            this.ViewModel = new ViewModels.GedcomToWatoViewModel();
            // The view model gets the grid twice, once through the property and once through
            // SetDataGrid.
            this.ViewModel.DataGrid = this.DataGrid;
            this.ViewModel.SetDataGrid(this.DataGrid);
            this.ViewModel.SetSearchBar(this.filterText);
            this.BindingContext = this.ViewModel;

            Search.Children.Add(ViewModel.FilterSearch);
        }

        public async Task Init()
        {
            // Does no work and only returns a completed task, so callers can still await it.
            await Task.CompletedTask;
        }

        void DataGrid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            ViewModel.DataGrid_SelectionChanged();
        }

        void OnFilterTextChanged(object sender, TextChangedEventArgs e)
        {
            ViewModel.OnFilterTextChanged(e.NewTextValue);
        }

        /// <summary>
        /// Lets the user choose one GEDCOM file and lists its people.
        /// </summary>
        void OnFileClicked(object sender, EventArgs args)
        {
            var openPanel = new AppKit.NSOpenPanel();
            openPanel.CanChooseFiles = true;
            openPanel.AllowsMultipleSelection = false;
            openPanel.CanChooseDirectories = false;

            var result = openPanel.RunModal();

            // A RunModal result of 1 means the user confirmed a choice.
            if (result == 1)
            {
                // The panel allows a single file, so index 0 is the only entry after a confirmed
                // choice.
                var url = openPanel.Urls[0];
                var fileName = openPanel.Filenames[0];

                if (url != null)
                {
                    var path = url.Path;
                    // The file system path from the URL goes to the DGedcom constructor, and the
                    // view model lists people from the result.
                    ViewModel.LoadIndividuals(new DNAParse.DGedcom(path));
                }
            }
        }
    }
}
