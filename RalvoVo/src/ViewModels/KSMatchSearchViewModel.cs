/*
 * Lists the matches of one kit according to its company, lets the user edit notes on them, and
 * sends chosen Ancestry matches to a group page. Load opens the database, keeps it in _dbM for
 * later note updates, and fills MatchCollection from that company's own query. Only the Ancestry
 * query receives the surname and given-name filter. NotesChanged therefore needs Load to have run
 * first. AddGroup reads the rows selected in DataGrid, not SelectedMatch.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DatabaseCore;
using RalvoVo.Views.Kits;
using Xamarin.Forms;

namespace RalvoVo.ViewModels
{
    public class KSMatchSearchViewModel : ViewModelBase
    {
        string _company;
        string _kitIdentifier;
        string _surname;
        string _given;
        KSMatch _selectedMatch;
        /// <summary>
        /// The database opened by Load, kept for NotesChanged; it is null until Load has run.
        /// </summary>
        DBManager _dbM;

        public ObservableCollection<KSMatch> MatchCollection { get; set; }
        public ICommand AddGroupCommand { get; set; }

        /// <summary>
        /// With a surname and given name, only matches whose tree holds that person are listed.
        /// </summary>
        public KSMatchSearchViewModel(string company, string kitIdentifier, string surname, string given)
        {
            _company = company;
            _kitIdentifier = kitIdentifier;
            _surname = surname;
            _given = given;
            MatchCollection = new ObservableCollection<KSMatch>();

            AddGroupCommand = new Command(async () => await AddGroup());
        }

        public async Task Load()
        {
            var dbM = _dbM = new DBManager();
            dbM.ExportDir = AppSettings.DBFolder;
            await dbM.InitDB(AppSettings.DBName, false);

            List<KSMatch> matches;
            // An unknown company name gives an empty list rather than an error.
            switch (_company)
            {
                case "Ancestry":
                    matches = await dbM.GetAncestryMatchDataForGuid(_kitIdentifier, _surname, _given);
                    break;
                case "FTDNA":
                    // The FTDNA and MyHeritage queries take only the kit identifier, so a surname
                    // or given name passed in has no effect for them.
                    matches = await dbM.GetFTDNAMatchDataForGuid_KS(_kitIdentifier);
                    break;
                case "MyHeritage":
                    matches = await dbM.GetMHMatchDataForGuid_KS(_kitIdentifier);
                    break;
                default:
                    matches = new List<KSMatch>();
                    break;
            }

            MatchCollection.Clear();
            foreach (var match in matches)
            {
                MatchCollection.Add(match);
            }
        }

        public KSMatch SelectedMatch
        {
            get { return _selectedMatch; }
            set
            {
                _selectedMatch = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// An edited note is saved at once; notes are stored for Ancestry matches.
        /// </summary>
        public async void NotesChanged(KSMatch match, string notes)
        {
            // Null and empty notes count as equal, so clearing an already blank note writes
            // nothing. For example, an old null and a new "" are skipped.
            if (match == null || (match.Notes ?? "") == (notes ?? ""))
                return;
            // The match object is changed before the database write, so the grid shows the new
            // note at once.
            match.Notes = notes;
            await _dbM.UpdateKSMatchNotes(match);
        }

        /// <summary>
        /// Groups exist on Ancestry only; the chosen rows go to the add-group page.
        /// </summary>
        async Task AddGroup()
        {
            // The grid's multiple selection decides the rows, not SelectedMatch.
            var matches = DataGrid.SelectedItems.Cast<KSMatch>().ToList();
            // For any other company, or with no rows chosen, the command does nothing.
            if (_company == "Ancestry" && matches.Count > 0)
            {
                var page = new KSMatchSearchAddGroupPage(_kitIdentifier, matches);
                await Application.Current.MainPage.Navigation.PushModalAsync(page);
            }
        }
    }
}
