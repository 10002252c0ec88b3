/*
 * Declares the state of the tree search view model: company, kit, the KSName being searched, the
 * selected tree, the bound tree list and two tap commands.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using DatabaseCore;

namespace RalvoVo.ViewModels
{
    public partial class KSTreeSearchViewModel
    {
        string _company;
        string _kitIdentifier;
        KSName _ksName;
        KSTree _selectedTree;

        public ObservableCollection<KSTree> TreeCollection { get; set; }
        public ICommand TreeTappedCommand { get; set; }
        public ICommand MatchTappedCommand { get; set; }
    }
}
