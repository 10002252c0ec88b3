/*
 * Declares the state of the surname search view model: company and kit, the selected surname, a
 * map from each surname to a string that starts empty, the bound list and its tap command.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using DatabaseCore;

namespace RalvoVo.ViewModels
{
    public partial class KSSurnameSearchViewModel
    {
        string _company;
        string _kitIdentifier;
        KSSurname _selectedSurname;
        Dictionary<KSSurname, string> _realSurnames = new Dictionary<KSSurname, string>();

        public ObservableCollection<KSSurname> SurnameCollection { get; set; }
        public ICommand SurnameTappedCommand { get; set; }
    }
}
