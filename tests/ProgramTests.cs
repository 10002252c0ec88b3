/*
 * Runs the program from its login page with console scripts. The tests check the login fields, the
 * refusal of an empty password, the demo login, header navigation, the password links, remembered
 * logins and database creation at a licensed Home. Most tests start from a new HOME so no settings
 * file exists yet. RememberMeKeepsTheLogin runs three times against one HOME to see what the
 * settings file carries between runs.
 */
using System.IO;
using System.Linq;
using RalvoVo;
using RalvoVo.Utilities;
using RalvoVo.Views;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    public class ProgramTests
    {
        private const string Demo = "type UserName demo\ntype Password demo\nclick Login\n";

        [Fact]
        public void StartShowsTheLoginPage()
        {
            TestSites.NewHome();
            var t = TestSites.Run("show\n");
            foreach (var s in new[] { "\"AlnoTro\"", "Client Version", "[UserName]", "[Password]", "[SwitchRemember]", "\"Login\"", "Recover password", "Change password" })
                Assert.Contains(s, t);
        }

        [Fact]
        public void EmptyLoginIsRefusedInRed()
        {
            TestSites.NewHome();
            Label status = null;
            // The startup callback grabs labelStatus from the login page before any command runs;
            // only a username is typed.
            var t = TestSites.Run("type UserName someone\nclick Login\nshow\n", () => status = CurrentPage().FindByName<Label>("labelStatus"));
            Assert.Contains("Please enter username and password", t);
            Assert.Equal(CommonFields.RedTextColor, status.TextColor);
            // The refusal keeps the user on the login page.
            Assert.StartsWith("OptionPage", t.Split("> show\n")[1]);
        }

        [Fact]
        public void DemoLoginOpensHome()
        {
            TestSites.NewHome();
            var t = TestSites.Run(Demo + "show\n");
            Assert.Contains("HomePage", t);
            Assert.Contains("Welcome to the AlnoTro Client Demo", t);
        }

        [Fact]
        public void HeaderOpensEachSectionAndLogsOut()
        {
            TestSites.NewHome();
            var t = TestSites.Run(Demo + "click Gather\nshow\nclick Autosomal\nshow\nclick People\nshow\nclick Data\nshow\nclick Settings\nshow\nclick Home\nshow\nclick Logout\nshow\n");
            // Keeps the first line of each show; its first word is the page type.
            var shows = t.Split("> show\n").Skip(1).Select(s => s.Split('\n')[0]).ToList();
            // Logout returns to the login page.
            Assert.Equal(new[] { "GatherPage", "AutosomalPage", "PeoplePage", "DataPage", "SettingsPage", "HomePage", "OptionPage" }, shows.Select(s => s.Split(' ')[0]));
            Assert.Contains("\"MyHeritage\"", t);
            Assert.Contains("Database", t);
        }

        [Fact]
        public void RecoverAndChangePasswordShowTheAddress()
        {
            TestSites.NewHome();
            var t = TestSites.Run("click Recover password\nclick Change password\nshow\n");
            Assert.Contains("recover-password.aspx", t);
            Assert.Contains("ChangePassword.aspx", t);

            // A page given several addresses shows each in its own web view.
            var web = new WebViewPage(new System.Collections.Generic.List<System.Uri> { new System.Uri("https://www.alnotro.example/a"), new System.Uri("https://www.alnotro.example/b") });
            Assert.Equal(2, ((StackLayout)web.Content).Children.Count);
        }

        [Fact]
        public void RememberMeKeepsTheLogin()
        {
            var home = TestSites.NewHome();
            // Switching Remember on before Login makes the login be written to defaults.json under
            // HOME.
            TestSites.Run("type UserName member\ntype Password secret\ntoggle SwitchRemember\nclick Login\n");
            Assert.Contains("member", File.ReadAllText(Path.Combine(home, ".alnotro", "defaults.json")));
            // A second run with the same HOME starts with the saved username filled in and the
            // switch on.
            var t = TestSites.Run("show\n");
            Assert.Contains("[UserName] \"member\"", t);
            Assert.Contains("[SwitchRemember] on", t);

            // A demo login is not remembered, so the next save drops the stored password.
            TestSites.Run("type UserName demo\ntype Password demo\nclick Login\nclick Settings\ntoggle switchAnon\n");
            Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(home, ".alnotro", "defaults.json")));
        }

        [Fact]
        public void LicensedHomeCreatesTheDatabase()
        {
            var home = TestSites.NewHome();
            // UserLevel is set and Home is pushed directly, without any login.
            var t = TestSites.Run("wait 2\nshow\n", () =>
            {
                AppSettings.UserLevel = "Subscriber";
                TestSites.Open(new HomePage());
            });
            Assert.Contains(AppSettings.DBName, t);
            Assert.Contains("Database available", t);
            Assert.True(File.Exists(Path.Combine(AppSettings.DBFolder, AppSettings.DBName)));
            // The database folder lies under the new HOME.
            Assert.StartsWith(home, AppSettings.DBFolder);
        }

        private static Page CurrentPage()
        {
            var nav = (NavigationPage)Application.Current.MainPage;
            // When the navigation's current page is a TabbedPage, its selected tab is returned
            // instead.
            return nav.CurrentPage is TabbedPage tabs ? tabs.CurrentPage : nav.CurrentPage;
        }
    }
}
