/*
 * Lists every kit stored in the database. When the user picks one, it pushes a modal page chosen
 * by the flags given at construction. Load must be awaited to fill KitCollection; it opens the
 * database and replaces the rows in place. Each target page receives the picked kit's company and
 * identifier.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using DatabaseCore;
using RalvoVo.Views.Kits;
using Xamarin.Forms;

namespace RalvoVo.ViewModels
{
    public class KSKitSearchViewModel : ViewModelBase
    {
        /// <summary>
        /// True when the page was opened from Matches; it is checked before _ancestors.
        /// </summary>
        bool _fromMatch;
        bool _ancestors;
        KSKit _selectedKit;

        public ObservableCollection<KSKit> KitCollection { get; set; }

        /// <summary>
        /// Opened from People, a kit leads to its surnames (or, from Ancestors, to its common ancestors);
        /// opened from Matches, to its matches.
        /// </summary>
        public KSKitSearchViewModel(bool fromMatch, bool ancestors = false)
        {
            _fromMatch = fromMatch;
            _ancestors = ancestors;
            KitCollection = new ObservableCollection<KSKit>();
        }

        public async Task Load()
        {
            var dbM = new DBManager();
            dbM.ExportDir = AppSettings.DBFolder;
            await dbM.InitDB(AppSettings.DBName, false);
            var kits = await dbM.KSLoadKits();

            // Refilled in place so the grid keeps its bound collection.
            KitCollection.Clear();
            foreach (var kit in kits)
            {
                KitCollection.Add(kit);
            }
        }

        public KSKit SelectedKit
        {
            get { return _selectedKit; }
            set
            {
                _selectedKit = value;
                OnPropertyChanged();
            }
        }

        public async void DataGrid_SelectionChanged()
        {
            // Nothing opens until a kit is selected, for example when the grid clears its
            // selection.
            if (_selectedKit == null)
                return;

            Page page;
            // _fromMatch is checked first, so with both flags true the match page opens. With both
            // false the surname page opens.
            if (_fromMatch)
                page = new KSMatchSearchPage(_selectedKit.Company, _selectedKit.KitIdentifier);
            else if (_ancestors)
                page = new KSAncestorSearchPage(_selectedKit.Company, _selectedKit.KitIdentifier);
            else
                page = new KSSurnameSearchPage(_selectedKit.Company, _selectedKit.KitIdentifier);
            await Application.Current.MainPage.Navigation.PushModalAsync(page);
        }
    }
}
