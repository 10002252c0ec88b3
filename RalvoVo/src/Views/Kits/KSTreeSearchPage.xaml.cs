/*
 * Code-behind for a tree search page: the caller's company, kit and KSName go to the view model,
 * which receives the XAML grid and filter bar and becomes the binding context; filter edits are
 * forwarded to it.
 */
using DatabaseCore;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views.Kits
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KSTreeSearchPage : ContentPage
    {
        ViewModels.KSTreeSearchViewModel ViewModel;

        public KSTreeSearchPage(string company, string kitIdentifier, KSName ksName)
        {
            InitializeComponent();

            this.ViewModel = new ViewModels.KSTreeSearchViewModel(company, kitIdentifier, ksName);
            this.ViewModel.DataGrid = DataGrid;
            this.ViewModel.SetDataGrid(DataGrid);
            this.ViewModel.SetSearchBar(filterText);
            BindingContext = this.ViewModel;
            this.Search.Children.Add(this.ViewModel.FilterSearch);

        }

        /// <summary>
        /// Runs on every appearance, so coming back to this page calls Load again.
        /// </summary>
        protected async override void OnAppearing()
        {
            await ViewModel.Load();
            base.OnAppearing();
        }

        void OnFilterTextChanged(object sender, TextChangedEventArgs e)
        {
            this.ViewModel.OnFilterTextChanged(e.NewTextValue);
        }

    }
}
