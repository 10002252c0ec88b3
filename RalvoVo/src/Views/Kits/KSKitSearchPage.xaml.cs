/*
 * Code-behind for a kit search page. It builds a view model from the two flags, gives it the grid
 * and search bar, makes it the binding context and adds its filter control into the Search layout.
 * Data loads each time the page appears, and grid selection and filter text changes are passed on
 * to the view model.
 */
using System;
using RalvoVo.ViewModels;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views.Kits
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KSKitSearchPage : ContentPage
    {
        KSKitSearchViewModel ViewModel;

        public KSKitSearchPage (bool fromMatch, bool ancestors = false)
        {
            InitializeComponent ();

            // fromMatch and ancestors are passed only to the view model, which decides the page a kit
            // leads to.
            ViewModel = new KSKitSearchViewModel(fromMatch, ancestors);
            ViewModel.DataGrid = DataGrid;
            ViewModel.SetDataGrid(DataGrid);
            ViewModel.SetSearchBar(filterText);
            BindingContext = ViewModel;
            Search.Children.Add (ViewModel.FilterSearch);
        }

        public async System.Threading.Tasks.Task Init ()
        {
            await System.Threading.Tasks.Task.CompletedTask;
        }

        protected async override void OnAppearing ()
        {
            // Because of the await, base.OnAppearing runs only once Load has finished.
            await ViewModel.Load ();
            base.OnAppearing ();
        }

        void DataGrid_SelectionChanged ( object sender , GridSelectionChangedEventArgs e )
        {
            ViewModel.DataGrid_SelectionChanged ();
        }

        void OnFilterTextChanged ( object sender , TextChangedEventArgs e )
        {
            // Only the new text is passed on, not the old value.
            ViewModel.OnFilterTextChanged ( e.NewTextValue );
        }
    }
}
