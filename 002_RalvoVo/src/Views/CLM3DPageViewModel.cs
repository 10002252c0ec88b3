using System.Collections.Generic;
using System.ComponentModel;
using DatabaseCore;

namespace RalvoVo.Views
{
    /// <summary>
    /// CLM3D Page View Model (CLM3DPage.xaml.cs)
    /// </summary>
    /// 
    public partial class CLM3DPageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Property Changed
        /// </summary>
        /// 
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Returns the dkList instance itself, so the page and this model share one list. Changes
        /// to its contents raise no notification.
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
        public CLM3DPageViewModel()
        {
            /// <summary>
            /// dkList Ensuring it isn't null
            /// </summary>
            /// 
            dkList = new List<DNA_Kits>();
        }
    }
    public class SelectableData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }
    public class TagSelection : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }
    public partial class SchedulingEntry : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public SchedulingEntry() : base()
        {
            // Each entry gets its own new DNA_Schedule, so entries start with separate schedule
            // records and Schedule is set before any caller reads it.
            Schedule = new DNA_Schedule();
        }
    }
}
