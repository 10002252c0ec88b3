/*
 * Sets the inherited OpenWebCommand to open a fixed website through the Xamarin.Essentials
 * Launcher.
 */
using System;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace RalvoVo.ViewModels
{
    public class AboutViewModel : ViewModelBase
    {
        public AboutViewModel()
        {
            OpenWebCommand = new Command(() => Launcher.OpenAsync(new Uri("https://www.vendor.example")));
        }
    }
}
