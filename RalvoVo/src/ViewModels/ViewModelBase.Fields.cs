/*
 * Declares, without logic, the fields and bound members that the other parts of ViewModelBase
 * share: filter state, the grid, search bar and filter page it acts on, navigation commands and
 * colours, and the web, instruction and tag members.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using RalvoVo.Views;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;

namespace RalvoVo.ViewModels
{
    /// <summary>
    /// The state behind the grid filter, the navigation bar and the members the view models bind.
    /// </summary>
    public partial class ViewModelBase
    {
        private string filterText;
        private Dictionary<string, string> filterTexts;
        private string selectedCondition;
        private string selectedColumn;

        public List<GridColumn> HiddenSearchField { get; set; }
        public SfDataGrid DataGrid { get; set; }
        public SearchBar SearchBar { get; set; }
        public FilterSearchViewPage FilterSearch { get; set; }

        protected bool _hideBackButton;
        /// <summary>
        /// HeaderContentView passes its own BackButtonPanel to the NavigationViewModel constructor
        /// when it is built.
        /// </summary>
        protected StackLayout BackButtonPanel;
        public Command GoBack { get; set; }
        public Command LogoutCommand { get; set; }

        /// <summary>
        /// Each navigation section has a pair: a background colour and a text colour.
        /// </summary>
        protected Color homeBackColor, homeNavTextColor;
        protected Color gatherBackColor, gatherNavTextColor;
        protected Color autosomalBackColor, autosomalNavTextColor;
        protected Color peopleBackColor, peopleNavTextColor;
        protected Color dataBackColor, dataNavTextColor;
        protected Color ftDNABackColor, ftDNATextColor;

        public ICommand OpenWebCommand { get; set; }
        public string Instructions { get; set; }
        public Command ShowHide { get; set; }
        public ObservableCollection<TagSelection> TagCollection { get; set; }
    }
}
