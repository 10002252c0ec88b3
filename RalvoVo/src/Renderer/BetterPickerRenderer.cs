/*
 * Mac renderer for BetterPicker. After the base handling, it switches the picker's text color with
 * its enabled state: black when enabled, dark gray when disabled.
 */
using Xamarin.Forms.Platform.MacOS;
using Xamarin.Forms;
using RalvoVo;
using RalvoVo.Renderer;
using System.ComponentModel;

[assembly: ExportRenderer(typeof(BetterPicker), typeof(BetterPickerRenderer))]
namespace RalvoVo.Renderer
{
    public class BetterPickerRenderer : PickerRenderer
    {
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (Control != null)
            {
                // Set the enabled/disabled text color.
                if (e.PropertyName == Picker.IsEnabledProperty.PropertyName)
                {
                    // Writing TextColor raises another property change, but that one has a
                    // different name and falls through.
                    Element.TextColor = Element.IsEnabled ? Color.Black : Color.DarkGray;
                }
            }
        }
    }
}
