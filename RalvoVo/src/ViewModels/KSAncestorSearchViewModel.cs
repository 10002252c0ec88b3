/*
 * Lists the ancestors stored for one kit of one company and opens a match search for the ancestor
 * the user picks. The page must await Load before the list has rows. Load opens the database anew
 * on each call and replaces the collection's contents. The selection setter only records the
 * choice; navigation happens when DataGrid_SelectionChanged is called.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using DatabaseCore;
using RalvoVo.Views.Kits;
using Xamarin.Forms;

namespace RalvoVo.ViewModels
{
    public class KSAncestorSearchViewModel : ViewModelBase
    {
        string _company;
        string _kitIdentifier;
        KSName _selectedAncestor;

        public ObservableCollection<KSName> AncestorCollection { get; set; }

        public KSAncestorSearchViewModel(string company, string kitIdentifier)
        {
            _company = company;
            _kitIdentifier = kitIdentifier;
            AncestorCollection = new ObservableCollection<KSName>();
        }

        public async Task Load()
        {
            var dbM = new DBManager();
            dbM.ExportDir = AppSettings.DBFolder;
            await dbM.InitDB(AppSettings.DBName, false);
            var ancestors = await dbM.KSLoadAncestors(_company, _kitIdentifier);

            // Cleared and refilled in place, so bindings to this collection see the new rows.
            AncestorCollection.Clear();
            foreach (var ancestor in ancestors)
            {
                AncestorCollection.Add(ancestor);
            }
        }

        public KSName SelectedAncestor
        {
            get { return _selectedAncestor; }
            set
            {
                _selectedAncestor = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// An ancestor leads to the matches whose trees hold that person.
        /// </summary>
        public async void DataGrid_SelectionChanged()
        {
            // With no ancestor selected, for example after the grid clears its selection, nothing
            // opens.
            if (_selectedAncestor != null)
            {
                // The ancestor's Surname and Name become the surname and given-name filters of the
                // modal match page.
                var page = new KSMatchSearchPage(_company, _kitIdentifier, _selectedAncestor.Surname, _selectedAncestor.Name);
                await Application.Current.MainPage.Navigation.PushModalAsync(page);
            }
        }
    }
}
