/*
 * Tabbed root page that hides the navigation bar, copies the database folder and name from
 * AppSettings, and adds one OptionPage tab.
 */
using System.Net.Http;
using Xamarin.Forms;

namespace RalvoVo.Views
{
	public class MainPage : TabbedPage
	{
		public static bool subscribed;
		public string Token = string.Empty;
		private string folderPath = string.Empty;
		private string dBName = string.Empty;

		public MainPage()
		{
			folderPath = AppSettings.DBFolder;
			dBName = AppSettings.DBName;

			NavigationPage.SetHasNavigationBar(this, false);

			Page optionPage;
			var platform = Device.RuntimePlatform; // Device.iOS, Device.Android | Device.UWP

			// The switch has only a default case, so every platform gets the same OptionPage.
			switch (platform)
			{
				default:
					optionPage = new OptionPage() { Title = string.Empty };
					break;
			}

			Children.Add(optionPage);
			// Children[0] is the OptionPage just added, so the page title becomes empty.
			Title = Children[0].Title;
		}
	}
}
