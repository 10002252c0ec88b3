/*
 * Code-behind for a match search page for one company, kit and optional name: the constructor
 * builds the view model, hands it the XAML grid and filter bar, and binds to it. Data loads on
 * each appearance, and filter and notes edits go to the view model.
 */
using System.Collections.Generic;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views.Kits
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KSMatchSearchPage : ContentPage
    {
        ViewModels.KSMatchSearchViewModel ViewModel;

        public KSMatchSearchPage(string company, string kitIdentifier, string surname = "", string given = "")
        {
            // Must run first, since DataGrid, filterText and Search are created by the XAML load.
            InitializeComponent();

            this.ViewModel = new ViewModels.KSMatchSearchViewModel(company, kitIdentifier, surname, given);
            this.ViewModel.DataGrid = DataGrid;
            this.ViewModel.SetDataGrid(DataGrid, new List<string> { "contact", "familytree", "chromobrowser" } );
            this.ViewModel.SetSearchBar(filterText);
            BindingContext = this.ViewModel;
            this.Search.Children.Add(this.ViewModel.FilterSearch);
        }

        protected async override void OnAppearing()
        {
            await ViewModel.Load();
            base.OnAppearing();
        }

        void OnFilterTextChanged(object sender, TextChangedEventArgs e)
        {
            this.ViewModel.OnFilterTextChanged(e.NewTextValue);
        }

        void Notes_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The edited row comes from the Entry's binding context; a context that is not a
            // KSMatch reaches NotesChanged as null.
            this.ViewModel.NotesChanged(((Entry)sender).BindingContext as DatabaseCore.KSMatch, e.NewTextValue);
        }
    }
}
