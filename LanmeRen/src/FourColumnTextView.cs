/*
 * Shows four strings as one fixed-height table row inside a list cell. The static TextColor,
 * BackgroundColor and ColumnWidths act as settings shared by every instance, and they must be
 * assigned before the first cell is built, because the constructor reads them to color the labels
 * and size the grid columns. The column strings travel through bindable properties and are copied
 * into the labels only when the binding context changes.
 */
using System;
using Xamarin.Forms;

namespace LanmeRen
{
    public class FourColumnTextView : ViewCell
    {
        /// <summary>
        /// If nothing binds these properties, the label receives this default text when the binding
        /// context is set.
        /// </summary>
        public static readonly BindableProperty Column1Property = BindableProperty.Create(propertyName: "Column1Label", returnType: typeof(string), declaringType: typeof(FourColumnTextView), defaultValue: "Column1Label");
        public static readonly BindableProperty Column2Property = BindableProperty.Create(propertyName: "Column2Label", returnType: typeof(string), declaringType: typeof(FourColumnTextView), defaultValue: "Column2Label");
        public static readonly BindableProperty Column3Property = BindableProperty.Create(propertyName: "Column3Label", returnType: typeof(string), declaringType: typeof(FourColumnTextView), defaultValue: "Column3Label");
        public static readonly BindableProperty Column4Property = BindableProperty.Create(propertyName: "Column4Label", returnType: typeof(string), declaringType: typeof(FourColumnTextView), defaultValue: "Column4Label");

        public static Color TextColor;
        public static Color BackgroundColor;
        /// <summary>
        /// Must hold at least four widths, in device-independent units, before any instance is
        /// constructed. A null or shorter array makes the constructor throw.
        /// </summary>
        public static Double[] ColumnWidths;

        public string Column1
        {
            set { SetValue(Column1Property, value); }
            get { return (string)GetValue(Column1Property); }
        }
        public string Column2
        {
            set { SetValue(Column2Property, value); }
            get { return (string)GetValue(Column2Property); }
        }
        public string Column3
        {
            set { SetValue(Column3Property, value); }
            get { return (string)GetValue(Column3Property); }
        }
        public string Column4
        {
            set { SetValue(Column4Property, value); }
            get { return (string)GetValue(Column4Property); }
        }

        /// <summary>
        /// The labels are not bound to the Column properties; they get their text only from
        /// OnBindingContextChanged.
        /// </summary>
        Label column1 = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), LineBreakMode = LineBreakMode.NoWrap, VerticalTextAlignment = TextAlignment.Center };
        Label column2 = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), LineBreakMode = LineBreakMode.NoWrap, VerticalTextAlignment = TextAlignment.Center };
        Label column3 = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), LineBreakMode = LineBreakMode.NoWrap, VerticalTextAlignment = TextAlignment.Center };
        Label column4 = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), LineBreakMode = LineBreakMode.NoWrap, VerticalTextAlignment = TextAlignment.Center };


        /// <summary>
        /// Copies the four property values into the labels once per context change. A later change
        /// to Column1 through Column4 alone does not reach the labels. A null context leaves the
        /// previous text in place.
        /// </summary>
        override protected void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            if (BindingContext != null)
            {
                column1.Text = Column1;
                column2.Text = Column2;
                column3.Text = Column3;
                column4.Text = Column4;
            }
        }

        /// <summary>
        /// Reads the static colors at call time, so a later change to them does not affect cells
        /// that already exist.
        /// </summary>
        void setColColor(Label c)
        {
            c.TextColor = TextColor;
            c.BackgroundColor = BackgroundColor;
        }

        public FourColumnTextView()
        {
            setColColor(column1);
            setColColor(column2);
            setColColor(column3);
            setColColor(column4);

            // Each column has an absolute width taken from ColumnWidths, so text longer than its
            // column is cut off, since the labels do not wrap.
            var grid = new Grid()
            {
                ColumnSpacing = 2,
                RowSpacing = 2,
                RowDefinitions = { new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) } },
                ColumnDefinitions = {
                    new ColumnDefinition { Width = new GridLength(ColumnWidths[0], GridUnitType.Absolute) },
                    new ColumnDefinition { Width = new GridLength(ColumnWidths[1], GridUnitType.Absolute) },
                    new ColumnDefinition { Width = new GridLength(ColumnWidths[2], GridUnitType.Absolute) },
                    new ColumnDefinition { Width = new GridLength(ColumnWidths[3], GridUnitType.Absolute) }
                }
            };
            grid.Children.Add(column1, 0, 0);
            grid.Children.Add(column2, 1, 0);
            grid.Children.Add(column3, 2, 0);
            grid.Children.Add(column4, 3, 0);
            // Row height is twice the small named font size. For example, a font size of 14 gives
            // a height of 28.
            grid.HeightRequest = column1.FontSize * 2;

            View = grid;
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
        }
    }
}
