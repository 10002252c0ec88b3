/*
 * Tests schedule editing, the background scheduler and the gather history on the Data page. Run
 * sets up what a scheduling login leaves: the CanSchedule flag, two queue factories, saved logins
 * for Ancestry and MyHeritage, and a new database. It then hands setup an open connection before
 * Home opens. Tests read DNA_Schedule and Gather_History back through Db, and compare MyHeritage
 * metrics with counts taken from the site JSON. The scheduler test gets OptionPage's private
 * worker by reflection and starts it, so schedules that are due run during the script's wait.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using DNAParse;
using Newtonsoft.Json.Linq;
using RalvoVo;
using RalvoVo.Views;
using SQLite;
using Xamarin.Forms;
using Xunit;

namespace AlnoTro.Tests
{
    public class SchedulingTests
    {
        /// <summary>
        /// Kit identifiers for the Ancestry and MyHeritage schedules; the MyHeritage one carries
        /// the "dnakit-" prefix its JSON entry uses.
        /// </summary>
        private const string Ruth = "373F8491-262F-5EC2-99DD-BC7DD1E38AE9";
        private const string Helen = "dnakit-A46AEDC1-6664-5C27-B420-6329907C99D2";

        /// <summary>
        /// Static so the test can check and cancel the worker after Run returns.
        /// </summary>
        private static BackgroundWorker worker;

        // The state an Angel login leaves (scheduling allowed, the queues, saved logins), set here since the
        // subscription stand-in grants no paid level; setup sees the new database before Home opens.
        private static string Run(string script, bool angel = true, Action<SQLiteConnection> setup = null)
        {
            TestSites.NewHome();
            return TestSites.Licensed(script, () =>
            {
                // angel also picks the level that Licensed sets, "Angel" or "Subscriber".
                AppSettings.CanSchedule = angel;
                DGCQueueing.AFactory = new DGCFactory(100);
                DGCQueueing.MFactory = new DGCFactory(100);
                // Schedules pick their login from these entries by username.
                AppSettings.Credentials = new List<DNA_Credential>
                {
                    new DNA_Credential { Company = "Ancestry", Username = "ruth@example.com", Password = "ancestry1" },
                    new DNA_Credential { Company = "MyHeritage", Username = "helen@example.com", Password = "heritage1" }
                };
                Directory.CreateDirectory(AppSettings.DBFolder);
                // The async InitDB runs on a task and is waited on, so the tables exist before
                // setup inserts rows.
                Task.Run(() => new DBManager { ExportDir = AppSettings.DBFolder }.InitDB(AppSettings.DBName, true)).Wait();
                using (var db = Db())
                    setup?.Invoke(db);
            }, string.Empty, angel ? "Angel" : "Subscriber");
        }

        private static SQLiteConnection Db()
        {
            return new SQLiteConnection(Path.Combine(AppSettings.DBFolder, AppSettings.DBName));
        }

        [Fact]
        public void DataPageOffersSchedulingOnlyWhenAllowedAndOpensTheHistory()
        {
            // Without scheduling the Data page hides the scheduling tile, but history still opens.
            var t = Run("wait 2\nclick Data\nshow\nclick ImgHistory\nshow\n", angel: false);
            var shows = t.Split("> show\n");
            Assert.DoesNotContain("ImgScheduling", shows[1]);
            Assert.StartsWith("GatherHistoryPage", shows[2]);
            Assert.Contains("ImgScheduling", Run("wait 2\nclick Data\nshow\n"));
        }

        [Fact]
        public void NewSchedulesAreListedAndStoredAndATappedOneIsEdited()
        {
            // Builds a weekly Ancestry schedule and a monthly MyHeritage one, then edits the first
            // one's time and saves. It then changes the first one's recurrence and closes without
            // saving.
            var t = Run("wait 2\nclick Data\nclick ImgScheduling\nclick New\npick comboCredential ruth@example.com\nwait 2\nshow\n"
                + "pick comboProfile Ruth Ellis\npick comboRecur Weekly\npick comboDay Monday\npick comboTime 9:30 PM\ntoggle switchICW\ntype txtMin 20\ntype txtMax 300\nclick Save\n"
                + "click New\npick comboCompany MyHeritage\npick comboCredential helen@example.com\nwait 2\npick comboProfile Walter Carter\npick comboRecur Monthly\npick comboDay 15\nclick Save\n"
                + "select listSchedules 0\nwait 2\nshow\npick comboTime 6:00 AM\nclick Save\nshow\n"
                + "select listSchedules 0\nwait 2\npick comboRecur Daily\nclick Close\nselect listSchedules 0\nwait 2\nshow\n");
            var shows = t.Split("> show\n");
            Assert.Contains("0: Ruth Ellis", shows[1]);
            Assert.Contains("1: Walter Ellis", shows[1]);
            Assert.Contains("[comboProfile] \"Ruth Ellis\"", shows[2]);
            Assert.Contains("[comboDay] \"Monday\"", shows[2]);
            // The edited time replaced 9:30 PM on the first schedule; the second picked no time
            // yet lists 9:30 PM.
            Assert.Contains("0: Ancestry | Ruth Ellis | Weekly Monday 6:00 AM", shows[3]);
            Assert.Contains("1: MyHeritage | Walter Carter | Monthly 15 9:30 PM", shows[3]);
            // Closing the editor unsaved leaves the schedule as it was.
            Assert.Contains("[comboRecur] \"Weekly\"", shows[4]);
            using (var db = Db())
            {
                var s = db.Table<DNA_Schedule>().OrderBy(x => x.Id).ToList();
                // Ids 1 and 2: saving an edit updates the existing row instead of adding a third.
                Assert.Equal(new int?[] { 1, 2 }, s.Select(x => x.Id));
                Assert.Equal(("ruth@example.com", Ruth, true, 20, 300), (s[0].userID, s[0].kitIdentifier, s[0].gatherICW, s[0].minCM, s[0].maxCM));
                // The MyHeritage profile stores its kit id with the "dnakit-" prefix.
                Assert.Equal("dnakit-83B94A96-5DA7-5E24-AF22-671E3439F169", s[1].kitIdentifier);
            }
        }

        // A schedule for this minute of each site, one whose saved login was deleted, and one not due.
        [Fact]
        public void AtAScheduleMinuteTheSchedulerGathersAndRecordsEachRun()
        {
            // The five-second wait gives the scheduler time to run whatever is due.
            var t = Run("wait 5\nclick Data\nclick ImgHistory\nshow\n", setup: db =>
            {
                // Near the end of a minute it sleeps past the boundary, so the schedules and the
                // scheduler's check fall in the same minute; at :57 it resumes at :02.
                if (DateTime.Now.Second > 55) Thread.Sleep(5000);
                // "h:mm tt" matches the time format of the schedule editor, such as "9:30 PM".
                string now = DateTime.Now.ToString("h:mm tt"), later = DateTime.Now.AddMinutes(10).ToString("h:mm tt");
                db.Insert(new DNA_Schedule { company = "Ancestry", userID = "ruth@example.com", kitIdentifier = Ruth, kitDescription = "Ruth Ellis", recurType = "Daily", runTime = now, gatherICW = true, minCM = 20, maxCM = 300 });
                db.Insert(new DNA_Schedule { company = "MyHeritage", userID = "helen@example.com", kitIdentifier = Helen, kitDescription = "Helen Carter", recurType = "Weekly", recurValue = DateTime.Now.ToString("dddd"), runTime = now, gatherChromo = true, minCM = 20, maxCM = 300 });
                // The Gone schedule's login is not among the saved credentials.
                db.Insert(new DNA_Schedule { company = "Ancestry", userID = "gone@example.com", kitIdentifier = "K", kitDescription = "Gone", recurType = "Monthly", recurValue = DateTime.Today.Day.ToString(), runTime = now });
                // Due ten minutes from now, so it must not run.
                db.Insert(new DNA_Schedule { company = "Ancestry", userID = "ruth@example.com", kitIdentifier = Ruth, kitDescription = "Later", recurType = "Daily", runTime = later });
                var op = ((TabbedPage)((NavigationPage)Application.Current.MainPage).RootPage).Children.OfType<OptionPage>().Single();
                // The worker is private to OptionPage, so reflection fetches it from the page in
                // the root tabs.
                worker = (BackgroundWorker)typeof(OptionPage).GetField("schedulesWorker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(op);
                // Started off the UI thread, whose console would otherwise wait on the running worker after each command.
                Task.Run(() => worker.RunWorkerAsync()).Wait();
            });
            // The worker runs for as long as its loop does, so a new login can't start a second loop beside it.
            Assert.True(worker.IsBusy);
            // Stops the loop so it does not run past the test.
            worker.CancelAsync();
            // The schedule without a saved login still gets a history row.
            Assert.Contains("| Gone |", t);
            // Expected MyHeritage counts use the same 20 to 300 cM range as that schedule.
            var mh = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "www.myheritage.com.site.json")))["kits"]
                .First(k => (string)k["id"] == Helen)["matches"].Where(m => (decimal)m["cm"] >= 20 && (decimal)m["cm"] <= 300).ToList();
            using (var db = Db())
            {
                // ToDictionary throws on a repeated description, so each schedule that ran left
                // exactly one row.
                var h = db.Table<Gather_History>().ToList().ToDictionary(x => x.kitDescription);
                Assert.Equal(new[] { "Gone", "Helen Carter", "Ruth Ellis" }, h.Keys.OrderBy(x => x));
                Assert.All(h.Values, x => Assert.True(x.requestDate <= x.startDate && x.startDate <= x.endDate));
                // The Ancestry run's match and ICW counts and its cM range are fixed by the served
                // data.
                Assert.Equal((8, 32, 22m, 233.4m), (h["Ruth Ellis"].metricMatchCount, h["Ruth Ellis"].metricICWCount, h["Ruth Ellis"].metricMinCM, h["Ruth Ellis"].metricMaxCM));
                Assert.Equal(mh.Count, h["Helen Carter"].metricMatchCount);
                Assert.Equal(mh.Sum(m => m["segments"].Count()), h["Helen Carter"].metricChromoCount);
                // The run without a login finds no matches.
                Assert.Equal(0, h["Gone"].metricMatchCount);
            }
        }

        [Fact]
        public void HistoryFiltersSortsAndShowsOnlyTheTappedKitsRuns()
        {
            // Filters by company, then by kit text, clears both, and taps the first summary row.
            var t = Run("wait 2\nclick Data\nclick ImgHistory\npick comboCompany Ancestry\nshow\ntype txtKit walt\nshow\ntype txtKit \npick comboCompany 0\nselect listSummary 0\nshow\n", setup: db =>
            {
                // Four runs, two of them for the same kit, on different days of one month.
                foreach (var (kit, day, matches) in new[] { ("Ruth Ellis", 3, 8), ("Ruth Ellis", 1, 10), ("Walter Ellis", 2, 5), ("Helen Carter", 4, 7) })
                {
                    var d = new DateTime(2026, 1, day, 9, 0, 0);
                    db.Insert(new Gather_History { company = kit == "Helen Carter" ? "MyHeritage" : "Ancestry", kitIdentifier = kit, kitDescription = kit, userID = "u", requestDate = d, startDate = d, endDate = d, metricMatchCount = matches });
                }
            });
            var shows = t.Split("> show\n");
            // With the Ancestry filter the two Ancestry kits remain.
            Assert.Contains("[listSummary] 2 rows", shows[1]);
            // The lower-case "walt" matches a kit name that starts with a capital.
            Assert.Contains("[listSummary] 1 rows\n    0: Ancestry | Walter Ellis", shows[2]);
            // The tapped first row is the kit with two runs, and both are listed.
            Assert.Contains("[listDetail] 2 rows", shows[3]);
            // The header buttons sit in list rows, which the console does not click; their handlers are called as a click would.
            var page = Application.Current.MainPage.Navigation.NavigationStack.OfType<GatherHistoryPage>().Single();
            // The handler decides the column from the sender's Text, so a new Button with that
            // text serves as the click.
            page.SortSummary(new Button { Text = "Matches" }, EventArgs.Empty);
            Assert.Equal(new[] { 5, 7, 10 }, page.SummaryCollection.Select(x => x.MatchCount));
            page.SortDetail(new Button { Text = "End Date" }, EventArgs.Empty);
            // Sorting by end date puts the day-1 run before the day-3 run.
            Assert.Equal(new[] { 1, 3 }, page.DetailCollection.Select(x => x.endDate.Day));
        }
    }
}
