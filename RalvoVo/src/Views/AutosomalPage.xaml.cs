/*
 * Builds the Autosomal menu page, whose four tap handlers each create a tool page on first use,
 * await its Init, and push it onto the main navigation stack without animation. Each created page
 * is kept in a field and reused on later taps. Any failure resets that field to null and appends
 * the exception message and stack trace to a per-tool text file in AppSettings.DBFolder.
 */
using System;
using System.IO;
using System.Net.Http;
using RalvoVo.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalvoVo.Views.People;
using RalvoVo.Views.Kits;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AutosomalPage : ContentPage
    {
        /// <summary>
        /// Cached tool pages stay null until their tap handler creates one, and are set back to
        /// null whenever creation, Init or the push throws.
        /// </summary>
        CLM3DPage cPage;
        CMAPage mPage;
        KSKitSearchPage matchPage;
        GedcomToWatoPage watoPage;
        NavigationViewModel nv;

        public AutosomalPage()
        {
            InitializeComponent();

            nv = new NavigationViewModel(null);


            // Setup color for menu
            if (Utilities.CommonFields.ActiveMenu == "Autosomal")
            {
                nv.AutosomalBackGroundColor = Color.Blue;
                nv.AutosomalNavTextColor = Color.White;
            }


            Header.ViewModel.HideBackButton = true;

            // Demo users only have the matches and WATO entries hidden; the handlers below do not
            // check the user level themselves.
            if (AppSettings.UserLevel == "Demo")
            {
                slMatches.IsVisible = false;
                slWATO.IsVisible = false;
            }
        } //end AutosomalPage()

        private async void TpCLM3D_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (cPage == null)
                {
                    cPage = new CLM3DPage();
                    // The page is pushed only after Init completes. If Init throws, the catch
                    // clears the field, so the next tap builds and initialises the page again.
                    await cPage.Init();
                }
                await Application.Current.MainPage.Navigation.PushAsync(cPage, false);
            }
            catch (Exception ex)
            {
                // Clearing the field also drops a page that finished Init but failed to push, so
                // the next tap rebuilds it from scratch.
                cPage = null;
                //Error Message
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "CLMError.txt"), true))
                {
                    sw.WriteLine("Error starting CLM — " + ex.Message + " / " + ex.StackTrace);
                }
            } //end try/catch
        } //end CLM3D_Tapped()

        private async void TpMatches_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (matchPage == null)
                {
                    // The matches page is built with the argument true and then initialised like
                    // the other tool pages.
                    matchPage = new KSKitSearchPage(true);
                    await matchPage.Init();
                }
                await Application.Current.MainPage.Navigation.PushAsync(matchPage, false);
            }
            catch (Exception ex)
            {
                matchPage = null;
                //Error Message
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "KitSearchError.txt"), true))
                {
                    sw.WriteLine("Error Starting KitSearch- " + ex.Message + " / " + ex.StackTrace);
                }
            }
        } //end Matches_Tapped()

        private async void TpGEDCOM_Tapped(object sender, EventArgs e)
        {
            try
            {
                //Go to GEDCOM upload page
                if (watoPage == null)
                {
                    watoPage = new GedcomToWatoPage();
                    await watoPage.Init();
                }

                await Application.Current.MainPage.Navigation.PushAsync(watoPage, false);
             }
            catch (Exception ex)
            {
                watoPage = null;

                //Error Message
                using (var sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "WATOError.txt"), true))
                {
                    sw.WriteLine("Error starting GEDCOM to WATO — " + ex.Message + " / " + ex.StackTrace);
                }
            }
        } //end GEDCOM_UploadTapped()

        private async void TpCMA_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (mPage == null)
                {
                    mPage = new CMAPage();
                    await mPage.Init();
                }
                await Application.Current.MainPage.Navigation.PushAsync(mPage, false);
            }
            catch (Exception ex)
            {
                // Same reset as in the other handlers: the next tap on CMA creates and initialises
                // a new page.
                mPage = null;
                //Error Message
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "CMAError.txt"), true))
                {
                    sw.WriteLine("Error starting CMA — " + ex.Message + " / " + ex.StackTrace);
                }
            } //end try/catch

        } //end CMA_Tapped()

    } //end partial class
} //end namespace
