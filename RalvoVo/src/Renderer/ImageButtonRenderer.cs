/*
 * Mac renderer exported for Button that turns a button with an image and no title into an
 * image-only button scaled to fit.
 */
using AppKit;
using RalvoVo.Renderer;
using Xamarin.Forms.Platform.MacOS;
using Xamarin.Forms;

[assembly: ExportRenderer(typeof(Button), typeof(ImageButtonRenderer))]

namespace RalvoVo.Renderer
{
    public class ImageButtonRenderer : ButtonRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                // Checked only when the element changes, so a title or image set later leaves the
                // layout as it was.
                if (Control.Title == string.Empty && Control.Image != null)
                {
                    Control.ImagePosition = NSCellImagePosition.ImageOnly;
                    Control.ImageScaling = NSImageScale.ProportionallyUpOrDown;
                }
            }
        }
    }
}
