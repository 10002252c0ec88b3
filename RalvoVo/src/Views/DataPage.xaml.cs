/*
 * Landing page of the Data menu. It builds a NavigationViewModel and colours its Data item blue
 * with white text when Data is the active menu, hides the scheduling option unless settings allow
 * scheduling, and hides the header's back button. A tap on scheduling or history builds and
 * initialises that page once, keeps it in a field and pushes it without animation. If that fails,
 * the field is cleared and the error is appended to a text file in the database folder.
 */
using System;
using System.IO;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using RalvoVo.ViewModels;
using RalvoVo.Utilities;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DataPage : ContentPage
    {
        SchedulingPage sPage;
        GatherHistoryPage hPage;
        NavigationViewModel nv;

        public DataPage()
        {
            InitializeComponent();

            nv = new NavigationViewModel(null);

            if (CommonFields.ActiveMenu == "Data")
            {
                nv.DataBackGroundColor = Color.Blue;
                nv.DataNavTextColor = Color.White;
            }

            if (!AppSettings.CanSchedule)
                stackScheduling.IsVisible = false;

            Header.ViewModel.HideBackButton = true;
        }

        private async void TpScheduling_Tapped(object sender, EventArgs e)
        {
            try
            {
                // Each page is built and initialised only on the first tap, then reused, so it
                // keeps its state across visits. If Init throws, the catch clears the page, so
                // the next tap builds and initialises it again.
                if (sPage == null)
                {
                    sPage = new SchedulingPage();
                    await sPage.Init();
                }

                await Application.Current.MainPage.Navigation.PushAsync(sPage, false);
            }
            catch (Exception ex)
            {
                sPage = null;
                // The file is opened in append mode, so each failure adds one line and keeps the
                // earlier ones.
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "SchedulingError.txt"), true))
                {
                    sw.WriteLine("Error starting scheduling — " + ex.Message + " / " + ex.StackTrace);
                }
            }
        }

        private async void TpHistory_Tapped(object sender, EventArgs e)
        {
            try
            {
                // This follows the same build-once, reuse and clear-on-failure flow as scheduling,
                // but logs to its own file.
                if (hPage == null)
                {
                    hPage = new GatherHistoryPage();
                    await hPage.Init();
                }

                await Application.Current.MainPage.Navigation.PushAsync(hPage, false);
            }
            catch (Exception ex)
            {
                hPage = null;
                using (StreamWriter sw = new StreamWriter(Path.Combine(AppSettings.DBFolder, "GatherHistory.txt"), true))
                {
                    sw.WriteLine("Error starting gather history — " + ex.Message + " / " + ex.StackTrace);
                }
            }
        }
    }
}
