/*
 * Fills the inherited TagCollection with one TagSelection per tag that AppSettings.GFLocal
 * reports, each starting with Include and Exclude false. Load must finish before the list holds
 * tags, and each call rebuilds it.
 */
using RalvoVo.Views;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace RalvoVo.ViewModels
{
    public class CLM3DViewModel : ViewModelBase
    {
        #region Properties
        #endregion
        #region Constructor
        public CLM3DViewModel()
        {
            TagCollection = new ObservableCollection<TagSelection>();
        }
        #endregion
        #region Methods
        public async Task Load()
        {
            // Cleared first so repeated loads don't duplicate tags, and so the list ends empty
            // when GFLocal is absent, not running, or returns no tags.
            TagCollection.Clear();
            if (AppSettings.GFLocal != null && AppSettings.GFLocal.Running)
            {
                List<string> myTags = await AppSettings.GFLocal.MyTags();
                if (myTags != null && myTags.Count > 0)
                {
                    foreach (string tag in myTags)
                    {
                        TagCollection.Add(new TagSelection
                        {
                            Name = tag,
                            Exclude = false,
                            Include = false
                        });
                    }                    
                }
            }
        }
        #endregion
    }
}
