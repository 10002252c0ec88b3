/*
 * Acts as the top-level People menu, pushing a search page for each tapped tile without animation.
 * The surname, WikiTree and kit pages are built and initialised on the first tap, cached in fields
 * and reused. A failure drops the cached page so the next tap rebuilds it. The ancestor search
 * builds a fresh kit page on every tap. Each failure is not shown but appended, with its message
 * and stack trace, to a text file in the database folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using RalvoVo.ViewModels;
using RalvoVo.Utilities;
using RalvoVo.Views.Kits;

namespace RalvoVo.Views.People
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PeoplePage : ContentPage
    {
        SurnameSearchPage sPage;
        GatherHistoryPage hPage;
        WikiTreePage wPage;
        KSKitSearchPage kPage;
        NavigationViewModel nv;

        public PeoplePage ()
		{
			InitializeComponent();
            // nv gets the highlighted colours only when CommonFields.ActiveMenu is "People".
            nv = new NavigationViewModel(null);
            if (CommonFields.ActiveMenu == "People")
            {
                nv.DataBackGroundColor = Color.Blue;
                nv.DataNavTextColor = Color.White;
            }
            // This page is a menu root, so the header shows no back button.
            Header.ViewModel.HideBackButton = true;
        }

        async void TpSurnameSearch_Tapped(object sender, EventArgs e)
        {
            try
            {
                // Init runs only when the page is first created, and later taps push the same
                // instance with its loaded state.
                if (sPage == null)
                {
                    sPage = new SurnameSearchPage();
                    await sPage.Init();
                }
                await Application.Current.MainPage.Navigation.PushAsync(sPage, false);
            }
            catch (Exception ex)
            {
                // Clearing the cache after an exception from either Init or the push makes the
                // next tap start over with a new page.
                sPage = null;
                // The true argument opens the log in append mode, so each failure adds a line.
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "SurnameError.txt"), true))
                {
                    sw.WriteLine("Error starting surname search — " + ex.Message + " / " + ex.StackTrace);
                };
            }
        }

        async void TpAncestorsSearch_Tapped(object sender, EventArgs e)
        {
            try
            {
                // The kits come first; a kit then leads to the ancestors common to its match trees.
                await Application.Current.MainPage.Navigation.PushAsync(new KSKitSearchPage(false, true), false);
            }
            catch (Exception ex)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "AncestorsSearchError.txt"), true))
                {
                    sw.WriteLine("Error starting ancestor search — " + ex.Message + " / " + ex.StackTrace);
                };
            }
        }

        async void TpWikiTree_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (wPage == null)
                {
                    wPage = new WikiTreePage();
                    await wPage.Init();
                }
                await Application.Current.MainPage.Navigation.PushAsync(wPage, false);
            }
            catch (Exception ex)
            {
                wPage = null;
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "AncestorsSearchError.txt"), true))
                {
                    sw.WriteLine("Error starting WikiTree search — " + ex.Message + " / " + ex.StackTrace);
                };
            }
        }

        async void TpKits_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (kPage == null)
                {
                    // Unlike the ancestor search, this kit page is built with a single argument
                    // and is initialised before its first push.
                    kPage = new KSKitSearchPage(false);
                    await kPage.Init();
                }
                await Application.Current.MainPage.Navigation.PushAsync(kPage, false);
            }
            catch (Exception ex)
            {
                kPage = null;
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "KitSearchError.txt"), true))
                {
                    sw.WriteLine("Error starting kit search — " + ex.Message + " / " + ex.StackTrace);
                };
            }
        }
    }
}
