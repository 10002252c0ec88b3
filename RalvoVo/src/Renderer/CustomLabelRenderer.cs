/*
 * Mac renderer exported for every Label that shows the pointing-hand cursor over the label's whole
 * bounds.
 */
using AppKit;
using RalvoVo.Renderer;
using Xamarin.Forms;
using Xamarin.Forms.Platform.MacOS;

[assembly: ExportRenderer(typeof(Label), typeof(CustomLabelRenderer))]
namespace RalvoVo.Renderer
{
    public class CustomLabelRenderer : LabelRenderer
    {
        public override void ResetCursorRects()
        {
            base.ResetCursorRects();
            AddCursorRect(Bounds, NSCursor.PointingHandCursor);
        }
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);
            
            if (Control != null)
            {               
                // Called once the control exists, so the cursor rectangle is registered right away
                // rather than waiting for AppKit's next reset.
                ResetCursorRects();
            }
        }
    }
}
