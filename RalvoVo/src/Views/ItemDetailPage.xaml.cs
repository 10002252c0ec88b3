/*
 * Shows one item by binding the page to the ItemDetailViewModel supplied by the caller.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using RalvoVo.ViewModels;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ItemDetailPage : ContentPage
    {
        public ItemDetailPage(ItemDetailViewModel viewModel)
        {
            InitializeComponent();

            BindingContext = viewModel;
        }
    }
}
