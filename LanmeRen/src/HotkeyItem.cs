/*
 * Lays out a list cell with three centred lines: a small header, a large main label and a small
 * footer. Their text comes from bindings to DisplayName, HeaderLine and FooterLine on the cell's
 * binding context. Font sizes grow in steps with the screen width reported by the platform
 * service. A tap on Android paints the cell red with light gray text. When a property named with
 * the IsSelected prefix changes later, the _selected flag makes the cell return to its normal
 * colors.
 */
using System;
using Xamarin.Forms;


namespace LanmeRen
{
    public class HotkeyItem : ViewCell
    {
        /// <summary>
        /// Created in the constructor before RestoreColor runs; RestoreColor relies on all three
        /// labels and the grid already existing.
        /// </summary>
        Label cellLabel;
        Label headerLabel;
        Label footerLabel;
        Grid grid;

        public string DisplayName { get; set; }
        public string HeaderLine { get; set; }
        public string FooterLine { get; set; }
        public int commandIndex { get; set;  }

        static readonly Color OrangeColor = Color.FromHex("#f35e20");

        public HotkeyItem()
        {
            cellLabel = new Label();
            headerLabel = new Label();
            footerLabel = new Label();

            grid = new Grid()
            {
                ColumnSpacing = 2,
                RowSpacing = 0,
                RowDefinitions = {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                },
                ColumnDefinitions = {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
            // Binding paths resolve against the BindingContext object, not against this cell's own
            // plain auto-properties of the same names.
            cellLabel.SetBinding(Label.TextProperty, "DisplayName");
            headerLabel.SetBinding(Label.TextProperty, "HeaderLine");
            footerLabel.SetBinding(Label.TextProperty, "FooterLine");

            headerLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
            headerLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
            cellLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
            cellLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
            footerLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
            footerLabel.VerticalOptions = LayoutOptions.CenterAndExpand;

            headerLabel.HorizontalTextAlignment = TextAlignment.Center;
            headerLabel.VerticalTextAlignment = TextAlignment.Center;
            cellLabel.HorizontalTextAlignment = TextAlignment.Center;
            cellLabel.VerticalTextAlignment = TextAlignment.Center;
            footerLabel.HorizontalTextAlignment = TextAlignment.Center;
            footerLabel.VerticalTextAlignment = TextAlignment.Center;

            // The main size starts at 18 and adds one for a width above 350 and one more above
            // 600. The header is 10 smaller and the footer 8 smaller. For example, a width of 700
            // gives 10, 20 and 12.
            var font_sz = 18.0;
            // The lookup throws if no IAppInfoService is registered for the platform.
            var width = DependencyService.Get<IAppInfoService>().GetScreenWidth();
            if (width > 350) {
                font_sz += 1;
            }
            if (width > 600) {
                font_sz += 1;
            }
            headerLabel.FontSize = font_sz - 10.0;
            cellLabel.FontSize = font_sz;
            footerLabel.FontSize = font_sz - 8.0;
            
            grid.Children.Add(headerLabel, 0, 0);
            grid.Children.Add(cellLabel, 0, 1);
            grid.Children.Add(footerLabel, 0, 2);

            RestoreColor();
            View = grid;
        }
        /// <summary>
        /// Returns null when DisplayName has not been set.
        /// </summary>
        public override string ToString() {
            return DisplayName;
        }

        /// <summary>
        /// Set on every tap, but the highlight colors are applied only on Android.
        /// </summary>
        bool _selected = false;

        protected override void OnTapped() {
            _selected = true;

            if (Device.RuntimePlatform == "Android") {
                headerLabel.TextColor = MiscUtils.LightGrayColor;
                cellLabel.TextColor = MiscUtils.LightGrayColor;
                footerLabel.TextColor = MiscUtils.LightGrayColor;
                headerLabel.BackgroundColor = Color.Red;
                cellLabel.BackgroundColor = Color.Red;
                footerLabel.BackgroundColor = Color.Red;
                grid.BackgroundColor = Color.Red;
            }
            base.OnTapped();
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            // Restores the colors only after a tap has set the flag, then clears it, so later
            // IsSelected changes skip the repaint until the next tap.
            if (propertyName != null && propertyName.StartsWith("IsSelected") && _selected) {
                RestoreColor();
                _selected = false;
            }
            base.OnPropertyChanged(propertyName);
        }
        /// <summary>
        /// Uses red text on light gray for the main line, gray for the header and black for the
        /// footer. The grid background is set as well, so the spacing between rows matches.
        /// </summary>
        protected void RestoreColor() {
            headerLabel.TextColor = Color.Gray;
            cellLabel.TextColor = Color.Red;
            footerLabel.TextColor = Color.Black;
            headerLabel.BackgroundColor = MiscUtils.LightGrayColor;
            cellLabel.BackgroundColor = MiscUtils.LightGrayColor;
            footerLabel.BackgroundColor = MiscUtils.LightGrayColor;
            grid.BackgroundColor = MiscUtils.LightGrayColor;
        }
    }
}
