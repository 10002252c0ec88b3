/*
 * Loads the page's XAML layout in the constructor; InputA_Clicked awaits an already completed task
 * and returns.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MatchOMaticPage : ContentPage
    {
        public MatchOMaticPage()
        {
            InitializeComponent();
        }

        private async void InputA_Clicked(object sender, EventArgs args)
        { 
            await System.Threading.Tasks.Task.CompletedTask;
        }

    }
}
