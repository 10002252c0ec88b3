/*
 * Fetches WikiTree ancestors for an entered profile ID using the entered credentials and shows the
 * returned text as the status.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using DatabaseCore;
using System.CodeDom.Compiler;

namespace RalvoVo.Views.People
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WikiTreePage : ContentPage
    {
        public WikiTreePage ()
        {
            InitializeComponent();
        }

        public async Task Init()
        {
            // Does no work, but gives this page the same create-then-Init step that PeoplePage
            // uses.
            await Task.CompletedTask;
            return;
        }

        async void Gather_Clicked(object sender, EventArgs args)
        {
            DNAParse.WikiTree wt = new DNAParse.WikiTree(AppSettings.DBFolder);

            Status.Text = await wt.GetAncestors(
                WikiTreeID.Text,
                UserName.Text,
                Password.Text);
        }
    }
}
