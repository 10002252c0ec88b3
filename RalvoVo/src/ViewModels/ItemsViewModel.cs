/*
 * Collects the items that NewItemPage publishes through MessagingCenter under "AddItem" into a
 * bound list.
 */
using System.Collections.ObjectModel;
using RalvoVo.Models;
using RalvoVo.Views;
using Xamarin.Forms;

namespace RalvoVo.ViewModels
{
    /// <summary>
    /// Holds the items added through NewItemPage; there is no store to load them from.
    /// </summary>
    public class ItemsViewModel : ViewModelBase
    {
        private bool isBusy;

        public string Title { get; set; } = "Browse";
        public ObservableCollection<Item> Items { get; set; }
        public Command LoadItemsCommand { get; set; }

        public bool IsBusy
        {
            get => isBusy;
            set
            {
                isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        public ItemsViewModel()
        {
            Items = new ObservableCollection<Item>();
            // Refreshing loads nothing; it only resets IsBusy, so any busy indicator bound to it
            // stops.
            LoadItemsCommand = new Command(() => IsBusy = false);

            // Each published item is appended with no duplicate check, so publishing the same item
            // twice lists it twice.
            MessagingCenter.Subscribe<NewItemPage, Item>(this, "AddItem", (obj, item) =>
            {
                Items.Add(item);
            });
        }
    }
}
