// Stands in for Xamarin.Mac's AppKit: the application, window, alert, panels and the views that 002's renderers use.
using System;
using System.Collections.Generic;
using CoreAnimation;
using CoreGraphics;
using Foundation;
using Xamarin.Forms.Platform.MacOS;

namespace AppKit
{
    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification notification)
        {
        }
    }

    public class NSApplication : NSObject
    {
        static readonly NSApplication shared = new NSApplication();

        public static NSApplication SharedApplication
        {
            get { return shared; }
        }

        public NSApplicationDelegate Delegate { get; set; }

        /// <summary>
        /// Empty here; Xamarin.Mac's NSApplication.Init sets up the native application before any
        /// AppKit use.
        /// </summary>
        public static void Init()
        {
        }

        /// <summary>
        /// Runs the text console in place of the window until quit or the end of standard input.
        /// </summary>
        public static void Main(string[] args)
        {
            ConsoleHost.Run(Console.In, Console.Out);
        }

        public void Terminate(NSObject sender)
        {
            // Only sets a flag that ends the console loop after the current command, where the
            // real Terminate ends the process.
            ConsoleHost.Terminate();
        }
    }

    [Flags]
    public enum NSWindowStyle : ulong
    {
        Borderless = 0,
        Titled = 1,
        Closable = 2,
        Miniaturizable = 4,
        Resizable = 8
    }

    public enum NSBackingStore : ulong
    {
        Retained,
        Nonretained,
        Buffered
    }

    public enum NSWindowTitleVisibility : long
    {
        Visible,
        Hidden
    }

    public class NSWindow : NSObject
    {
        /// <summary>
        /// Ignores the style, backing and defer arguments and puts nothing on screen; only the
        /// frame is kept, unlike a real NSWindow.
        /// </summary>
        public NSWindow(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation)
        {
            Frame = contentRect;
        }

        public CGRect Frame { get; set; }
        public string Title { get; set; }
        public NSWindowTitleVisibility TitleVisibility { get; set; }
        public string FrameAutosaveName { get; set; }
    }

    /// <summary>
    /// RunModal prints the alert and answers with the first button, as Return would.
    /// </summary>
    public class NSAlert : NSObject
    {
        readonly List<string> buttons = new List<string>();

        public string MessageText { get; set; }
        public string InformativeText { get; set; }

        public void AddButton(string title)
        {
            buttons.Add(title);
        }

        public nint RunModal()
        {
            ConsoleHost.PrintAlert("alert", MessageText, InformativeText, buttons, buttons.Count > 0 ? buttons[0] : "OK");
            // 1000 is NSAlertFirstButtonReturn, the code a real alert gives when its first button
            // is chosen.
            return 1000;
        }
    }

    public class NSWorkspace : NSObject
    {
        static readonly NSWorkspace shared = new NSWorkspace();

        public static NSWorkspace SharedWorkspace
        {
            get { return shared; }
        }

        public bool OpenFile(string fullPath)
        {
            // Prints the path and reports success without opening anything; the real OpenFile
            // launches the file's default application and returns false when it cannot.
            ConsoleHost.Out.WriteLine("open " + fullPath);
            return true;
        }
    }

    /// <summary>
    /// RunModal takes the next path queued by the console's `file` command (1, OK); none queued means cancelled (0).
    /// </summary>
    public class NSOpenPanel : NSObject
    {
        public bool CanChooseFiles { get; set; }
        public bool CanChooseDirectories { get; set; }
        public bool AllowsMultipleSelection { get; set; }
        public NSUrl[] Urls { get; private set; } = new NSUrl[0];
        public string[] Filenames { get; private set; } = new string[0];

        public nint RunModal()
        {
            string path;
            if (!Plugin.FilePicker.CrossFilePicker.Answers.TryDequeue(out path))
            {
                ConsoleHost.Out.WriteLine("open panel: cancelled");
                return 0;
            }
            ConsoleHost.Out.WriteLine("open panel: " + path);
            Urls = new[] { new NSUrl(path) };
            Filenames = new[] { path };
            return 1;
        }
    }

    public class NSEvent : NSObject
    {
    }

    public class NSCursor : NSObject
    {
        public static NSCursor PointingHandCursor { get; } = new NSCursor();
    }

    public class NSTrackingArea : NSObject
    {
    }

    public class NSImage : NSObject
    {
    }

    public class NSView : NSObject
    {
        public CGRect Bounds { get; set; }
        public CALayer Layer { get; set; } = new CALayer();

        public virtual void MouseDown(NSEvent theEvent)
        {
        }

        public virtual void MouseUp(NSEvent theEvent)
        {
        }

        public virtual void ResetCursorRects()
        {
        }

        /// <summary>
        /// Registers nothing, unlike AppKit, so the pointing-hand cursor never appears.
        /// </summary>
        public void AddCursorRect(CGRect aRect, NSCursor cursor)
        {
        }
    }

    public class NSViewController : NSObject
    {
        public NSViewController(IntPtr handle) : base(handle)
        {
        }

        public virtual NSObject RepresentedObject { get; set; }

        public virtual void ViewDidLoad()
        {
        }
    }

    public class NSControl : NSView
    {
        public NSFont Font { get; set; }
        public event EventHandler Activated;
    }

    public class NSButtonCell : NSObject
    {
        public NSColor BackgroundColor { get; set; }
    }

    public enum NSCellImagePosition : ulong
    {
        NoImage,
        ImageOnly,
        ImageLeft,
        ImageRight,
        ImageBelow,
        ImageAbove,
        ImageOverlaps
    }

    public enum NSImageScale : ulong
    {
        ProportionallyDown,
        AxesIndependently,
        None,
        ProportionallyUpOrDown
    }

    public class NSButton : NSControl
    {
        public NSButtonCell Cell { get; } = new NSButtonCell();
        public string Title { get; set; } = string.Empty;
        public NSAttributedString AttributedTitle { get; set; }
        public NSImage Image { get; set; }
        public NSCellImagePosition ImagePosition { get; set; }
        public NSImageScale ImageScaling { get; set; }
        public bool Bordered { get; set; } = true;
    }

    public class NSPopUpButton : NSButton
    {
    }

    public class NSTextField : NSControl
    {
    }

    public class NSColor : NSObject
    {
        public NSColor(double red, double green, double blue, double alpha)
        {
            CGColor = new CGColor(red, green, blue, alpha);
        }

        public static NSColor Clear { get; } = new NSColor(0, 0, 0, 0);
        public static NSColor Red { get; } = new NSColor(1, 0, 0, 1);
        public static NSColor Gray { get; } = new NSColor(0.5, 0.5, 0.5, 1);

        public CGColor CGColor { get; }
    }

    public class NSFont : NSObject
    {
        public NSFont(string name, double size)
        {
            FontName = name;
            PointSize = (nfloat)size;
        }

        public string FontName { get; }
        public nfloat PointSize { get; }
    }

    public enum NSTextAlignment : ulong
    {
        Left,
        Right,
        Center,
        Justified,
        Natural
    }

    public enum NSUnderlineStyle : long
    {
        None = 0,
        Single = 1
    }

    public class NSParagraphStyle : NSObject
    {
        public NSTextAlignment Alignment { get; set; }
    }

    public class NSMutableParagraphStyle : NSParagraphStyle
    {
    }
}
