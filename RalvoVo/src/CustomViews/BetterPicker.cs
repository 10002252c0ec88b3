using Xamarin.Forms;

namespace RalvoVo
{
    /// <summary>
    /// A Picker that BetterPickerRenderer greys out while it is disabled.
    /// </summary>
    public class BetterPicker : Picker
    {
    }
}
