/*
 * Wraps one item for a detail page, using the item's text as the title.
 */
using RalvoVo.Models;

namespace RalvoVo.ViewModels
{
    public class ItemDetailViewModel : ViewModelBase
    {
        public Item Item { get; set; }
        public string Title { get; set; }

        public ItemDetailViewModel(Item item)
        {
            // A null item gives a null title instead of throwing.
            Title = item?.Text;
            Item = item;
        }
    }
}
