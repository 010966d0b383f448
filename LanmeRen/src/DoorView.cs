/*
 * Shows one door as a titled four-row list (reader, output 1, input 7, input 8) and lets the user
 * send reader and I/O commands for it through App.instance.netManager. PresentDoorView sends a
 * FindReader request, and OnFindReaderResponse either builds the rows with DisplayDoorView on the
 * first good reply or refreshes the reader icon on later ones. Each row's id is also its position
 * in _doorItems, so icon updates from device and I/O events swap the row in place at that index.
 * Taps go through PerformUserAction to action sheets and ExecuteCmd, and a reader command's reply
 * reaches OnReaderToggle, which presents the door again. Clear detaches the event handlers and the
 * reader row when the owning page is popped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace LanmeRen
{
    /// <summary>
    /// Has no page of its own: the owning page embeds GetLayout() in its content and passes itself
    /// in so action sheets and alerts can be shown on it.
    /// </summary>
    class DoorView 
    {
        /// <summary>
        /// The list view is configured before it is added to the stack. The tap handler clears
        /// SelectedItem after each tap so no row stays highlighted.
        /// </summary>
        public DoorView(Page pp)
        {
            _parentPage = pp;
            CreateDoorListView();

            _doorLabel = new Label
            {
                BackgroundColor = Color.White,
                TextColor = Color.Black,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 20
            };
            _doorStack = new StackLayout()
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            _doorStack.Children.Add(_doorLabel);
            _doorStack.Children.Add(_doorItemsList);

            // define taps for list items
            _doorItemsList.ItemTapped += (sender, e) =>
            {
                PerformUserAction(e);
                ((ListView)sender).SelectedItem = null;
            };
        }
        /// <summary>
        /// Reader icons: index 0 for an inactive or disabled reader, index 1 for an active one.
        /// </summary>
        private static string[] DeviceImages = new string[] 
        {
            "inactive_reader.png",
            "active_reader.png"
        };

        /// <summary>
        /// Undoes what DisplayDoorView and SetIoItem hooked up: the device status handler, the I/O
        /// status handlers and the reader row in the device's EventSource. With no device loaded
        /// yet, only the label and rows are cleared. It also nulls _parentPage and _doorDevice, and
        /// any exception is logged rather than thrown.
        /// </summary>
        public void Clear()
        {
            try
            {
                _doorLabel.Text = "";
                _doorItems.Clear();
                if (_doorDevice != null)
                {
                    _doorDevice.StatusChanged -= this.OnDoorDeviceStatusChange;
                    foreach (IoPoint pt in _doorDevice.inputs.Values.Concat(_doorDevice.outputs.Values))
                        pt.SearchStatusChanged -= this.OnDoorIoStatusChanged;
                    // Only the first IoItem in EventSource is removed, which is the reader row
                    // that DisplayDoorView added. The break ends the loop right after the removal,
                    // before the enumerator moves on over the changed collection.
                    foreach (var source in _doorDevice.EventSource)
                    {
                        if (source.GetType() == typeof(IoItem))
                        {
                            _doorDevice.EventSource.Remove(source);
                            break;
                        }
                    }
                }
                _parentPage = null;
                _doorDevice = null;
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(String.Format("DoorView Clear():{0}", ex.Message));
            }
        }

        /// <summary>
        /// The last FindReader command and its parameter string, kept so that OnFindReaderResponse
        /// can send it once more after an error reply.
        /// </summary>
        private class ExecParm
        {
            public SolvetorServiceManager.MobileCommands cmd;
            public string parm;
        }

        /// <summary>
        /// Sends FindReader with the parameter "loc|ReaderName", e.g. location 3 and reader "Front"
        /// give "3|Front". The response handler is registered before the command is queued and
        /// replaces any earlier one. OnReaderToggle also calls this to refresh the reader state.
        /// </summary>
        public void PresentDoorView(int loc, string ReaderName)
        {
            // Find Reader to verify it's current status
            App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.FindReader, OnFindReaderResponse);
            _outstandingCmd = new ExecParm();
            _outstandingCmd.cmd = SolvetorServiceManager.MobileCommands.FindReader;
            _outstandingCmd.parm = string.Format("{0}|{1}", loc, ReaderName);

            App.instance.netManager.ExecuteCmd(_outstandingCmd.cmd, _outstandingCmd.parm);

        }
        public StackLayout GetLayout()
        {
            return _doorStack;
        }

        /// <summary>
        /// Row positions in _doorItems and values of IoItem.id for the four fixed rows. The rows
        /// are inserted in this order, so each constant is also that row's index.
        /// </summary>
        private const int Reader = 0;
        private const int Output1 = 1;
        private const int Input7 = 2;
        private const int Input8 = 3;

        private DevicePoint _doorDevice;
        /// <summary>
        /// Replaced on each PresentDoorView and set to null when used for a retry, so one request
        /// is resent at most once.
        /// </summary>
        private ExecParm _outstandingCmd;
        /// <summary>
        /// Backing collection of the list, so changes to it reach the ListView through ItemsSource.
        /// </summary>
        private ObservableCollection<IoItem> _doorItems = new ObservableCollection<IoItem>();
        private ListView _doorItemsList = new ListView();
        private Label _doorLabel;
        private StackLayout _doorStack;
        private Page _parentPage;

        /// <summary>
        /// SendUserReaderCommand maps the chosen text to a flag: text starting with "Timezone"
        /// sends 1, and any other choice except Cancel sends 0.
        /// </summary>
        private string[] ReaderActionOptions = new string[]
        {
            "Disable Reader",
            "Timezone Reader"
        };



        /// <summary>
        /// Each row is an IoItem cell whose NameProperty and ImageProperty bind to the Name and
        /// IconName of the matching item in _doorItems.
        /// </summary>
        private void CreateDoorListView()
        {
            var cell = new DataTemplate(typeof(IoItem));
            cell.SetBinding(IoItem.NameProperty, "Name");
            cell.SetBinding(IoItem.ImageProperty, "IconName");

            _doorItemsList.BackgroundColor = Color.Black;
            _doorItemsList.SeparatorColor = Color.Gray;
            _doorItemsList.ItemsSource = _doorItems;
            _doorItemsList.ItemTemplate = cell;
            _doorItemsList.HasUnevenRows = true;
        }

        /// <summary>
        /// Builds the rows from the device found by loc and dev. If no device point is found,
        /// nothing is shown and _doorDevice stays null, so the next FindReader reply takes this
        /// path again. The reader row carries loc in ioKey, which later code reads back as the
        /// location. Output 1 and inputs 7 and 8 get live rows when the device has those points and
        /// placeholder rows otherwise, so indices 0 to 3 line up with the row constants.
        /// </summary>
        private void DisplayDoorView(int loc, int dev, bool enabled)
        {
            // retrieve the device point
            _doorDevice = PointsPage.GetDevicePoint(loc, dev);
            if (_doorDevice != null)
            {
                _doorLabel.Text = PointsPage.GetLocationName(loc);

                // define the individual item rows
                IoItem item = new IoItem();
                item.Name = _doorDevice.DisplayName;
                // A disabled reader shows the inactive icon. An enabled one shows the active icon
                // only while the device State is true.
                item.IconName = enabled ? DeviceImages[_doorDevice.State ? 1 : 0] : DeviceImages[0];
                // The handler and the EventSource entry added here are both removed again by
                // Clear.
                _doorDevice.StatusChanged += this.OnDoorDeviceStatusChange;
                _doorDevice.EventSource.Add(item);
                item.id = Reader;
                item.ioKey = loc;
                _doorItems.Insert(Reader, item);

                item = SetIoItem(_doorDevice.outputs, 1, DevicePage.OutputImages);
                if (item != null)
                {
                    item.id = Output1;
                    _doorItems.Insert(Output1, item);
                }
                else
                {
                    InsertDummyIo(Output1);
                }
                item = SetIoItem(_doorDevice.inputs, 7, DevicePage.InputImages);
                if (item != null)
                {
                    item.id = Input7;
                    _doorItems.Insert(Input7, item);
                }
                else
                {
                    InsertDummyIo(Input7);
                }
                item = SetIoItem(_doorDevice.inputs, 8, DevicePage.InputImages);
                if (item != null)
                {
                    item.id = Input8;
                    _doorItems.Insert(Input8, item);
                }
                else
                {
                    InsertDummyIo(Input8);
                }

            }
        }

        /// <summary>
        /// Placeholder for a missing point. Its id of -1 matches no case in PerformUserAction, so
        /// tapping it does nothing.
        /// </summary>
        private void InsertDummyIo(int p)
        {
            IoItem item = new IoItem();
            item.id = -1;          
            item.IconName = DevicePage.InputImages[0];
            switch (p)
            {
                case Output1:
                    item.Name = "Output 1 Missing";
                    break;
                case Input7:
                    item.Name = "Input 7 Missing";
                    break;
                case Input8:
                    item.Name = "Input 8 Missing";
                    break;
            }

            _doorItems.Insert(p, item);
        }

        /// <summary>
        /// Returns null when the dictionary has no point at index, which lets the caller insert a
        /// placeholder instead. For a found point, ioKey is the point's dictionary key (1, 7 or 8),
        /// which PerformUserAction uses to look the point up again. The row becomes the point's
        /// SearchEventSource. The caller must set id afterwards, because DoChangeState uses it as
        /// the row index.
        /// </summary>
        private IoItem SetIoItem(Dictionary<int, IoPoint> ioArray, int index, string[] images)
        {
            // set the reader output item
            IoItem item = null;
            if (ioArray.ContainsKey(index))
            {
                IoPoint pt = ioArray[index];
                item = new IoItem();
                item.Name = pt.DisplayName;
                item.ioKey = index;
                item.IconName = IoPage.GetState(pt.State, images);
                pt.SearchEventSource = item;
                pt.SearchStatusChanged += this.OnDoorIoStatusChanged;
            }
            return item;
        }

        /// <summary>
        /// Callback routine for the status change for a io device in a door
        /// </summary>
        private void OnDoorIoStatusChanged(object sender, IoPoint.IoStateType e)
        {
            try
            {
                // Senders that are not IoItem rows are only logged.
                if (sender.GetType() == typeof(IoItem))
                {
                    // Row id selects the icon set: the reader row uses the reader images, output 1
                    // the output images, and any other id the input images.
                    IoItem item = (IoItem)sender;
                    string[] images;
                    string newImageName = "";

                    switch (item.id)
                    {
                        case Reader:
                            images = DeviceImages;
                            break;
                        case Output1:
                            images = DevicePage.OutputImages;
                            break;
                        default:                            
                                images = DevicePage.InputImages;
                                break;
                    }
                    // Maps the state to an index in the chosen icon set, e.g. BypassedOn picks
                    // images[7] and LinkedBypassOn picks images[11]. Unknown uses the first output
                    // image whatever the row is, and a state with no case leaves the name empty.
                    switch (e)
                    {
                        case IoPoint.IoStateType.Unknown:
                            newImageName = DevicePage.OutputImages[0];
                            break;
                        case IoPoint.IoStateType.Off:
                            newImageName = images[1];
                            break;
                        case IoPoint.IoStateType.On:
                            newImageName = images[2];
                            break;
                        case IoPoint.IoStateType.TzOverrideOff:
                        case IoPoint.IoStateType.OverrideOff:
                            newImageName = images[3];
                            break;
                        case IoPoint.IoStateType.TzOverrideOn:
                        case IoPoint.IoStateType.OverrideOn:
                            newImageName = images[4];
                            break;
                        case IoPoint.IoStateType.BypassedOff:
                            newImageName = images[6];
                            break;
                        case IoPoint.IoStateType.LinkedBypassOff:
                            newImageName = images[10];
                            break;
                        case IoPoint.IoStateType.BypassedOn:
                            newImageName = images[7];
                            break;
                        case IoPoint.IoStateType.LinkedBypassOn:
                            newImageName = images[11];
                            break;
                        case IoPoint.IoStateType.ArmedOff:
                            newImageName = images[3];
                            break;
                        case IoPoint.IoStateType.ArmedOn:
                            newImageName = images[4];
                            break;
                        case IoPoint.IoStateType.Trouble:
                            newImageName = images[5];
                            break;
                        case IoPoint.IoStateType.AutoBypassedOff:
                            newImageName = images[8];
                            break;
                        case IoPoint.IoStateType.AutoBypassedOn:
                            newImageName = images[9];
                            break;

                    }
                    DoChangeState(item, newImageName);
                }
                else
                {
                    MiscUtils.DebugWarning(string.Format("OnDoorIoStatusChanged called with sender:{0}", sender.GetType().ToString()));
                }

            }
            catch (Exception exc)
            {
                MiscUtils.DebugException(string.Format("OnDoorIoStatusChanged: {0}", exc.Message));
            }
        }

        /// <summary>
        /// Replaces the row at item.id with the same item carrying the new icon. The remove and the
        /// insert raise collection changes, so the ListView redraws that row. Ids at or beyond the
        /// row count are ignored, and exceptions are logged.
        /// </summary>
        private void DoChangeState(IoItem item, string imageName)
        {
            try
            {
                if (item.id < _doorItems.Count)
                {
                    _doorItems.RemoveAt(item.id);
                    item.IconName = imageName;
                    _doorItems.Insert(item.id, item);
                }
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("DoorView.DoStateChange: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Only the reader row reacts. Its icon is set directly on the item rather than through
        /// DoChangeState.
        /// </summary>
        private void OnDoorDeviceStatusChange(object sender, bool readerState)
        {
            if (sender.GetType() == typeof(IoItem))
            {
                IoItem item = (IoItem)sender;
                if (item.id == Reader)
                {
                    item.IconName = readerState ? DeviceImages[1] : DeviceImages[0];
                }
            }
            else
            {
                MiscUtils.DebugWarning(string.Format("OnDoorDeviceStatusChange called with sender:{0}", sender.GetType().ToString()));
            }
        }

        /// <summary>
        /// The location comes from the reader row's ioKey, which DisplayDoorView set. The reader
        /// row opens the reader action sheet. Output 1 and inputs 7 and 8 open their menus for the
        /// point found by the row's ioKey. Placeholder rows fall through the switch. Any exception
        /// raised while handling the tap is logged here.
        /// </summary>
        private async void PerformUserAction(ItemTappedEventArgs e)
        {
            try
            { 
                var tappedItem = (IoItem)e.Item;
                int loc = _doorItems[Reader].ioKey;              

                string key = "";
                switch (tappedItem.id)
                {
                    case Reader:
                        key = await _parentPage.DisplayActionSheet("Reader Actions", "Cancel", null, ReaderActionOptions);
                        SendUserReaderCommand(key, tappedItem);
                        break;
                    case Output1:
                        OutputUserAction(loc, _doorDevice.DeviceNo, _doorDevice.outputs[tappedItem.ioKey]);
                        break;
                    case Input7:
                        InputUserAction(loc, _doorDevice.DeviceNo, _doorDevice.inputs[tappedItem.ioKey]);
                        break;
                    case Input8:
                        InputUserAction(loc, _doorDevice.DeviceNo, _doorDevice.inputs[tappedItem.ioKey]);
                        break;
                }

            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("PerformUserAction: {0}", ex.Message));
            }
        }

        /// <summary>
        /// idx ends as the 1-based position of the chosen menu entry, or as the menu length plus
        /// one when nothing matches, as on Cancel. Only idx below 5 sends ExecuteIoCmd, e.g. the
        /// second entry sends "loc|dev|IoNo|2".
        /// </summary>
        private async void OutputUserAction(int loc, int dev, IoPoint p)
        {
            var title = string.Format("{0}\nUser Actions", p.DisplayName);

            var key = await _parentPage.DisplayActionSheet(title, "Cancel", null, DevicePage.OutputActionMenu);
            int idx = 1;
            for (; idx < DevicePage.OutputActionMenu.Length + 1; idx++)
            {
                if (key == DevicePage.OutputActionMenu[idx - 1])
                    break;
            }
            const int NoFunctionMsg = 5;
            if (idx < NoFunctionMsg)
            {
                //  send command: "Loc|Dev|Io|Idx"
                string parms = string.Format("{0}|{1}|{2}|{3}", loc, dev, p.IoNo, idx);
                App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.ExecuteIoCmd, parms);
            }
        }

        /// <summary>
        /// Uses the same scheme offset by 6: the first input menu entry gives 6 and the third gives
        /// 8. No match leaves idx at the menu length plus 6, and only idx below 9 sends a command.
        /// </summary>
        private async void InputUserAction(int loc, int dev, IoPoint p)
        {
            var title = string.Format("{0}\nUser Actions", p.DisplayName);

            var key = await _parentPage.DisplayActionSheet(title, "Cancel", null, DevicePage.InputActionMenu);
            int idx = 6;
            for (; idx < DevicePage.InputActionMenu.Length + 6; idx++)
            {
                if (key == DevicePage.InputActionMenu[idx - 6])
                    break;
            }
            const int NoFunctionMsg = 9;
            if (idx < NoFunctionMsg)
            {
                //  send command: "Loc|Dev|Io|Idx"
                string parms = string.Format("{0}|{1}|{2}|{3}", loc, dev, p.IoNo, idx);
                App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.ExecuteIoCmd, parms);
            }
        }

        /// <summary>
        /// Cancel sends nothing. Otherwise it registers OnReaderToggle for the reply and sends
        /// "loc|DeviceNo|flag", where loc is the reader row's ioKey.
        /// </summary>
        private void SendUserReaderCommand(string action, IoItem item)
        {
            if (action == "Cancel")
            {
                return;
            }
            App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.ExecuteReaderCmd, OnReaderToggle);

            int enable = action.StartsWith("Timezone") ? 1 : 0;
            string parms = string.Format("{0}|{1}|{2}", item.ioKey, _doorDevice.DeviceNo, enable);
            
            App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.ExecuteReaderCmd, parms);
        }

        /// <summary>
        /// Unregisters itself first, so each reader command has one reply handled. When no error is
        /// reported, a reply starting with '+' counts as success: if it contains "UnAuth" the text
        /// after '+' is shown in an alert, and otherwise a toast is shown. Any other non-empty
        /// reply shows a failure toast. The door is then presented again to fetch the reader's
        /// current state.
        /// </summary>
        private void OnReaderToggle(string data)
        {
            App.instance.netManager.UnregisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.ExecuteReaderCmd);
            string message;
            if (MiscUtils.ErrorWasReturned(data, "OnReaderToggle", out message, false)==false)
            {
                if (data.Length > 0)
                {
                    if (data[0] == '+')
                    {
                        if (data.Contains("UnAuth"))
                            MiscUtils.InvokeOnUiThreadAsync(() => _parentPage.DisplayAlert(null, data.Substring(1), "OK"));
                        else
                        {
                            MiscUtils.DoToast("Device Command Successfully Received", "Status", Plugin.Toasts.ToastNotificationType.Info, 2);
                        }
                    }
                    else
                        MiscUtils.DoToast("Device Command Failed at Server", "Status", Plugin.Toasts.ToastNotificationType.Error, 2);
                }
                // reload device page
                if( _doorDevice != null)
                {
                    int loc = _doorItems[Reader].ioKey;
                    PresentDoorView(loc, _doorDevice.DisplayName);
                }
            }
        }

        /// <summary>
        /// Handles the reply to PresentDoorView. A reply starting with "Results" is shown in an
        /// alert and then goes through the same checks as any other reply. A good reply needs at
        /// least three '|' fields, "loc|dev|enabled", e.g. "3|12|1" means location 3, device 12,
        /// enabled. The first good reply builds the rows. Later replies only change the reader
        /// icon, which is active when the server says enabled and the local device State is true.
        /// </summary>
        private void OnFindReaderResponse(string data)
        {
            App.instance.netManager.UnregisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.FindReader);

            if( data.StartsWith("Results"))
            {
                // popup found results 
                _parentPage.DisplayAlert("Search Results", data, "OK");
            }
            string message;
            if (MiscUtils.ErrorWasReturned(data, "OnFindReaderResponse", out message, false) == false)
            {
                string[] cmds = data.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                if ( cmds.Length > 2 )
                {
                    int loc;
                    int dev;
                    if( int.TryParse(cmds[0], out loc) && int.TryParse(cmds[1], out dev))
                    {
                        bool enabled = cmds[2].Equals("1");
                        if ( _doorDevice == null)
                        {
                            // first then show
                            DisplayDoorView(loc, dev, enabled);
                        }
                        else
                        {
                            // update existing device status from server
                            enabled &= _doorDevice.State;
                            IoItem ioitem = _doorItems[Reader];
                            string newImg = DeviceImages[enabled ? 1 : 0];
                            DoChangeState(ioitem, newImg);
                        }
                    }
                }
            }
            else
            {
                // An error reply with no stored command, either because the retry was already used
                // or because nothing was pending, is only logged.
                if( _outstandingCmd == null)
                {
                    MiscUtils.DebugException(string.Format("OnFindReaderResponse received: {0}\n", data));

                    return;
                }
                // On error the same FindReader request is sent once more; a second error is only
                // logged above.
                App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.FindReader, OnFindReaderResponse);

                ExecParm retry = _outstandingCmd;
                _outstandingCmd = null;
                App.instance.netManager.ExecuteCmd(retry.cmd, retry.parm);
            }
        }
    }
}
