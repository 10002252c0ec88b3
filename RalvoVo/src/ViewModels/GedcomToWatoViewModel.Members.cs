/*
 * Declares the state that the other parts of this view model share: the chosen individual, a
 * DGedcom, the bound list and its tap command.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using DatabaseCore;
using DNAParse;

namespace RalvoVo.ViewModels
{
    public partial class GedcomToWatoViewModel
    {
        DGIndividual _selectedDGIndividual;
        DGedcom gedcom;

        public ObservableCollection<DGIndividual> DGIndividualCollection { get; set; }
        public ICommand IndividualTappedCommand { get; set; }
    }
}
