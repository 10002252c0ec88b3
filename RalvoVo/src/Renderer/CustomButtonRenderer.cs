/*
 * Mac renderer for CustomButton that swaps in an NSButton subclass and keeps its title and layer
 * border in step with the element's custom properties. OnElementChanged installs the control once
 * and routes its activation to the element's click. Later element swaps and property changes go
 * through UpdateText, UpdateFont and UpdateBorder, which read Element and write Control.
 */
using System;
using RalvoVo.CustomViews;
using Xamarin.Forms;
using Xamarin.Forms.Platform.MacOS;
using CoreGraphics;
using AppKit;
using Foundation;
using System.ComponentModel;

namespace RalvoVo.Renderer
{
    public class CustomButtonRenderer : ButtonRenderer
    {
        /// <summary>
        /// NSButton subclass that raises Pressed before the base mouse-down handling and Released
        /// after it, and tints its cell red on mouse-up.
        /// </summary>
        private class FormsNSButton : NSButton
        {
            public event System.Action Pressed;
            public event System.Action Released;

            public override void MouseDown(NSEvent theEvent)
            {
                Pressed?.Invoke();
                // For an NSButton the base call normally tracks the mouse until release, so
                // Released fires only after that returns.
                base.MouseDown(theEvent);
                Released?.Invoke();
            }
            public override void MouseUp(NSEvent theEvent)
            {
                base.MouseUp(theEvent);
                Cell.BackgroundColor = NSColor.Red;
            }
        }
        CGSize _titleSize;
        
        NSColor hoverBackgroundColor = NSColor.Gray;
        NSColor originalBackgroundColor = NSColor.Clear;
        NSTrackingArea trackingArea;

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            // The cast throws if the new element is not a CustomButton. A null NewElement passes
            // through as null and skips all setup.
            CustomButton buttonView = (CustomButton)e.NewElement;          
            var nsButton = new FormsNSButton();

            if (buttonView != null)
            {
                // The native control is created only for the first element. A renderer given a
                // later element keeps its control and just refreshes text, font and border.
                if (Control == null)
                {
                    SetNativeControl(nsButton);
                    Control.Activated += OnButtonActivated;                    
                }
                else
                {
                    UpdateText();
                    UpdateFont();
                    UpdateBorder();
                }
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            // Display text as specified
            if (e.PropertyName == CustomButton.CustomTextSizeProperty.PropertyName ||
                 e.PropertyName == CustomButton.CustomTextColorProperty.PropertyName)
            {
                UpdateText();
            }
            // Draw border as specified
            else if (e.PropertyName == CustomButton.CustomBorderWidthProperty.PropertyName ||
                 e.PropertyName == CustomButton.CustomBorderColorProperty.PropertyName ||
                 e.PropertyName == CustomButton.CustomBorderRadiusProperty.PropertyName)
            {
                UpdateBorder();
            }
        }

        /// <summary>
        /// Forwards the native click to the Forms button, so its Clicked event and Command run.
        /// </summary>
        void OnButtonActivated(object sender, System.EventArgs eventArgs)
        {
            ((IButtonController)Element)?.SendClicked();
        }

        void UpdateBorder()
        {
            var nsButton = Control;
            var buttonView = (CustomButton)Element;

            if (buttonView != null)
            {
                nsButton.Layer.BorderColor = buttonView.CustomBorderColor.ToCGColor();
                nsButton.Layer.BorderWidth = (float)buttonView.CustomBorderWidth;
                // Without a CustomBorderColor the border is drawn clear.
                if (buttonView.CustomBorderColor == Color.Default)
                    nsButton.Layer.BorderColor = NSColor.Clear.CGColor;
                // draw nsbutton rounded
                nsButton.Layer.CornerRadius = (nfloat)buttonView.CustomBorderRadius;                
                // Turns off the native bezel so only the layer border and corner radius show.
                nsButton.Bordered = false;
            }
        }

        void UpdateFont()
        {
            Control.Font = Element.Font.ToNSFont();
        }

        void UpdateText()
        {
            // Change the button texct, color and size
            var v = Element as CustomButton;
            var xamColor = v.CustomTextColor;
            // Without a custom color the plain title is used and CustomTextSize is ignored.
            // Otherwise an attributed title carries the size, the color and centered alignment.
            if (xamColor == Color.Default)
                Control.Title = Element.Text ?? string.Empty;
            else
            {
                var title = Element.Text ?? string.Empty;
                // Example: a CustomTextSize of 18 keeps the element's font but draws it at 18
                // points.
                var nsFont = Element.Font.WithSize(v.CustomTextSize).ToNSFont();
                var nsColor = xamColor.ToNSColor();
                
                NSMutableParagraphStyle  myParagraphStyle = new NSMutableParagraphStyle();
				myParagraphStyle.Alignment = NSTextAlignment.Center;
				var newText = new NSAttributedString(
                    title,
                  nsFont,
                    nsColor,
                    null,
                    null,
                    null,
                    null,
                    NSUnderlineStyle.None,
                    NSUnderlineStyle.None,
                    myParagraphStyle,
                    0
                    );
                Control.AttributedTitle = newText;
            }
        }
    }
}
