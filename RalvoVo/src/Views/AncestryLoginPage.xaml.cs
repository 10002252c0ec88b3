/*
 * Abstract base for modal pages: subclasses implement ResetView, may fill CookieResult, and close
 * through PopMe.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public abstract partial class AncestryLoginPage : ContentPage
	{
		public string CookieResult;

		public abstract void ResetView();

		public AncestryLoginPage()
		{
			InitializeComponent();
		}

		protected async void PopMe()
		{
			// Any exception from PopModalAsync is caught and ignored, so a failed pop leaves the
			// page shown.
			try
			{
				await Navigation.PopModalAsync();
			}
			catch
			{
				;
			}
		}
	}
}
