/*
 * List cell for one I/O point: an icon and a right-aligned white label on a black horizontal row,
 * filled from the bindable Name and ImageSrc properties.
 */
using Xamarin.Forms;

namespace LanmeRen {
  public class IoItem : ViewCell {
    public static readonly BindableProperty NameProperty = BindableProperty.Create("Name", typeof(string), typeof(IoItem), "Name"); 
    public static readonly BindableProperty ImageProperty = BindableProperty.Create("ImageSrc", typeof(string), typeof(IoItem), "ImageSrc");
    
    public string Name {
      get {return (string)GetValue(NameProperty);}
      set {SetValue(NameProperty, value);}
    }

    /// <summary>
    /// Backed by ImageProperty, which is registered under the name "ImageSrc"; IoPage binds it from
    /// the item's IconName.
    /// </summary>
    public string IconName {
      get {return (string)GetValue(ImageProperty);}
      set {SetValue(ImageProperty, value);}
    }

    Image image = new Image();
    Label name = new Label() { TextColor = Color.White };
    /// <summary>
    /// Plain fields, not bindable. id is the row's position in IoPage's list, and ioKey is the
    /// point's key in its dictionary.
    /// </summary>
    public int id;
    public int ioKey;

    /// <summary>
    /// The label and image are filled only here, so a changed Name or IconName shows only once the
    /// cell gets a new binding context. IoPage.DoChangeState gets this by removing and reinserting
    /// the item.
    /// </summary>
    protected override void OnBindingContextChanged() {
      base.OnBindingContextChanged();
      if (BindingContext != null) {
        name.Text = Name;
        image.Source = IconName;
      }
    }

    public IoItem () {
      name.VerticalTextAlignment = TextAlignment.Center;
      name.HorizontalTextAlignment = TextAlignment.End;

      StackLayout sl = new StackLayout() {
        Orientation = StackOrientation.Horizontal,
        Padding = 10, Spacing = 10,
        BackgroundColor = Color.Black
      };
      sl.Children.Add(image);
      sl.Children.Add(name);
      View = sl;
    }
    
    protected override void OnPropertyChanged (string propertyName = null) {
      base.OnPropertyChanged (propertyName);
    }
  }
}
