/*
 * Holds view-model state for binding to views. CLM3DPageViewModel exposes a list of DNA_Kits that
 * is created empty when the model is built. TagSelection keeps a name and separate include and
 * exclude flags, and raises PropertyChanged on each set. SchedulingEntry gives every new entry its
 * own DNA_Schedule.
 */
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
        private List<DNA_Kits> dkList;
        /// <summary>
        /// Only a getter is offered, so callers cannot swap the list but can fill or clear the same
        /// instance, which is never null after construction.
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

        private string name;
        private bool include;
        private bool exclude;

        public string Name
        {
            get { return name; }
            // Raises the event on every set, even with an unchanged value, so bound views refresh
            // each time.
            set { name = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Name")); }
        }
        public bool Include
        {
            get { return include; }
            set { include = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Include")); }
        }
        /// <summary>
        /// Nothing ties this flag to Include, so both may be true at once.
        /// </summary>
        public bool Exclude
        {
            get { return exclude; }
            set { exclude = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Exclude")); }
        }
    }
    public partial class SchedulingEntry : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Each entry gets a fresh DNA_Schedule here rather than starting without one.
        /// </summary>
        public SchedulingEntry() : base()
        {
            Schedule = new DNA_Schedule();
        }
    }
}
