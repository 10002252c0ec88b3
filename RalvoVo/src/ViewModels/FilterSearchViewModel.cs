/*
 * Gives the filter search page a ShowHide command that calls back into that same page.
 */
using GeneGenie.Gedcom;
using RalvoVo.Views;
using System;
using System.Timers;
using Xamarin.Forms;

namespace RalvoVo.ViewModels
{
    public class FilterSearchViewModel : ViewModelBase
    {
        public FilterSearchViewModel(FilterSearchViewPage filterSearchView)
        {
            // Each execution awaits ShowHideBtn on the page passed to the constructor.
            ShowHide = new Command(async () =>
            {
                await filterSearchView.ShowHideBtn();
            });
        }

    }


}
