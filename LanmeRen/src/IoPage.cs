/*
 * Lists the I/O points of one location and device, each with an icon picked from imageStates by
 * its current state, and passes a tapped point to the caller's userAction. The constructor wraps
 * every IoPoint in an IoItem, sets the point's event source to that item, and subscribes to its
 * status changes. When a status changes, the handler maps the new state to an image index and
 * DoChangeState swaps the row in place. GetState and the change handler use the same mapping from
 * state to image index.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using LanmeRen;
using System.Collections.ObjectModel;

namespace LanmeRen {
  public class IoPage : ContentPage, IPageLifetime {
    /// <summary>
    /// Callback run when a row is tapped; it gets the page's location and device numbers and the
    /// tapped point.
    /// </summary>
    public delegate void UserIoAction(int loc, int dev, IoPoint io);

    int _location, _device;
    ListView _ioList = new ListView();
    ObservableCollection<IoItem> _ioItems = new ObservableCollection<IoItem>();

    public IoPage(int loc, int dev, string caption, string[] imageStates,
        Dictionary<int, IoPoint> theIOs, UserIoAction userAction) {
      try {
        _location = loc;
        _device = dev;
        BackgroundColor = Color.Black;

        // Each cell binds its Name and ImageSrc to the Name and IconName of the IoItem in
        // _ioItems, so the list items also serve as data for freshly built cells.
        DataTemplate dt = new DataTemplate(typeof(IoItem));
        dt.SetBinding(IoItem.NameProperty, "Name");
        dt.SetBinding(IoItem.ImageProperty, "IconName");

        _ioList.BackgroundColor = Color.Black;
        _ioList.SeparatorColor = Color.Gray;
        _ioList.ItemsSource = _ioItems;
        _ioList.ItemTemplate = dt;

        // Create all the io devices on the device
        int recNo = 0;
        foreach(KeyValuePair<int, IoPoint> point in theIOs) {
          // Row text is the key followed by the name; key 7 gives "7: " followed by the
          // DisplayName.
          var newIO = new IoItem() { Name = $"{point.Key}: {point.Value.DisplayName}" };
          // id follows enumeration order (0, 1, 2, ...) and so equals the item's index in
          // _ioItems, which DoChangeState relies on.
          newIO.id = recNo++;
          newIO.ioKey = point.Key;
          newIO.IconName = GetState(point.Value.State, imageStates);
          // IoPoint.SetStatus raises PointStatusChanged with PointEventSource as sender, which is
          // why the handler can cast sender to IoItem.
          point.Value.PointEventSource = newIO;
          point.Value.PointStatusChanged += (sender, e) =>
          {
            int imgIdx = -1;
            // Image indices: 0 unknown, 1 off, 2 on, 3 override or armed off, 4 override or armed
            // on, 5 trouble, 6/7 bypassed, 8/9 auto-bypassed, 10/11 linked bypass. A full set
            // needs 12 images.
            switch (e) {
              case IoPoint.IoStateType.Unknown:
                imgIdx = 0;
                break;
              case IoPoint.IoStateType.Off:
                imgIdx = 1;
                break;
              case IoPoint.IoStateType.On:
                imgIdx = 2;
                break;
              case IoPoint.IoStateType.TzOverrideOff:
              case IoPoint.IoStateType.OverrideOff:
                imgIdx = 3;
                break;
              case IoPoint.IoStateType.TzOverrideOn:
              case IoPoint.IoStateType.OverrideOn:
                imgIdx = 4;
                break;
              case IoPoint.IoStateType.BypassedOff:
                imgIdx = 6; 
                break;
              case IoPoint.IoStateType.LinkedBypassOff:
                imgIdx = 10;
                break;
              case IoPoint.IoStateType.BypassedOn:
                imgIdx = 7;
                break;
              case IoPoint.IoStateType.LinkedBypassOn:
                imgIdx = 11;
                break;
              case IoPoint.IoStateType.ArmedOff:
                imgIdx = 3;
                break;
              case IoPoint.IoStateType.ArmedOn:
                imgIdx = 4;
                break;
              case IoPoint.IoStateType.Trouble:
                imgIdx = 5;
                break;
              case IoPoint.IoStateType.AutoBypassedOff:
                imgIdx = 8;
                break;
              case IoPoint.IoStateType.AutoBypassedOn:
                imgIdx = 9;
                break;
            }

            // A state not listed (imgIdx -1) or beyond the images supplied gets no icon, as in GetState.
            DoChangeState((IoItem)sender, imgIdx >= 0 && imgIdx < imageStates.Length ? imageStates[imgIdx] : "");
          };
          _ioItems.Add(newIO);
        }

        _ioList.ItemTapped += (sender, e) =>
        {
          try {
            // Let the user change a value
            if (e.Item.GetType() == typeof(IoItem)) {
              IoItem ioItem = (IoItem)e.Item;
              if (theIOs.ContainsKey(ioItem.ioKey)) {
                IoPoint ioPoint = theIOs[ioItem.ioKey];
                userAction(_location, _device, ioPoint);
              }
            } else { 
              MiscUtils.DebugWarning($"IoPage.ItemTapped called with item:{e.Item.GetType().ToString()}"); 
            }
            ((ListView)sender).SelectedItem = null;
          } catch (Exception ex1) {
            MiscUtils.DebugException($"IoPage.ItemTapped: {ex1.Message}");
          }
        };

        Label caption1 = new Label() {
          Text = caption,
          HorizontalTextAlignment = TextAlignment.Center,
          VerticalTextAlignment = TextAlignment.Center,
          TextColor = Color.Black, 
          BackgroundColor = Color.White,
          FontSize = 15
        }; 
        
        // The caption sits above the list in a vertical stack with 10 units of padding and
        // spacing.
        StackLayout Stk = new StackLayout() {
          Padding = 10, Spacing = 10,
        };
        Stk.Children.Add(caption1);
        Stk.Children.Add(_ioList);

        this.Content = Stk;
      } catch (Exception ex) {
        MiscUtils.DebugException($"IoPage: {ex.Message}"); }
    }

    void DoChangeState(IoItem item, string imageName) {
      try {
        // Removing and reinserting at item.id makes the list build a fresh cell with the new icon;
        // for id 2, the row is removed at index 2 and inserted again at 2. Errors, such as an id
        // beyond the list, are logged and dropped.
        _ioItems.RemoveAt(item.id);
        item.IconName = imageName;
        _ioItems.Insert(item.id, item);
      }
      catch(Exception ex) { MiscUtils.DebugException($"IoPage.DoChangeState: {ex.Message}"); }
    }

    public static string GetState(IoPoint.IoStateType ioStateType, string[] imageStates) {
      try {
        // With fewer than three images, every state yields "". With three to eleven, a state whose
        // index lies past the end throws; the exception is caught and logged, and "" is returned.
        // For example, Trouble with four images asks for index 5.
        if (imageStates.Length < 3)
          return ""; // No image supplied. We can still let the user change the value
        switch (ioStateType) {
          case IoPoint.IoStateType.Unknown: return imageStates[0];
          case IoPoint.IoStateType.Off: return imageStates[1];
          case IoPoint.IoStateType.On: return imageStates[2];
          case IoPoint.IoStateType.TzOverrideOff:
          case IoPoint.IoStateType.OverrideOff: return imageStates[3];
          case IoPoint.IoStateType.TzOverrideOn:
          case IoPoint.IoStateType.OverrideOn: return imageStates[4];
          case IoPoint.IoStateType.BypassedOff: return imageStates[6];
          case IoPoint.IoStateType.LinkedBypassOff: return imageStates[10];
          case IoPoint.IoStateType.BypassedOn: return imageStates[7];
          case IoPoint.IoStateType.LinkedBypassOn: return imageStates[11];
          case IoPoint.IoStateType.ArmedOff: return imageStates[3];
          case IoPoint.IoStateType.ArmedOn: return imageStates[4];
          case IoPoint.IoStateType.Trouble: return imageStates[5]; 
          case IoPoint.IoStateType.AutoBypassedOff: return imageStates[8];
          case IoPoint.IoStateType.AutoBypassedOn: return imageStates[9];
        }
      } catch(Exception ex) { MiscUtils.DebugException($"IoPage.GetState: {ex.Message}"); }
      return "";
    }

    public void NavPop() {
    }

    public void NavPush() {
    }
  }
}
