/*
 * Shows a history of data-gathering runs, grouped by company and kit. Init opens the database,
 * loads a summary list and a full list of runs into memory, and binds the summary list to the
 * page. The company picker, the kit text box and the header buttons each rebuild the summary view
 * from the full in-memory summary list, so only the current picker and text values apply. Tapping
 * a summary row copies that kit's runs from the full list into the detail view, and the detail
 * header buttons then sort only those rows. Init must finish before any filter, sort or tap,
 * because both lists stay null until then.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DatabaseCore;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GatherHistoryPage : ContentPage
    {
        #region member variables
        /// <summary>
        /// Configured and opened only in Init, which is the only place this page reads from it.
        /// </summary>
        DBManager dbM = new DBManager();
        /// <summary>
        /// Every run loaded by Init, kept whole. The detail view copies matching rows out of it and
        /// never filters it in place.
        /// </summary>
        List<Gather_History> detail = null;
        /// <summary>
        /// Full summary as loaded by Init. DisplaySummary filters a new list from it each time, so
        /// this keeps load order and is the base for the unsorted view.
        /// </summary>
        List<Gather_History_Summary> summary = null;
        ObservableCollection<Gather_History> detailHeaderCollection = null;
        ObservableCollection<Gather_History> detailCollection = null;
        ObservableCollection<Gather_History_Summary> summaryCollection = null;
        ObservableCollection<Gather_History_Summary> summaryHeaderCollection = null;
        /// <summary>
        /// Column last sorted ascending by a header click, or empty. A click on that same column
        /// sorts descending and empties this again, so repeated clicks alternate ascending,
        /// descending, ascending.
        /// </summary>
        string curOrderSummary = string.Empty;
        /// <summary>
        /// Same toggle state as curOrderSummary, for the detail header buttons. It is not reset
        /// when another kit is tapped, so the first sort of a new kit's runs may come out
        /// descending.
        /// </summary>
        string curOrderDetail = string.Empty;
        #endregion
        public GatherHistoryPage()
        {
            this.InitializeComponent();
            // The empty first entry stands for no company, which DisplaySummary treats as no
            // company filter.
            comboCompany.Items.Add(string.Empty);
            comboCompany.Items.Add("Ancestry");
            comboCompany.Items.Add("23andMe");
            comboCompany.Items.Add("FTDNA");
            comboCompany.Items.Add("MyHeritage");
            comboCompany.Items.Add("GEDmatch");

            // Holds one blank item so that the header list shows exactly one row.
            SummaryHeaderCollection = new ObservableCollection<Gather_History_Summary>();
            SummaryHeaderCollection.Add(new Gather_History_Summary());
            this.listSummaryHeader.ItemsSource = SummaryHeaderCollection;

            //setup grid for detail
            listDetail.IsVisible = false;
            // Bound while still empty; DisplayDetail(Gather_History_Summary) later fills whichever
            // instance is bound at that time.
            DetailCollection = new ObservableCollection<Gather_History>();
            this.listDetail.ItemsSource = DetailCollection;
            DetailHeaderCollection = new ObservableCollection<Gather_History>();
            DetailHeaderCollection.Add(new Gather_History());
            this.listDetailHeader.ItemsSource = DetailHeaderCollection;
            // Both detail lists stay hidden until a tapped kit has more than one run.
            listDetailHeader.IsVisible = false;
        }

        /// <summary>
        /// Loads both lists, then shows the summary in load order with no filter or sort applied.
        /// </summary>
        public async Task Init()
        {
            string saveFolder = AppSettings.DBFolder;
            string dbName = AppSettings.DBName;
            dbM.ExportDir = saveFolder;

            await dbM.InitDB(dbName, false);
            summary = await dbM.LoadGatherHistorySummary();
            detail = await dbM.LoadGatherHistory();

            SummaryCollection = new ObservableCollection<Gather_History_Summary>();
            foreach (Gather_History_Summary h in summary)
                SummaryCollection.Add(h);
            listSummary.ItemsSource = SummaryCollection;
        }

        #region events
        /// <summary>
        /// The button's Text is the sort key, so it must match a case label in DisplaySummary
        /// exactly. The sort runs before the toggle update: a first click on Kit sees an empty
        /// curOrderSummary, sorts ascending and stores Kit; a second click sees Kit, sorts
        /// descending and clears it.
        /// </summary>
        public void SortSummary(object sender, EventArgs args)
        {
            Button b = sender as Button;
            DisplaySummary(b.Text, true);

            if (curOrderSummary == b.Text) curOrderSummary = string.Empty;
            else curOrderSummary = b.Text;
        }

        /// <summary>
        /// Applies the company filter, then the kit filter, then the sort. With newClick false, as
        /// on filter changes, it always sorts ascending by the stored column, or keeps load order
        /// when none is stored, as happens right after a descending click.
        /// </summary>
        void DisplaySummary(string sortBy, bool newClick)
        {
            try
            {
                // Empties the collection still bound to the list before a new one replaces it. The
                // catch absorbs the null collection before Init.
                SummaryCollection.Clear();
            }
            catch
            {

            }
            List<Gather_History_Summary> list = summary;

            #region company
            try
            {
                // Exact, case-sensitive match on the picker text. No selection or the empty entry
                // skips this filter.
                if (comboCompany.SelectedItem != null && !string.IsNullOrEmpty(comboCompany.SelectedItem.ToString()))
                    list = list.Where(x => x.company == comboCompany.SelectedItem.ToString()).ToList();
            }
            catch
            {

            }
            #endregion
            #region kit
            try
            {
                // Case-insensitive substring match, so typing "kit" keeps a description of "Main
                // Kit 2". Rows with a null kitDescription are dropped whenever any text is
                // entered.
                if (!string.IsNullOrEmpty(txtKit.Text)) list = list.Where(x => x.kitDescription != null && x.kitDescription.ToLower().Contains(txtKit.Text.ToLower())).ToList();
            }
            catch
            {

            }
            #endregion
            // Any unmatched key, including the empty string, falls to default and keeps the
            // filtered load order.
            switch (sortBy)
            {
                case "Company":
                    // Sorts descending only when this column is the stored one and the call came
                    // from a click. The single & evaluates both sides, which gives the same result
                    // as && here.
                    if (curOrderSummary == sortBy & newClick == true) SummaryCollection = new ObservableCollection<Gather_History_Summary>(list.OrderByDescending(x => x.company));
                    else SummaryCollection = new ObservableCollection<Gather_History_Summary>(list.OrderBy(x => x.company));
                    break;
                case "Kit":
                    if (curOrderSummary == sortBy & newClick == true) SummaryCollection = new ObservableCollection<Gather_History_Summary>(list.OrderByDescending(x => x.kitDescription));
                    else SummaryCollection = new ObservableCollection<Gather_History_Summary>(list.OrderBy(x => x.kitDescription));
                    break;
                case "Last Requested":
                    if (curOrderSummary == sortBy & newClick == true) SummaryCollection = new ObservableCollection<Gather_History_Summary>(list.OrderByDescending(x => x.LastRequestDate));
                    else SummaryCollection = new ObservableCollection<Gather_History_Summary>(list.OrderBy(x => x.LastRequestDate));
                    break;
                // The cM button sorts by MinCM alone.
                case "cM":
                    if (curOrderSummary == sortBy & newClick == true) SummaryCollection = new ObservableCollection<Gather_History_Summary>(list.OrderByDescending(x => x.MinCM));
                    else SummaryCollection = new ObservableCollection<Gather_History_Summary>(list.OrderBy(x => x.MinCM));
                    break;
                case "Matches":
                    if (curOrderSummary == sortBy & newClick == true) SummaryCollection = new ObservableCollection<Gather_History_Summary>(list.OrderByDescending(x => x.MatchCount));
                    else SummaryCollection = new ObservableCollection<Gather_History_Summary>(list.OrderBy(x => x.MatchCount));
                    break;
                case "ICW":
                    if (curOrderSummary == sortBy & newClick == true) SummaryCollection = new ObservableCollection<Gather_History_Summary>(list.OrderByDescending(x => x.ICWCount));
                    else SummaryCollection = new ObservableCollection<Gather_History_Summary>(list.OrderBy(x => x.ICWCount));
                    break;
                case "Trees":
                    if (curOrderSummary == sortBy & newClick == true) SummaryCollection = new ObservableCollection<Gather_History_Summary>(list.OrderByDescending(x => x.TreeCount));
                    else SummaryCollection = new ObservableCollection<Gather_History_Summary>(list.OrderBy(x => x.TreeCount));
                    break;
                case "Chromo":
                    if (curOrderSummary == sortBy & newClick == true) SummaryCollection = new ObservableCollection<Gather_History_Summary>(list.OrderByDescending(x => x.ChromoCount));
                    else SummaryCollection = new ObservableCollection<Gather_History_Summary>(list.OrderBy(x => x.ChromoCount));
                    break;
                default:
                    SummaryCollection = new ObservableCollection<Gather_History_Summary>(list);
                    break;
            }
            // Rebinding is needed because the property setter raises no change notification, so
            // the list would otherwise keep the old, cleared collection.
            listSummary.ItemsSource = SummaryCollection;
        }

        /// <summary>
        /// Same click toggle as SortSummary, kept in curOrderDetail.
        /// </summary>
        public void SortDetail(object sender, EventArgs args)
        {
            Button b = sender as Button;
            DisplayDetail(b.Text, true);

            if (curOrderDetail == b.Text) curOrderDetail = "";
            else curOrderDetail = b.Text;
        }

        /// <summary>
        /// Only SortDetail calls this overload, always with newClick true. Before any kit is
        /// tapped, DetailCollection is empty, so the result is empty too.
        /// </summary>
        void DisplayDetail(string sortBy, bool newClick)
        {
            // Only the tapped kit's runs, which DetailCollection holds, are sorted.
            List<Gather_History> list = DetailCollection.ToList();
            // ToList above has already copied the rows. Clearing before the copy would leave
            // nothing to sort.
            try
            {
                DetailCollection.Clear();
            }
            catch
            {

            }

            switch (sortBy)
            {
                case "Requested Date":
                    if (curOrderDetail == sortBy & newClick == true) DetailCollection = new ObservableCollection<Gather_History>(list.OrderByDescending(x => x.requestDate));
                    else DetailCollection = new ObservableCollection<Gather_History>(list.OrderBy(x => x.requestDate));
                    break;
                case "Start Date":
                    if (curOrderDetail == sortBy & newClick == true) DetailCollection = new ObservableCollection<Gather_History>(list.OrderByDescending(x => x.startDate));
                    else DetailCollection = new ObservableCollection<Gather_History>(list.OrderBy(x => x.startDate));
                    break;
                case "End Date":
                    if (curOrderDetail == sortBy & newClick == true) DetailCollection = new ObservableCollection<Gather_History>(list.OrderByDescending(x => x.endDate));
                    else DetailCollection = new ObservableCollection<Gather_History>(list.OrderBy(x => x.endDate));
                    break;
                case "cM Request":
                    if (curOrderDetail == sortBy & newClick == true) DetailCollection = new ObservableCollection<Gather_History>(list.OrderByDescending(x => x.minCM));
                    else DetailCollection = new ObservableCollection<Gather_History>(list.OrderBy(x => x.minCM));
                    break;
                // Sorts by metricMinCM alone.
                case "Final cM Range":
                    if (curOrderDetail == sortBy & newClick == true) DetailCollection = new ObservableCollection<Gather_History>(list.OrderByDescending(x => x.metricMinCM));
                    else DetailCollection = new ObservableCollection<Gather_History>(list.OrderBy(x => x.metricMinCM));
                    break;
                case "Matches":
                    if (curOrderDetail == sortBy & newClick == true) DetailCollection = new ObservableCollection<Gather_History>(list.OrderByDescending(x => x.metricMatchCount));
                    else DetailCollection = new ObservableCollection<Gather_History>(list.OrderBy(x => x.metricMatchCount));
                    break;
                case "ICW":
                    if (curOrderDetail == sortBy & newClick == true) DetailCollection = new ObservableCollection<Gather_History>(list.OrderByDescending(x => x.metricICWCount));
                    else DetailCollection = new ObservableCollection<Gather_History>(list.OrderBy(x => x.metricICWCount));
                    break;
                case "Trees":
                    if (curOrderDetail == sortBy & newClick == true) DetailCollection = new ObservableCollection<Gather_History>(list.OrderByDescending(x => x.metricTreeCount));
                    else DetailCollection = new ObservableCollection<Gather_History>(list.OrderBy(x => x.metricTreeCount));
                    break;
                case "Chromo":
                    if (curOrderDetail == sortBy & newClick == true) DetailCollection = new ObservableCollection<Gather_History>(list.OrderByDescending(x => x.metricChromoCount));
                    else DetailCollection = new ObservableCollection<Gather_History>(list.OrderBy(x => x.metricChromoCount));
                    break;
                default:
                    DetailCollection = new ObservableCollection<Gather_History>(list);
                    break;
            }
            // A new instance was created in the switch, so the list must be pointed at it.
            this.listDetail.ItemsSource = DetailCollection;
        }

        /// <summary>
        /// Shows the runs of the tapped summary row in the detail view.
        /// </summary>
        void SummaryTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null)
            {
                Gather_History_Summary h = e.Item as Gather_History_Summary;
                DisplayDetail(h);
            }
        }
        /// <summary>
        /// Adds into the collection currently bound to listDetail, so no rebind is needed;
        /// ObservableCollection reports each Add to the list.
        /// </summary>
        void DisplayDetail(Gather_History_Summary obj)
        {
            try
            {
                DetailCollection.Clear();
            }
            catch
            {

            }
            foreach (Gather_History h in detail)
            {
                // A run belongs to the tapped kit only when both company and kitIdentifier match.
                if (h.company == obj.company && h.kitIdentifier == obj.kitIdentifier)
                    DetailCollection.Add(h);
            }
            // Only a kit with two or more runs shows the detail. With one matching run, the panels
            // are hidden and the labels blanked, even though DetailCollection still holds that
            // run.
            if (DetailCollection.Count > 1)
            {
                listDetail.IsVisible = true;
                listDetailHeader.IsVisible = true;
                lblCompany.Text = obj.company;
                lblKitDescription.Text = obj.kitDescription;
                lblKitIdentifier.Text = "GMP ID: " + obj.kitIdentifier;
            }
            else
            {
                listDetail.IsVisible = false;
                listDetailHeader.IsVisible = false;
                lblCompany.Text = string.Empty;
                lblKitDescription.Text = string.Empty;
                lblKitIdentifier.Text = string.Empty;
            }

        }

        /// <summary>
        /// A filter change re-applies the stored sort column without toggling it.
        /// </summary>
        void comboCompany_SelectedIndexChanged(object sender, EventArgs e)
        {
            DisplaySummary(curOrderSummary, false);
        }

        /// <summary>
        /// Runs on every keystroke, rebuilding the summary view each time.
        /// </summary>
        void txtKit_Changed(object sender, TextChangedEventArgs e)
        {
            DisplaySummary(curOrderSummary, false);
        }
        #endregion

        #region properties
        /// <summary>
        /// Plain wrappers over the fields with no change notification. Bindings see a new
        /// collection only through the explicit ItemsSource assignments.
        /// </summary>
        public ObservableCollection<Gather_History> DetailHeaderCollection
        {
            get { return detailHeaderCollection; }
            set { detailHeaderCollection = value; }
        }
        public ObservableCollection<Gather_History> DetailCollection
        {
            get { return detailCollection; }
            set { detailCollection = value; }
        }
        public ObservableCollection<Gather_History_Summary> SummaryCollection
        {
            get { return summaryCollection; }
            set { summaryCollection = value; }
        }
        public ObservableCollection<Gather_History_Summary> SummaryHeaderCollection
        {
            get { return summaryHeaderCollection; }
            set { summaryHeaderCollection = value; }
        }
        #endregion
    }
}
