using System.Collections.Generic;
using System.ComponentModel;
using DatabaseCore;

namespace RalvoVo.Views
{
    /// <summary>
    /// CMA Page View Model (CMAPage.xaml.cs)
    /// </summary>
    /// 
    public partial class CMAPageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Property Changed
        /// </summary>
        /// 
        public event PropertyChangedEventHandler PropertyChanged;
        private List<DNA_Kits> dkList;
        /// <summary>
        /// Returns the same list instance held in dkList, not a copy. Edits to it change the
        /// model's data, and List raises no add or remove notice to bindings.
        /// </summary>
        public List<DNA_Kits> dkLists
        {
            get
            {
                return dkList;
            }
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// 
        public CMAPageViewModel()
        {
            /// <summary>
            /// dkList Ensuring it isn't null
            /// </summary>
            /// 
            dkList = new List<DNA_Kits>();
        }
    }
}
