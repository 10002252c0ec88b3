/*
 * Edits a new Item that starts with placeholder text. The page binds to itself so the XAML can
 * reach the Item property.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using RalvoVo.Models;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewItemPage : ContentPage
    {
        public Item Item { get; set; }

        public NewItemPage()
        {
            InitializeComponent();

            Item = new Item
            {
                Text = "Item name",
                Description = "This is an item description."
            };

            BindingContext = this;
        }

        async void Save_Clicked(object sender, EventArgs e)
        {
            // Broadcast under "AddItem" with this page as sender, so only subscribers registered
            // for that message and sender type receive the item.
            MessagingCenter.Send(this, "AddItem", Item);
            // Pops to the root of the stack rather than back a single page.
            await Navigation.PopToRootAsync(false);
        }
    }
}
