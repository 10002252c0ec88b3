/*
 * Declares five bindable properties: text size, text colour, border width, border colour and
 * corner radius. Each has a CLR wrapper that reads and writes through GetValue and SetValue, so
 * bindings, styles and XAML can set it.
 */
using Xamarin.Forms;

namespace RalvoVo.CustomViews
{
    /// <summary>
    /// A Button whose text and border CustomButtonRenderer draws from these properties.
    /// </summary>
    public class CustomButton : Button
    {
        /// <summary>
        /// The propertyName strings must match the wrapper names for XAML and bindings to find
        /// them; an unset size reads as 0 and an unset colour as Color.Default.
        /// </summary>
        public static readonly BindableProperty CustomTextSizeProperty = BindableProperty.Create(propertyName: "CustomTextSize", returnType: typeof(double), declaringType: typeof(CustomButton), defaultValue: default(double));
        public static readonly BindableProperty CustomTextColorProperty = BindableProperty.Create(propertyName: "CustomTextColor", returnType: typeof(Color), declaringType: typeof(CustomButton), defaultValue: Color.Default);
        public static readonly BindableProperty CustomBorderWidthProperty = BindableProperty.Create(propertyName: "CustomBorderWidth", returnType: typeof(double), declaringType: typeof(CustomButton), defaultValue: default(double));
        public static readonly BindableProperty CustomBorderColorProperty = BindableProperty.Create(propertyName: "CustomBorderColor", returnType: typeof(Color), declaringType: typeof(CustomButton), defaultValue: Color.Default);
        public static readonly BindableProperty CustomBorderRadiusProperty = BindableProperty.Create(propertyName: "CustomBorderRadius", returnType: typeof(double), declaringType: typeof(CustomButton), defaultValue: default(double));

        public double CustomTextSize
        {
            get
            {
                // The cast matches returnType double in the registration; if one changes without
                // the other, reading throws InvalidCastException.
                return (double)GetValue(CustomTextSizeProperty);
            }
            set
            {
                // Setting through SetValue raises property-changed notification, which a renderer
                // can listen for; a plain field would not.
                SetValue(CustomTextSizeProperty, value);
            }
        }

        public Color CustomTextColor
        {
            get
            {
                // Casts to Color, the value type given as returnType for both colour properties.
                return (Color)GetValue(CustomTextColorProperty);
            }
            set
            {
                SetValue(CustomTextColorProperty, value);
            }
        }

        public double CustomBorderWidth
        {
            get
            {
                return (double)GetValue(CustomBorderWidthProperty);
            }
            set
            {
                SetValue(CustomBorderWidthProperty, value);
            }
        }

        public Color CustomBorderColor
        {
            get
            {
                return (Color)GetValue(CustomBorderColorProperty);
            }
            set
            {
                SetValue(CustomBorderColorProperty, value);
            }
        }

        public double CustomBorderRadius
        {
            get
            {
                // The radius is a double here, unlike Button's own integer CornerRadius.
                return (double)GetValue(CustomBorderRadiusProperty);
            }
            set
            {
                SetValue(CustomBorderRadiusProperty, value);
            }
        }
    }
}
