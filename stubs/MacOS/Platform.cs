// Stands in for Xamarin.Forms.Platform.macOS: Forms.Init, FormsApplicationDelegate, ExportRendererAttribute, the renderer
// base classes and the colour and font extensions. Nothing is drawn: the pages are shown by the text console (ConsoleHost).
using System;
using System.ComponentModel;
using AppKit;
using CoreGraphics;
using Foundation;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.MacOS;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Installs console services and the desktop idiom only, and no native views or renderers
        /// are set up.
        /// </summary>
        public static void Init()
        {
            Device.PlatformServices = new ConsolePlatformServices();
            Device.Info = new ConsoleDeviceInfo();
            Device.SetIdiom(TargetIdiom.Desktop);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new ConsoleResourcesProvider());
            DependencyService.RegisterSingleton<IDeserializer>(new ConsoleDeserializer());
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.MacOS
{
    public abstract class FormsApplicationDelegate : NSApplicationDelegate
    {
        Application application;

        public abstract NSWindow MainWindow { get; }

        protected void LoadApplication(Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Application.SetCurrentApplication(application);
        }

        /// <summary>
        /// Only sends the start event, and no page is put into MainWindow.
        /// </summary>
        public override void DidFinishLaunching(NSNotification notification)
        {
            if (application == null)
                throw new InvalidOperationException("You MUST invoke LoadApplication () before calling base.DidFinishLaunching ()");
            application.SendStart();
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement NewElement { get; private set; }
        public TElement OldElement { get; private set; }
    }

    public abstract class ViewRenderer<TView, TNativeView> : NSView where TView : View where TNativeView : NSView
    {
        public TView Element { get; private set; }
        public TNativeView Control { get; private set; }

        public void SetElement(TView element)
        {
            var old = Element;
            if (old != null)
                old.PropertyChanged -= OnElementPropertyChanged;
            Element = element;
            if (element != null)
                element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TView>(old, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        protected void SetNativeControl(TNativeView uiview)
        {
            Control = uiview;
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, NSButton>
    {
        /// <summary>
        /// Sets the title once, so later Text changes are not passed to the control, and neither
        /// are the button's font, colours or image.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            if (e.NewElement != null)
            {
                if (Control == null)
                    SetNativeControl(new NSButton());
                Control.Title = e.NewElement.Text ?? string.Empty;
            }
            base.OnElementChanged(e);
        }
    }

    public class LabelRenderer : ViewRenderer<Label, NSTextField>
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            if (e.NewElement != null && Control == null)
                SetNativeControl(new NSTextField());
            base.OnElementChanged(e);
        }
    }

    public class PickerRenderer : ViewRenderer<Picker, NSPopUpButton>
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            if (e.NewElement != null && Control == null)
                SetNativeControl(new NSPopUpButton());
            base.OnElementChanged(e);
        }
    }

    public static class ColorExtensions
    {
        public static CGColor ToCGColor(this Color color)
        {
            return new CGColor(color.R, color.G, color.B, color.A);
        }

        public static NSColor ToNSColor(this Color color)
        {
            return new NSColor(color.R, color.G, color.B, color.A);
        }
    }

    public static class FontExtensions
    {
        /// <summary>
        /// The font's bold and italic attributes are ignored.
        /// </summary>
        public static NSFont ToNSFont(this Font font)
        {
            var size = font.FontSize > 0 ? font.FontSize : Device.GetNamedSize(NamedSize.Default, typeof(Label));
            return new NSFont(font.FontFamily ?? "System", size);
        }
    }

    class ConsoleDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// A fixed screen size, whatever the display.
        /// </summary>
        public override Size PixelScreenSize => new Size(1200, 876);
        public override Size ScaledScreenSize => new Size(1200, 876);
        public override double ScalingFactor => 1;
    }

    class ConsoleResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary();
        }
    }

    /// <summary>
    /// Application.Properties, kept for the run.
    /// </summary>
    class ConsoleDeserializer : IDeserializer
    {
        System.Collections.Generic.IDictionary<string, object> saved = new System.Collections.Generic.Dictionary<string, object>();

        public System.Threading.Tasks.Task<System.Collections.Generic.IDictionary<string, object>> DeserializePropertiesAsync()
        {
            return System.Threading.Tasks.Task.FromResult(saved);
        }

        /// <summary>
        /// Keeps the properties in memory only, so they are lost when the process ends, unlike the
        /// real store, which saves them to disk.
        /// </summary>
        public System.Threading.Tasks.Task SerializePropertiesAsync(System.Collections.Generic.IDictionary<string, object> properties)
        {
            saved = new System.Collections.Generic.Dictionary<string, object>(properties);
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
