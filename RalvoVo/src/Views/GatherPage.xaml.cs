/*
 * Provides five tap handlers, and each one opens a different gather page. Each handler builds its
 * page on first use, awaits the page's Init, and then pushes it onto the main page's navigation
 * stack without animation. The built pages live in static fields. They are therefore shared by
 * every GatherPage instance and reused on later taps for the rest of the process. Any exception
 * from construction, Init or the push clears the matching field, so the next tap builds that page
 * again.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


using AppKit;
using Xamarin.Forms.Platform.MacOS;

using DatabaseCore;
using Plugin.FilePicker;
using RalvoVo.Views.Gather;

using System.Security.Principal;

using Xamarin.Forms.Shapes;


namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GatherPage : ContentPage
    {
        /// <summary>
        /// Static, so a built page outlives this GatherPage and is reused by any later GatherPage;
        /// each field stays null until its handler first succeeds in building it.
        /// </summary>
        private static Gather.AncestryGatherPage ancgPage = null;
        private static Gather.MeAnd23GatherPage mePage = null;
        private static Gather.FTDNAGatherPage fPage = null;
        private static Gather.MyHeritageGatherPage mhPage = null;
        private static Gather.GEDmatchGatherPage gPage = null;

        public GatherPage()
        {
            InitializeComponent();
            // This page is a top-level destination, so the shared header is told not to show its
            // back button.
            Header.ViewModel.HideBackButton = true;
        }

        /// <summary>
        /// The page is created and Init is awaited only on the first tap, before the first push;
        /// later taps push the cached instance. Any failure is swallowed, so the tap then does
        /// nothing, and the cached page is cleared so the next tap builds it again.
        /// </summary>
        private async void TpAncestry_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (ancgPage == null)
                {
                    ancgPage = new Gather.AncestryGatherPage();
                    await ancgPage.Init();
                }
                await Application.Current.MainPage.Navigation.PushAsync(ancgPage,false);
            }
            catch
            {
                ancgPage = null;
            }

        }
        /// <summary>
        /// Follows the same pattern as the handler above, with mePage as the cache: build and Init
        /// once, push the cached page later, and clear it on any exception.
        /// </summary>
        private async void Tp23andMe_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (mePage == null)
                {
                    mePage = new Gather.MeAnd23GatherPage();
                    await mePage.Init();
                }
                await Application.Current.MainPage.Navigation.PushAsync(mePage, false);
            }
            catch
            {
                mePage = null;
            }


        }
        /// <summary>
        /// Same build-once, push, clear-on-failure pattern, cached in fPage.
        /// </summary>
        private async void TpFtdna_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (fPage == null)
                {
                    fPage = new Gather.FTDNAGatherPage();
                    await fPage.Init();
                }       
                await Application.Current.MainPage.Navigation.PushAsync(fPage, false);
            }
            catch
            {
                fPage = null;
            }
        }
        /// <summary>
        /// Same build-once, push, clear-on-failure pattern, cached in mhPage.
        /// </summary>
        private async void TpMyHeritage_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (mhPage == null)
                {
                    mhPage = new Gather.MyHeritageGatherPage();
                    await mhPage.Init();
                }
                await Application.Current.MainPage.Navigation.PushAsync(mhPage, false);
            }
            catch
            {
                mhPage = null;
            }
        }
        /// <summary>
        /// Same build-once, push, clear-on-failure pattern, cached in gPage.
        /// </summary>
        private async void TpGEDmatch_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (gPage == null)
                {
                    gPage = new Gather.GEDmatchGatherPage();
                    await gPage.Init();
                }
                await Application.Current.MainPage.Navigation.PushAsync(gPage, false);
            }
            catch
            {
                gPage = null;
            }
        }

    }
}
