/*
 * An AppKit view controller registered with the Objective-C runtime as ViewController; each
 * override only forwards to its base class and adds no behavior.
 */
using System;

using Foundation;
using AppKit;

namespace RalvoVo
{
    [Register("ViewController")]
    public class ViewController : NSViewController
    {
        public ViewController (IntPtr handle) : base (handle)
        {
        }

        public override void ViewDidLoad ()
        {
            base.ViewDidLoad ();
        }

        public override NSObject RepresentedObject {
            get {
                return base.RepresentedObject;
            }
            set {
                base.RepresentedObject = value;
            }
        }

        void ReleaseDesignerOutlets ()
        {
        }
    }
}
