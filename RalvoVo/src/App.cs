using Xamarin.Forms;

namespace RalvoVo
{
    /// <summary>
    /// The login page sits at the root of one NavigationPage, so every section is pushed on it and
    /// Logout pops back to the root.
    /// </summary>
    public class App : Application
    {
        public App()
        {
            MainPage = new NavigationPage(new Views.MainPage());
        }
    }
}
