/*
 * Extends ProgressBar with a progress color, a background color and a corner radius, plus a
 * ValueChanged event. The progress color wrapper reads and writes the base class
 * ProgressColorProperty, so setting it changes the standard progress color. The event is raised
 * only when a caller invokes NotifyValueChanged.
 */
using System;
using Xamarin.Forms;

namespace RalvoVo.CustomViews
{
    public class CustomProgressBar : ProgressBar
    {
        public static readonly BindableProperty CustomProgressColorProperty = BindableProperty.Create(propertyName: "CustomProgressColor", returnType: typeof(Color), declaringType: typeof(CustomProgressBar), defaultValue: Color.Gray);
        /// <summary>
        /// TwoWay by default means a binding on this property also pushes changes back to its
        /// source unless the binding sets its own mode.
        /// </summary>
        public static readonly BindableProperty CustomBackgroundColorProperty = BindableProperty.Create(propertyName: "CustomBackgroundColor", returnType: typeof(Color), declaringType: typeof(CustomProgressBar), defaultValue: Color.Blue, defaultBindingMode: BindingMode.TwoWay);
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(propertyName: "CornerRadius", returnType: typeof(double), declaringType: typeof(CustomProgressBar), defaultValue: Device.OnPlatform(15.0, 20.0, 20.0));

        public Color CustomProgressColor
        {
            get
            {
                return (Color)GetValue(ProgressBar.ProgressColorProperty); // Base class
            }
            set
            {
                SetValue(ProgressBar.ProgressColorProperty, value);  // Base class
            }
        }
        
        public Color CustomBackgroundColor
        {
            get
            {
                return (Color)GetValue(CustomBackgroundColorProperty);
            }
            set
            {
                SetValue(CustomBackgroundColorProperty, value);
            }
        }

        public double CornerRadius
        {
            get => (double)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        /// <summary>
        /// Nothing in this class raises the event when Progress changes; callers must call
        /// NotifyValueChanged.
        /// </summary>
        public event EventHandler ValueChanged;

        public void NotifyValueChanged()
        {
            // With no subscribers the event field is null, and invoking it without this check
            // would throw a NullReferenceException.
            if (ValueChanged != null)
            {
                ValueChanged(this, new EventArgs());
            }
        }

        public CustomProgressBar()
        {
        }
    }
}
