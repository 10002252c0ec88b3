/*
 * Loads the family-tree records for one company, kit and name from the local database and exposes
 * them in an observable collection for binding. Load must be called before the collection holds
 * anything, because the constructor only creates it empty. When anonymisation is on and a token
 * exists, match names are swapped for names returned by a remote call before display. The two tap
 * commands open a tree's own link or its match link in the system browser.
 */
using DatabaseCore;
using Genetic.Family.CLM3D;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace RalvoVo.ViewModels
{
    public partial class KSTreeSearchViewModel : ViewModelBase
    {
        public KSTreeSearchViewModel(string company, string kitIdentifier, KSName ksName)
        {
            _company = company;
            _kitIdentifier = kitIdentifier;
            _ksName = ksName;
            TreeCollection = new ObservableCollection<KSTree>();

            // Both commands wrap async handlers, and each handler does nothing when passed a null
            // tree.
            TreeTappedCommand = new Command<KSTree>(async t => await TreeTapped(t));
            MatchTappedCommand = new Command<KSTree>(async t => await MatchTapped(t));
        }

        public async Task Load()
        {
            DBManager dbM = new DBManager();
            dbM.ExportDir = AppSettings.DBFolder;
            // The database must finish initialising before trees are queried, and ExportDir is set
            // first.
            await dbM.InitDB(AppSettings.DBName, false);
            List<KSTree> trees = await dbM.KSLoadTrees(_company, _kitIdentifier, _ksName);

            // Anonymise?
            if (AppSettings.Anon == true && AppSettings.Token != null)
            {
                List<string> nameList = new List<string>();
                foreach (KSTree st in trees)
                {
                    // The "Match: " prefix is stripped and duplicates are skipped, so "Match: Ann
                    // Lee" appears once as "Ann Lee" in the request.
                    if (!nameList.Contains(st.MatchName.Replace("Match: ", "")))
                        nameList.Add(st.MatchName.Replace("Match: ", ""));
                }

                try
                {
                    Dictionary<string, string> anonNames = await GFDirect.AnonNames(AppSettings.Token, nameList);
                    foreach (KSTree st in trees)
                    {
                        // Only names with a returned entry are replaced, with the prefix added
                        // back; if the call throws, every name stays unchanged.
                        if (anonNames.ContainsKey(st.MatchName.Replace("Match: ", "")) == true)
                            st.MatchName = "Match: " + anonNames[st.MatchName.Replace("Match: ", "")];
                    }
                }
                catch
                {
                    // Ignore any issues
                }
            }

            // Clearing first keeps repeated Load calls from duplicating rows.
            TreeCollection.Clear();
            foreach (KSTree tr in trees)
            {
                TreeCollection.Add(tr);
            }
        }

        public KSTree SelectedTree
        {
            get
            {
                return _selectedTree;
            }
            set
            {
                _selectedTree = value;
                OnPropertyChanged("SelectedTree");
            }
        }

        async Task MatchTapped(KSTree tree)
        {
            if (tree != null)
            {
                try
                {
                    // A null or malformed link makes the Uri constructor throw, and that is
                    // swallowed here.
                    Device.OpenUri(new Uri(tree.MatchLink));
                }
                catch
                {
                    // Ignore any issues
                }
            }

            await Task.CompletedTask;
        }

        async Task TreeTapped(KSTree tree)
        {
            if (tree != null)
            {
                try
                {
                    Device.OpenUri(new Uri(tree.TreeLink));
                }
                catch
                {
                    // Ignore any issues
                }
            }

            await Task.CompletedTask;
        }


    }
}
