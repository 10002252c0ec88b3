/*
 * Lists items through an ItemsViewModel that serves as both the binding context and a field.
 * Selecting an item pushes a detail page built for it, and the add button pushes a NewItemPage.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using RalvoVo.Models;
using RalvoVo.Views;
using RalvoVo.ViewModels;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ItemsPage : ContentPage
    {
        ItemsViewModel viewModel;

        public ItemsPage()
        {
            InitializeComponent();

            BindingContext = viewModel = new ItemsViewModel();
        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            var item = args.SelectedItem as Item;
            // SelectedItem is null when the selection is cleared, and the cast also yields null
            // for anything other than an Item.
            if (item == null)
                return;

            await Navigation.PushAsync(new ItemDetailPage(new ItemDetailViewModel(item)));

        }

        async void AddItem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new NewItemPage(), false);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Loads only when the list is empty, so returning to this page does not reload entries
            // that are already shown.
            if (viewModel.Items.Count == 0)
                viewModel.LoadItemsCommand.Execute(null);
        }
    }
}
