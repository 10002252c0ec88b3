using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using RalvoVo.ViewModels;

namespace RalvoVo.Views
{
    /// <summary>
    /// The navigation bar at the top of every section page; its buttons bind to ViewModel.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HeaderContentView : ContentView
    {
        public NavigationViewModel ViewModel { get; }

        public HeaderContentView()
        {
            InitializeComponent();

            ViewModel = new NavigationViewModel(BackButtonPanel);
            BindingContext = ViewModel;
        }
    }
}
