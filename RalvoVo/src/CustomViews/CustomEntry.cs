/*
 * Extends the Xamarin.Forms Entry with bindable padding, background color, border color, border
 * width and corner radius, each stored in the bindable property system and read back through a
 * typed wrapper. The class itself only stores these values; it applies none of them to the
 * control.
 */
using Xamarin.Forms;

namespace RalvoVo.CustomViews
{
    public class CustomEntry : Entry
    {
        /// <summary>
        /// The default Thickness is zero on every side, so Padding reads as no padding until set.
        /// </summary>
        public static BindableProperty PaddingProperty = BindableProperty.Create(propertyName: "Padding", returnType: typeof(Thickness), declaringType: typeof(CustomEntry), defaultValue: new Thickness());

        public static readonly BindableProperty CustomBackgroundColorProperty = BindableProperty.Create(propertyName: "CustomBackgroundColor", returnType: typeof(Color), declaringType: typeof(CustomEntry), defaultValue: Color.Default);
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(propertyName: "BorderColor", returnType: typeof(Color), declaringType: typeof(CustomEntry), defaultValue: Color.Gray);
        /// <summary>
        /// Device.OnPlatform takes values in iOS, Android, WinPhone order, so the default width is
        /// 1 on iOS and 2 elsewhere.
        /// </summary>
        public static readonly BindableProperty BorderWidthProperty = BindableProperty.Create(propertyName: "BorderWidth", returnType: typeof(int), declaringType: typeof(CustomEntry), defaultValue: Device.OnPlatform(1, 2, 2));
        /// <summary>
        /// The default is 15.0 on iOS and 20.0 on Android and WinPhone.
        /// </summary>
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(propertyName: "CornerRadius", returnType: typeof(double), declaringType: typeof(CustomEntry), defaultValue: Device.OnPlatform(15.0, 20.0, 20.0));

        public CustomEntry()
        {
        }

        public Thickness Padding
        {
            get => (Thickness)GetValue(PaddingProperty);
            set => SetValue(PaddingProperty, value);
        }
        public Color CustomBackgroundColor
        {
            get => (Color)GetValue(CustomBackgroundColorProperty);
            set => SetValue(CustomBackgroundColorProperty, value);
        }

        public Color BorderColor
        {
            get => (Color)GetValue(BorderColorProperty);
            set => SetValue(BorderColorProperty, value);
        }
        public int BorderWidth
        {
            // The unboxing cast needs the stored value to be exactly int, which the int default
            // and int return type keep true; a double default would make this cast throw.
            get => (int)GetValue(BorderWidthProperty);
            set => SetValue(BorderWidthProperty, value);
        }
        public double CornerRadius
        {
            get => (double)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }
    }
}
