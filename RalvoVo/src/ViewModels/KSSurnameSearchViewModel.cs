/*
 * Loads the surnames recorded for one company and kit from the local database into a bindable
 * collection, and opens a name search page modally for the chosen surname. When anonymous mode is
 * on and a token exists, the shown surnames are replaced by values from an online lookup. The real
 * surnames are kept in a dictionary keyed by item, so the next page still searches by the real
 * name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DatabaseCore;
using RalvoVo.Views.Kits;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoVo.ViewModels
{   
    public partial class KSSurnameSearchViewModel : ViewModelBase
    {
        
        public KSSurnameSearchViewModel(string company, string kitIdentifier)
        {
            _company = company;
            _kitIdentifier = kitIdentifier;
            SurnameCollection = new ObservableCollection<KSSurname>();
            
            SurnameTappedCommand = new Command(async () => await SurnameTapped());

        }

        public async Task Load()
        {
            var dbM = new DBManager();
            dbM.ExportDir = AppSettings.DBFolder; 
            await dbM.InitDB(AppSettings.DBName, false);
            var surnames = await dbM.KSLoadSurnames(_company, _kitIdentifier);
            if (AppSettings.Anon && AppSettings.Token != null)
            {
                // Duplicates are skipped so that each surname is sent to the lookup only once.
                var nameList = new List<string>();
                foreach (var name in surnames)
                {
                    if (!nameList.Contains(name.Surname))
                        nameList.Add(name.Surname);

                }
                // A failed lookup leaves every surname as loaded.
                try
                {
                    var anonNames = await Genetic.Family.CLM3D.GFDirect.AnonNames(AppSettings.Token, nameList);
                    foreach (var name in surnames)
                    {
                        // Surnames that the lookup does not return stay unchanged.
                        if (anonNames.ContainsKey(name.Surname))
                        {
                            // The real surname is kept for the next page's query.
                            _realSurnames[name] = name.Surname;
                            name.Surname = anonNames[name.Surname];
                        }
                        
                    }
        }
                catch { }
            }


            // Clearing first lets Load run again without adding the same items twice.
            SurnameCollection.Clear();
            // Sorted by name count, highest first, with tree count breaking ties. For example,
            // counts of 5 and 3 come out as 5 then 3, and two items with 5 names are ordered by
            // whichever has more trees.
            foreach (var name in surnames.OrderByDescending(x => x.NameCount).ThenByDescending(x => x.TreeCount))
            {
                SurnameCollection.Add(name);

            }

        }

        public KSSurname SelectedSurname
        {
            get
            {
                return _selectedSurname;

            }
            set
            {
                _selectedSurname = value;
                OnPropertyChanged();
            }
        }

       
        async public void DataGrid_SelectionChanged()
        {
            await SurnameTapped();
        }

        async Task SurnameTapped()
        {

           
            // With nothing selected, no page opens.
            if (_selectedSurname != null)
            {

               
                // Uses the real surname if it was replaced, and the shown surname otherwise.
                var page = new KSNameSearchPage(_company, _kitIdentifier,  _realSurnames.TryGetValue(_selectedSurname, out var surname) ? surname : _selectedSurname.Surname) ;
                await Application.Current.MainPage.Navigation.PushModalAsync(page);

            }
        }
        async void SurnameTappedHandler()
        {
            
            await SurnameTapped();

        }
    }
}
