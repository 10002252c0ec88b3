/*
 * Creates a CredentialPageViewModel from the company passed in, or from an empty string when the
 * parameterless constructor is used, and makes it the binding context. Each tap handler holds no
 * logic of its own and only awaits the matching view model method, so New, Close and Save
 * behaviour lives in the view model.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using RalvoVo.ViewModels;
using RalvoVo.Utilities;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CredentialPage : ContentPage
    {
        CredentialPageViewModel ViewModel;

        public CredentialPage()
        {
            InitializeComponent();

            ViewModel = new CredentialPageViewModel("");
            this.BindingContext = ViewModel;
        }

        public CredentialPage(string company)
        {
            InitializeComponent();

            ViewModel = new CredentialPageViewModel(company);
            this.BindingContext = ViewModel;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        private async void NewTappedCommand(object sender, EventArgs e)
        {
            // Because the handler is async void, the caller gets nothing back, and an exception
            // from NewTapped is raised on the UI context instead of being returned.
            await ViewModel.NewTapped();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        private async void CloseTappedCommand(object sender, EventArgs e)
        {
            await ViewModel.CloseTapped();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        private async void SaveTappedCommand(object sender, EventArgs e)
        {
            await ViewModel.SaveTapped();
        }
    }
}
