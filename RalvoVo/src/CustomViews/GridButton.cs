/*
 * Extends Button with a bindable string LinkUrl that the button only stores and returns.
 */
using Xamarin.Forms;

namespace RalvoVo.CustomViews
{
    public class GridButton : Button
    {
        public GridButton()
        {
        }

        /// <summary>
        /// default(string) is null, so LinkUrl reads null until something sets it.
        /// </summary>
        public static readonly BindableProperty LinkUrlProperty = BindableProperty.Create(propertyName: "LinkUrl", returnType: typeof(string), declaringType: typeof(CustomButton), defaultValue: default(string));

        public string LinkUrl
        {
            get
            {
                return (string)GetValue(LinkUrlProperty);
            }
            set
            {
                SetValue(LinkUrlProperty, value);
            }
        }
    }
}
