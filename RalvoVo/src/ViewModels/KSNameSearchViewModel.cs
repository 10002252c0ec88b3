/*
 * Lists the names stored under one surname for one kit and opens a tree search for the name the
 * user picks. Load must be awaited to fill NameCollection; it opens the database and replaces the
 * rows in place. Selecting only records the choice. DataGrid_SelectionChanged then pushes the
 * modal tree page with the company, the kit and the whole KSName.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using DatabaseCore;
using RalvoVo.Views.Kits;
using Xamarin.Forms;

namespace RalvoVo.ViewModels
{
    public class KSNameSearchViewModel : ViewModelBase
    {
        string _company;
        string _kitIdentifier;
        string _surname;
        KSName _selectedName;

        public ObservableCollection<KSName> NameCollection { get; set; }

        public KSNameSearchViewModel(string company, string kitIdentifier, string surname)
        {
            _company = company;
            _kitIdentifier = kitIdentifier;
            _surname = surname;
            NameCollection = new ObservableCollection<KSName>();
        }

        public async Task Load()
        {
            var dbM = new DBManager();
            dbM.ExportDir = AppSettings.DBFolder;
            await dbM.InitDB(AppSettings.DBName, false);
            // Company, kit and surname together narrow the query.
            var names = await dbM.KSLoadNames(_company, _kitIdentifier, _surname);

            NameCollection.Clear();
            foreach (var name in names)
            {
                NameCollection.Add(name);
            }
        }

        public KSName SelectedName
        {
            get { return _selectedName; }
            set
            {
                _selectedName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A name leads to the match trees that hold that person.
        /// </summary>
        public async void DataGrid_SelectionChanged()
        {
            // With no name selected, nothing opens.
            if (_selectedName != null)
            {
                var page = new KSTreeSearchPage(_company, _kitIdentifier, _selectedName);
                await Application.Current.MainPage.Navigation.PushModalAsync(page);
            }
        }
    }
}
