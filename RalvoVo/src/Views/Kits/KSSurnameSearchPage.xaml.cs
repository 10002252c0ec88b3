/*
 * Code-behind for a surname search page for one company and kit: the view model receives the XAML
 * grid and filter bar and becomes the binding context. Load runs on each appearance, and selection
 * and filter events go straight to the view model.
 */
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views.Kits
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KSSurnameSearchPage : ContentPage
    {
        ViewModels.KSSurnameSearchViewModel ViewModel;

        public KSSurnameSearchPage(string company, string kitIdentifier)
        {
            InitializeComponent();

            this.ViewModel = new ViewModels.KSSurnameSearchViewModel(company, kitIdentifier);
            this.ViewModel.DataGrid = DataGrid;
            this.ViewModel.SetDataGrid(DataGrid);
            this.ViewModel.SetSearchBar(filterText);
            BindingContext = this.ViewModel;
            this.Search.Children.Add(this.ViewModel.FilterSearch);

        }

        protected async override void OnAppearing()
        {
            // Because this async void override resumes after the await, base.OnAppearing only runs
            // once Load has finished.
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
