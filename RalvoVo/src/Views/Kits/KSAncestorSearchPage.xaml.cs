/*
 * Shows the ancestor grid for one kit, leaving the data work to a view model built from the
 * company and kit identifier. The constructor hands the view model the grid, one preset filter and
 * the search entry. Data reloads each time the page appears, and the record filter is attached
 * once the grid has loaded.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using DatabaseCore;
using Syncfusion.SfDataGrid.XForms;
using RalvoVo.ViewModels;
using System.CodeDom.Compiler;

namespace RalvoVo.Views.Kits
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KSAncestorSearchPage : ContentPage
    {
        KSAncestorSearchViewModel ViewModel;

        public KSAncestorSearchPage(string company, string kitIdentifier)
        {
            InitializeComponent();

            ViewModel = new KSAncestorSearchViewModel(company, kitIdentifier);

            List<FilterSearch> lFS = new List<FilterSearch>();
            // The grid starts with one preset filter: TreeCount with the value "2".
            lFS.Add(new FilterSearch("TreeCount", "2", true, false));
            ViewModel.SetDataGrid(this.DataGrid, 
                null, 
                lFS);
            ViewModel.SetSearchBar(filterText);

            BindingContext = ViewModel;

            Search.Children.Add(ViewModel.FilterSearch);

            DataGrid.GridLoaded += DataGrid_GridLoaded;
        }

        protected override async void OnAppearing()
        {
            await ViewModel.Load();

            base.OnAppearing();
        }

        void DataGrid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            ViewModel.DataGrid_SelectionChanged();
        }

        void DataGrid_GridLoaded(object sender, GridLoadedEventArgs e)
        {
            // Attached on GridLoaded, after the grid's view exists, and RefreshFilter then applies
            // it to the rows already shown.
            this.DataGrid.View.Filter = ViewModel.FiltersRecords;
            this.DataGrid.View.RefreshFilter(false);
        }

        void OnFilterTextChanged(object sender, TextChangedEventArgs e)
        {
            ViewModel.OnFilterTextChanged(e.NewTextValue);
        }
    }
}
