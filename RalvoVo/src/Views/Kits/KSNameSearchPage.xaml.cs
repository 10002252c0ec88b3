/*
 * Code-behind for a name search page for one company, kit and surname: the constructor builds a
 * view model, gives it the XAML grid and filter bar, binds to it and puts its filter control into
 * the Search layout. Loading, grid selection and filter text are handled by the view model, which
 * the page calls on appearance and on each event.
 */
using System.Collections.Generic;
using DatabaseCore;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views.Kits
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KSNameSearchPage : ContentPage
    {
        DBManager dbM;
        string curOrder;
        List<KSName> Names;
        string Company;
        string KitIdentifier;
        string Surname;
        ViewModels.KSNameSearchViewModel ViewModel;
        public KSNameSearchPage(string company, string kitIdentifier, string surname)
        {
            dbM = new DBManager();
            curOrder = string.Empty;

            // Creates the named XAML elements used below, so it must come before the view model
            // setup.
            InitializeComponent();

            this.ViewModel = new ViewModels.KSNameSearchViewModel(company, kitIdentifier, surname);
            this.ViewModel.DataGrid = DataGrid;
            this.ViewModel.SetDataGrid(DataGrid);
            this.ViewModel.SetSearchBar(filterText);
            BindingContext = this.ViewModel;
            this.Search.Children.Add(this.ViewModel.FilterSearch);

        }

        protected async override void OnAppearing()
        {
            await ViewModel.Load();
            base.OnAppearing();
        }

        private void DataGrid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            this.ViewModel.DataGrid_SelectionChanged();
        }

        void OnFilterTextChanged(object sender, TextChangedEventArgs e)
        {
            this.ViewModel.OnFilterTextChanged(e.NewTextValue);
        }

    }
}
