/*
 * Builds a side-menu row from an image and a label. Their source and text bind to the cell's own
 * Name and Image properties. Text colour and background bind by path against the cell's
 * BindingContext, so a MenuItem's PropertyChanged recolours the row without rebuilding it.
 */
using Xamarin.Forms;

namespace LanmeRen
{
    /// <summary>
    /// Side-menu row: icon and name, coloured from the bound MenuItem.
    /// </summary>
    public class MyImageCell : ViewCell
    {
        /// <summary>
        /// Both default to empty strings, so a cell without values shows no text.
        /// </summary>
        public static readonly BindableProperty NameProperty = BindableProperty.Create("Name", typeof(string), typeof(MyImageCell), "");
        public static readonly BindableProperty ImageProperty = BindableProperty.Create("Image", typeof(string), typeof(MyImageCell), "");

        public MyImageCell()
        {
            Xamarin.Forms.Image image = new Xamarin.Forms.Image();
            Label name = new Label { FontSize = 20, VerticalTextAlignment = TextAlignment.Center };
            // Setting source: this binds to the cell's own property rather than to the
            // BindingContext, so Name and Image must be bound on the cell itself, for example from
            // an item template.
            image.SetBinding(Xamarin.Forms.Image.SourceProperty, new Binding(nameof(Image), source: this));
            name.SetBinding(Label.TextProperty, new Binding(nameof(Name), source: this));
            // A path-only binding resolves against the inherited BindingContext, which here is the
            // MenuItem, so its TextColor notice reaches the label.
            name.SetBinding(Label.TextColorProperty, "TextColor");

            StackLayout layout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(10, 0),
                Children = { image, name }
            };
            // Also bound to the MenuItem, so SetColors(true) paints the whole row red, not just
            // the label.
            layout.SetBinding(VisualElement.BackgroundColorProperty, "BackgroundColor");
            View = layout;
        }

        public string Name
        {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); }
        }

        public string Image
        {
            get { return (string)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }
    }
}
