/*
 * Drives the app through TestSites.Run scripts (type, click, show, toggle, file) and checks the
 * returned text transcript together with static AppSettings state. The tests cover the update
 * check against a site's settings.json and the subscription login. They also cover validation and
 * persistence on the settings page, and starting and stopping the local GF bridge from that page
 * while HTTP calls run against it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using RalvoVo;
using RalvoVo.Views;
using Xunit;

namespace AlnoTro.Tests
{
    public class HostsTests
    {
        /// <summary>
        /// Runs the script against the sites started by TestSites.StartWith and returns the
        /// transcript.
        /// </summary>
        private static string RunAgainst(string sites, string script)
        {
            return TestSites.Against(sites, () => TestSites.Run(script));
        }

        [Fact]
        public void UpdateCheckOffersOnlyANewerRelease()
        {
            TestSites.NewHome();
            var newer = TestSites.StartWith(d => File.WriteAllText(Path.Combine(d, "settings.json"), "{\"DGCMac3\":\"99.0.0.0\",\"DGCMac3_Beta\":\"99.0.0.0\"}"));
            var t = RunAgainst(newer, "show\n");
            Assert.Contains("Update Available", t);
            Assert.True(t.IndexOf("Update Available") < t.IndexOf("> show"));

            var older = TestSites.StartWith(d => File.WriteAllText(Path.Combine(d, "settings.json"), "{\"DGCMac3\":\"0.0.0.1\",\"DGCMac3_Beta\":\"0.0.0.1\"}"));
            Assert.DoesNotContain("Available", RunAgainst(older, "show\n"));
        }

        [Fact]
        public void SubscriptionLoginNeverGrantsAPaidLevel()
        {
            TestSites.Start();
            TestSites.NewHome();
            // Logs in first with the right password and then with a wrong one. The transcript must
            // carry both refusals, the home page must never appear, and UserLevel must end as
            // Invalid.
            var t = TestSites.Run("type UserName member\ntype Password secret\nclick Login\nshow\ntype Password wrong\nclick Login\nshow\n");
            Assert.Contains("You need to be a Paid Subscriber", t);
            Assert.Contains("Your username or password is incorrect", t);
            Assert.DoesNotContain("HomePage", t);
            Assert.Equal("Invalid", AppSettings.UserLevel);
        }
    
        [Fact]
        public void SettingsPageChecksAndKeepsTheSettings()
        {
            var home = TestSites.NewHome();
            var folder = Directory.CreateDirectory(Path.Combine(home, "dna")).FullName;
            // Logs in as demo/demo, then saves a folder that does not exist, then a real folder
            // with a name ending in .txt, then the valid dna.db. The action sets the gather flags
            // that must still hold after the second run.
            var t = TestSites.Run("type UserName demo\ntype Password demo\nclick Login\nclick Settings\n" +
                "type Folder " + Path.Combine(home, "missing") + "\nclick Save\nshow\n" +
                "file " + folder + "\nclick Choose folder\ntype DBName dna.txt\nclick Save\n" +
                "type DBName dna.db\nclick Save\nclick Fix database\nclick Open folder\ntoggle switchAnon\n",
                () => { AppSettings.MGatherICW = AppSettings.TGatherICW = true; AppSettings.MGatherTree = false; });
            Assert.Contains("The database folder does not exist.", t);
            // The rejected folder must not stay in the Folder field.
            Assert.DoesNotContain("[Folder] \"" + Path.Combine(home, "missing"), t);
            Assert.Contains("The database name is invalid.", t);
            Assert.Contains("The database folder and name have been updated.", t);
            Assert.Contains("The database has been successfully fixed.", t);
            Assert.Contains("open " + folder, t);

            // A second run from the same home must show the saved folder, database name and
            // anonymising switch.
            t = TestSites.Run("type UserName demo\ntype Password demo\nclick Login\nclick Settings\nshow\n");
            Assert.Contains("[Folder] \"" + folder + "\"", t);
            Assert.Contains("[DBName] \"dna.db\"", t);
            Assert.Contains("[switchAnon] on", t);
            Assert.True(AppSettings.MGatherICW && AppSettings.TGatherICW && !AppSettings.MGatherTree);
            Assert.True(new RalvoVo.ViewModels.NavigationViewModel { HideBackButton = true }.HideBackButton);
        }

        [Fact]
        public void SettingsPageRunsTheBridge()
        {
            TestSites.NewHome();
            // Blocks on the token task because this test method is synchronous.
            var token = GFServiceTests.GFToken().Result;
            var bridge = "http://localhost:8080/";
            var answers = new System.Collections.Generic.List<string>();
            // calls is assigned inside the setup action. Its task polls every 50 ms until
            // AppSettings.GFLocal exists and reports Running, then posts ten actions in turn to
            // the bridge on port 8080 while the script waits.
            Task calls = null;
            var t = TestSites.Run("click Start\nshow\nwait 3\nclick Stop\nshow\n", () =>
            {
                AppSettings.Token = token;
                TestSites.Open(new SettingsPage());
                calls = Task.Run(async () =>
                {
                    while (AppSettings.GFLocal == null || !AppSettings.GFLocal.Running)
                        await Task.Delay(50);
                    var http = new HttpClient();
                    // The order fixes the indexes checked below. answers[1] is the authenticate
                    // reply, answers[4] the anonymised names, and answers[6] the tag list after
                    // tagging. answers[7] and answers[9] are the kit's tag info before and after
                    // disassociating.
                    foreach (var (action, body) in new[] {
                        ("GF/Active", ""), ("GF/Authenticate", "{\"username\":\"member\",\"password\":\"secret\"}"), ("GF/RenewToken", ""),
                        ("Person/Mine", ""), ("Person/AnonNames", "{\"NameList\":\"[\\\"Smith\\\"]\"}"),
                        ("Match/AssociateTag", "{\"Kit1Identifier\":\"K9\",\"Kit2Identifier\":\"M9\",\"TagText\":\"Bridge\"}"),
                        ("UserTag/Mine", ""), ("Kit/TagInfo", "{\"KitIdentifier\":\"K9\"}"),
                        ("Match/DisassociateTag", "{\"Kit1Identifier\":\"K9\",\"Kit2Identifier\":\"M9\",\"TagText\":\"Bridge\"}"), ("Kit/TagInfo", "{\"KitIdentifier\":\"K9\"}") })
                    {
                        var res = await http.PostAsync(bridge + action, new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
                        answers.Add(await res.Content.ReadAsStringAsync());
                    }
                });
            });
            // Waiting here makes sure all ten answers are in the list before the assertions index
            // it.
            calls.Wait();
            Assert.Contains("Click 'Stop' to stop website.", t);
            Assert.Contains("Click 'Start' to start website.", t.Substring(t.IndexOf("> click Stop")));
            Assert.False(AppSettings.GFLocal.Running);
            Assert.Equal("Okay", answers[0]);
            // The authenticate reply is checked only by its length of 32 characters.
            Assert.Equal(32, answers[1].Length);
            Assert.Contains("Ada Member", answers[3]);
            Assert.Contains("\"Smith\":\"Person ", answers[4]);
            Assert.Contains("Bridge", answers[6]);
            Assert.Contains("M9", answers[7]);
            Assert.DoesNotContain("M9", answers[9]);
        }
    }
}
