/*
 * Shows surnames from the local database and, for a tapped surname, the people with that name.
 * Init opens the database and fills the summary list. A tap loads the people and shows the detail
 * list and its header only when there are any. Each header list holds a single blank item that
 * renders a header row. Sort buttons pass their own text: "Last Name" alternates between ascending
 * and descending, and any other text restores the loaded order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using DatabaseCore;
using System.CodeDom.Compiler;

namespace RalvoVo.Views.People
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurnameSearchPage : ContentPage
    {
        DBManager dbM = new DBManager();
        /// <summary>
        /// Init fills summary and a surname tap fills detail, and both stay null until then.
        /// </summary>
        List<GWDSurname> summary;
        List<GWDPerson> detail;
        ObservableCollection<GWDPerson> detailHeaderCollection;
        ObservableCollection<GWDPerson> detailCollection;
        ObservableCollection<GWDSurname> summaryCollection;
        ObservableCollection<GWDSurname> summaryHeaderCollection;
        /// <summary>
        /// Holds the sort button text from the last click, or is empty after a second click on the
        /// same button, and it decides the next sort direction.
        /// </summary>
        string curOrderSummary = string.Empty;
        string curOrderDetail = string.Empty;

        public SurnameSearchPage ()
		{
			InitializeComponent();

            // summary is still null here, so the list starts empty until Init fills it.
            SummaryCollection = new ObservableCollection<GWDSurname>(this.summary ?? new List<GWDSurname>());
            listSummary.ItemsSource = SummaryCollection;

            listDetail.IsVisible = false;
            DetailCollection = new ObservableCollection<GWDPerson>();
            listDetail.ItemsSource = DetailCollection;

            SummaryHeaderCollection = new ObservableCollection<GWDSurname>();
            SummaryHeaderCollection.Add(new GWDSurname());
            listSummaryHeader.ItemsSource = SummaryHeaderCollection;

            DetailHeaderCollection = new ObservableCollection<GWDPerson>();
            DetailHeaderCollection.Add(new GWDPerson());
            listDetailHeader.ItemsSource = DetailHeaderCollection;
            listDetailHeader.IsVisible = false;
        }

        public async Task Init()
        {
            string saveFolder = AppSettings.DBFolder;
            string dbName = AppSettings.DBName;

            dbM.ExportDir = saveFolder;
            await dbM.InitDB(dbName, false);
            summary = await dbM.LoadSurname("", 0m, 9000m);
            // An empty sort key shows the surnames in the order the database returned them.
            DisplaySummary(string.Empty, false);
        }

        public void SortDetail(object sender, EventArgs args)
        {
            Button b = sender as Button;

            // The direction is chosen before curOrderDetail is updated. Trace: starting empty, a
            // first click on "Last Name" sorts ascending and stores the text. A second click
            // matches, so it sorts descending and clears the text. A third click sorts ascending
            // again.
            DisplayDetail(b.Text, true);

            if (curOrderDetail == b.Text)
                curOrderDetail = string.Empty;
            else
                curOrderDetail = b.Text;
        }

        void DisplayDetail(string sortBy, bool newClick)
        {
            try
            {
                // Errors from clearing the current collection are ignored, because a new
                // collection replaces it below.
                DetailCollection.Clear();
            }
            catch { }

            // Expects detail to have been loaded by a surname tap.
            List<GWDPerson> li = this.detail;

            switch (sortBy)
            {
                case "Last Name":
                    if (this.curOrderDetail == sortBy && newClick == true)
                        DetailCollection = new ObservableCollection<GWDPerson>(li.OrderByDescending(x => x.LastName));
                    else
                        DetailCollection = new ObservableCollection<GWDPerson>(li.OrderBy(x => x.LastName));
                    break;

                default:
                    DetailCollection = new ObservableCollection<GWDPerson>(li);
                    break;
            }
            // The properties raise no change notification, so the list sees the new collection
            // only through this ItemsSource assignment.
            listDetail.ItemsSource = DetailCollection;
        }

        public void SortSummary(object sender, EventArgs args)
        {
            Button b = sender as Button;

            DisplaySummary(b.Text, true);

            // Uses the same toggle as SortDetail but tracks it separately, so the summary and
            // detail orders do not affect each other.
            if (curOrderSummary == b.Text)
                curOrderSummary = string.Empty;
            else
                curOrderSummary = b.Text;
        }

        void DisplaySummary(string sortBy, bool newClick)
        {
            try
            {
                SummaryCollection.Clear();
            }
            catch { }

            List<GWDSurname> li = this.summary;

            switch (sortBy)
            {
                case "Last Name":
                    if (this.curOrderSummary == sortBy && newClick == true)
                        SummaryCollection = new ObservableCollection<GWDSurname>(li.OrderByDescending(x => x.LastName));
                    else
                        SummaryCollection = new ObservableCollection<GWDSurname>(li.OrderBy(x => x.LastName));
                    break;

                default:
                    SummaryCollection = new ObservableCollection<GWDSurname>(li);
                    break;
            }
            listSummary.ItemsSource = SummaryCollection;
        }

        async void SummaryTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null)
                return;

            await LoadSurname(e.Item as GWDSurname);
        }

        async Task LoadSurname(GWDSurname obj)
        {
            try
            {
                // detail is replaced before the Files check, so a later detail sort uses this
                // surname's people even when the list stays hidden.
                detail = await dbM.LoadSurnamePeople(obj.LastName);
                if (obj.Files == 0)
                {
                    // When Files is zero only the list is hidden, and the header keeps its
                    // previous visibility.
                    listDetail.IsVisible = false;
                    return;
                }

                DetailCollection = new ObservableCollection<GWDPerson>(detail);
                listDetail.ItemsSource = DetailCollection;
                if (DetailCollection.Count > 0)
                {
                    listDetailHeader.IsVisible = true;
                    listDetail.IsVisible = true;
                }
                else
                {
                    listDetailHeader.IsVisible = false;
                    listDetail.IsVisible = false;
                }
            }
            catch { }
        }

        public ObservableCollection<GWDPerson> DetailHeaderCollection
        {
            get { return detailHeaderCollection; }
            set
            {
                detailHeaderCollection = value;
            }
        }

        /// <summary>
        /// These are plain wrappers around the fields, so setting one does not change any bound
        /// list on its own.
        /// </summary>
        public ObservableCollection<GWDPerson> DetailCollection
        {
            get { return detailCollection; }
            set
            {
                detailCollection = value;
            }
        }

        public ObservableCollection<GWDSurname> SummaryCollection
        {
            get { return summaryCollection; }
            set
            {
                summaryCollection = value;
            }
        }

        public ObservableCollection<GWDSurname> SummaryHeaderCollection
        {
            get { return summaryHeaderCollection; }
            set
            {
                summaryHeaderCollection = value;
            }
        }
    }
}
