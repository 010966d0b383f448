/*
 * List cell that shows one event as a single small, non-wrapping label on black. Its text and
 * colour are bound to DisplayText and EventColor of the row's binding context.
 */
using Xamarin.Forms;

namespace LanmeRen
{
    /// <summary>
    /// Custom row cell to display an event
    /// </summary>
    class EventItem : ViewCell
    {
        private Label cellLabel;

        public string DisplayText { get; set; }
        public Color EventColor { get; set; }

        public EventItem()
        {
            cellLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                BackgroundColor = Color.Black,
                TextColor = this.EventColor,
                LineBreakMode = LineBreakMode.NoWrap,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };

            // The bindings read from the binding context, so the TextColor taken from
            // this.EventColor above is replaced once a context is bound.
            cellLabel.SetBinding(Label.TextProperty, "DisplayText");
            cellLabel.SetBinding(Label.TextColorProperty, "EventColor");

            StackLayout layout = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Children = { cellLabel }

            };
            View = layout;
        }

        /// <summary>
        /// Returns the cell's own DisplayText property, not the bound label text.
        /// </summary>
        public override string ToString()
        {
            return DisplayText;
        }
    }
}
