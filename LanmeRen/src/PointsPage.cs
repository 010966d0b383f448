/*
 * Shows the server's locations in a list and keeps a model of each location's devices, inputs and
 * outputs up to date from socket replies. The constructor stores the page in the static Current,
 * registers a handler for each command's response and asks for the locations. The locations reply
 * fills _points and starts a paging loop that asks for each location's devices in turn, passing
 * back the last device number received, until the server answers with a "-1" sentence. When the
 * last location is done, the index becomes -1, a "BackChannel" message is sent and a status
 * request goes out; later "PS" messages trigger more status requests, whose sentences update the
 * device, input and output states. Static methods let other pages read this model through Current,
 * and tapping a row opens a carousel of device pages for that location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Plugin.Toasts;
using Xamarin.Forms.Internals;
using System.Threading.Tasks;
using System.ServiceModel.Channels;
namespace LanmeRen
{
    /// <summary>
    /// Owns the location list and the device tree under it; the static methods below read the
    /// instance stored in Current.
    /// </summary>
    class PointsPage : SOLVETORPage
    {
        /// <summary>
        /// List bound to _points; each row is a PointsItem cell built from the item template.
        /// </summary>
        ListView _locationList;
        #region PointsPage static functions
        /// <summary>
        /// Most recently constructed page; the static lookups return null while it is unset, and
        /// Unregister clears it.
        /// </summary>
        static private PointsPage Current = null;
        /// <summary>
        /// Stops listening for "PS" messages, lets each location clean up before removing it from
        /// the front of the list, then clears Current. If an exception is thrown part way through,
        /// it is logged and Current stays set.
        /// </summary>
        public override void Unregister()
        {
            try
            {
                MessagingCenter.Unsubscribe<SocketService, string>(this, "PS");
                while (_points.Count > 0)
                {
                    _points[0].DoCleanUp();
                    _points.RemoveAt(0);
                }
                Current = null;
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("PointsPage.Unregister:{0}", ex.Message));
            }
        }


        // API for DevicePage to get to the dictionary
        public static DevicePoint GetDevicePoint(int loc, int dev)
        {
            try
            {
                if (Current == null)
                    return (null);

                if (Current._points == null)
                    return (null);

                // Returns the device from the first location whose commandIndex matches loc and
                // which holds device number dev; returns null when nothing matches or when Current
                // or its list is missing.
                foreach (var pt in Current._points)
                {
                    if ((pt.commandIndex == loc) && (pt.myDevices.ContainsKey(dev)))
                        return (pt.myDevices[dev]);
                }
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("GetDevicePoint: {0}", ex.Message));
            }
            return (null);
        }

        // API for DevicePage to get to the dictionary
        public static LocationDef GetLocationPoint(int idx)
        {
            try
            {
                if (Current == null)
                    return (null);

                if (Current._points == null)
                    return (null);

                foreach (var pt in Current._points)
                {
                    if (pt.commandIndex == idx)
                    {
                        // Builds a new LocationDef copied from the first matching location, so the
                        // caller gets the field values as they are now rather than the live item.
                        return new LocationDef(pt);
                    }
                }

            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("GetLocationPoint: {0}", ex.Message));
            }
            return (null);
        }

        // API for DevicePage to get to the dictionary
        public static LocationDef[] GetLocations()
        {
            LocationDef[] defs;

            try
            {
                if (Current == null)
                    return (null);

                if (Current._points == null)
                    return (null);
                // Builds one LocationDef per location in list order; an empty list gives an empty
                // array, not null.
                int cnt = Current._points.Count;
                defs = new LocationDef[cnt];
                for (int i = 0; i < cnt; ++i)
                {
                    defs[i] = new LocationDef(Current._points[i]);
                }

                return (defs);
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("GetDevicePoint: {0}", ex.Message));
            }
            return (null);
        }

        /// <summary>
        /// Unlike the other lookups, loc here is a key of _locationXref (server index minus one),
        /// not a commandIndex. Nothing is caught, so an unknown loc throws KeyNotFoundException to
        /// the caller. For example, if server location 3 was added first, GetDevices(2) returns the
        /// devices of list item 0, in dictionary order.
        /// </summary>
        public static DevicePoint[] GetDevices(int loc)
        {
            if (Current == null)
                return (null);

            if (Current._points == null)
                return (null);
            {
                int idx = Current._locationXref[loc];
                return (Current._points[idx].myDevices.Values.ToArray<DevicePoint>());
            }
        }

        /// <summary>
        /// Returns the display name of the first location whose commandIndex equals loc, or null.
        /// </summary>
        public static string GetLocationName(int loc)
        {
            try
            {
                if (Current == null)
                    return (null);

                if (Current._points == null)
                    return (null);

                foreach (var pt in Current._points)
                {
                    if (pt.commandIndex == loc)
                    {
                        return (pt.DisplayName);
                    }
                }
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("GetLocationName: {0}", ex.Message));
            }
            return (null);
        }
        #endregion

        /// <summary>
        /// Snapshot of a location's number and address fields, copied from a PointsItem; later
        /// assignments to the item's properties don't reach it.
        /// </summary>
        public class LocationDef
        {
            public int LocNo { get; set; }
            public string Name { get; set; }
            public string Address { get; set; }
            public string City { get; set; }
            public string State { get; set; }
            public string Zip { get; set; }

            public LocationDef(PointsItem p)
            {
                LocNo = p.commandIndex;
                Name = p.DisplayName;
                Address = p.Address;
                City = p.City;
                State = p.State;
                Zip = p.Zip;
            }
        }

        #region Page Class Data
        /// <summary>
        /// Locations in the order the server listed them; the ListView is bound to this collection,
        /// so adding or removing items updates the list on screen.
        /// </summary>
        ObservableCollection<PointsItem> _points;
         /// <summary>
         /// Filled alongside _points with the server index minus one as the key; for example,
         /// server location 3 stored fourth gives the entry 2 → 3.
         /// </summary>
         Dictionary<int, int> _locationXref; // translates from command index to our list index

        #endregion
        public PointsPage()
        {
            // Sets fixed 80-unit rows; the background colour set on the next line is replaced by
            // white further down.
            _locationList = new ListView { RowHeight = 80 };
            _locationList.BackgroundColor = MiscUtils.LightGrayColor;

            _points = new ObservableCollection<PointsItem>();
            _locationXref = new Dictionary<int, int>();
            try
            {
                Title = "  Locations";  // add spaces to avoid being hidden by clock
                BackgroundColor = Color.White;

                _locationList.BackgroundColor = Color.White;
                _locationList.SeparatorColor = Color.Red;

                _locationList.ItemsSource = _points;
                _locationList.ItemTemplate = new DataTemplate (typeof(PointsItem));
                AbsoluteLayout _layout = new AbsoluteLayout();
                // With AbsoluteLayoutFlags.All the rectangle is proportional: the list takes the
                // full width and 98% of the height. A y of .3 places it 30% of the way into the
                // remaining 2% of height, about 0.6% from the top.
                AbsoluteLayout.SetLayoutBounds(_locationList, new Rectangle(0, .3, 1, .98));
                AbsoluteLayout.SetLayoutFlags(_locationList, AbsoluteLayoutFlags.All);
                _layout.Children.Add(_locationList);
                // Respond to taps
                _locationList.ItemTapped += (sender, e) =>
                {
                     // ItemsSource is _points, so every tapped item is a PointsItem.
                     var tappedItem = (PointsItem) e.Item;
                     ShowDevicePage(tappedItem);
                    // Unselect the row that was just clicked
                    var list = sender as ListView;
                    // Clears the row highlight left by the tap.
                    list.SelectedItem = null;
                };
                Padding = new Thickness(0, 20, 0, 0);  // fix Titlebar/Statusbar overlay on iOS
                Content = _layout;
                // Add items Home, Settings, Exit
                foreach (ToolbarItem tl in MasterPage.MainToolbarItems)
                    ToolbarItems.Add(tl);

                // SocketService "PS" messages drive status polling; the payload is passed on, but
                // OnPointsStatusReady acts only once device loading has finished.
                MessagingCenter.Subscribe<SocketService, string>(this, "PS", (sender, arg) =>
                    {
                        OnPointsStatusReady(arg);
                    });
                PointsPage.Current = this;  // must be before first command since we now rely on POINTs to poll
                // Register for Server Responses
                App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.GetDevices, OnGetDevicesResponse);
                App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.GetLocations, OnGetLocationsResponse);
                App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.GetStatus, OnGetStatusResponse);
                App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.ExecuteIoCmd, OnIoCmdResponse);
                App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.SelectLocation, OnSelectLocation);
                // Starts the load chain: locations first, then the devices of each location, then
                // status.
                SendGetLocationsCmd();
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("PointsPage: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Replies to SelectLocation are received and ignored.
        /// </summary>
        private void OnSelectLocation(String data)
        {
        }

        /// <summary>
        /// Reports the outcome of an IO command. A reply starting with '+' counts as success,
        /// unless it contains "UnAuth"; in that case the text after the '+' is shown in an alert
        /// instead of the toast. Any other first character is shown as a failure. An empty reply,
        /// or one that ErrorWasReturned flags, shows nothing.
        /// </summary>
        private void OnIoCmdResponse(String data)
        {
            string errData;
            if (MiscUtils.ErrorWasReturned(data, "OnIoCmdResponse", out errData, false) == true)
                return;
            if (data.Length > 0)  // if we have data, parse it
            {
                if (data[0] == '+')
                {
                    if (data.Contains ( "UnAuth" ))
                    {
                        // Queues DisplayAlert onto the main thread.
                        InvokeOnUiThreadAsync(()=>
                            this.DisplayAlert ( null, data.Substring(1), "OK" )
                        );
                        return;
                    }
                    MiscUtils.DoToast("IO Command Successfully Received", "Status", ToastNotificationType.Info);
                }
                else
                {
                    MiscUtils.DoToast("IO Command Failed at Server", "Status", ToastNotificationType.Error);
                }
            }
        }

        /// <summary>
        /// Wraps Device.BeginInvokeOnMainThread in a Task: the action runs later on the main
        /// thread, and the task completes once it has run, or faults with the action's exception
        /// after logging it.
        /// </summary>
        Task InvokeOnUiThreadAsync(Action action)
        {
            var tcs = new TaskCompletionSource<Object>();

            Device.BeginInvokeOnMainThread(()=>
            {
                try
                {
                    action();
                    tcs.SetResult(null);
                }
                catch (Exception ex)
                {
                    MiscUtils.DebugException(string.Format("SearchPage.InvokeOnUiThreadAsync:{0}", ex.Message));
                    tcs.SetException(ex); 
                }
            });
            return tcs.Task;
        }

        #region Navigate Points setup
         /// <summary>
         /// Opens the device view for a tapped location. A location with no device dictionary or no
         /// devices only logs a warning. SelectLocation is sent before the page count is checked,
         /// so it goes out even when no page opens.
         /// </summary>
         async void ShowDevicePage(PointsItem points)
        {
            try
            {
                if (points == null)
                {
                    MiscUtils.DebugWarning("POINTS are null");
                    return;
                }
                if (points.myDevices == null)
                {
                    MiscUtils.DebugWarning("POINT'S Devices are null");
                    return;
                }
                if (points.myDevices.Count == 0)
                {
                    MiscUtils.DebugWarning("POINT'S Devices are empty");
                    return;
                }

                // Send a message
                SendSelectLocationCmd(points.commandIndex);            

                // Each carousel page covers 32 device numbers, counted from the highest key rather
                // than the number of devices: a highest key of 70 gives 70/32 + 1 = 3 pages,
                // starting at devices 0, 32 and 64.
                int max_key = points.myDevices.Keys.Max();
                int page_count = (max_key / 32) + 1;

                // More than five pages, which means any device number of 160 or above, only logs
                // the count and opens nothing.
                if (page_count > 5)
                {
                    MiscUtils.DebugInfo(string.Format("Carousel Device Pages = {0}", page_count));
                    return;
                }
                var carousel = new List<DevicePage>();

                for (int i = 0; i < page_count; i++)
                {
                    carousel.Add(new DevicePage(points, i*32, points.commandIndex));
                }
                var pg = new MyCarouselPage(carousel);
                pg.Title = "Device Status";

                // Because this is async void and nothing awaits it, navigation errors are caught
                // and logged here.
                await Navigation.PushAsync(pg);
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("ShowDevicePage: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Tells the server which location was opened, sending its commandIndex as text.
        /// </summary>
        private void SendSelectLocationCmd(int loc)
        {
            try
            {
                App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.SelectLocation, loc.ToString());
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("SendGetLocationCmd: {0}", ex.Message));
            }
        }
        private void SendGetLocationsCmd()
        {
            try
            {
                // GetLocations takes no argument, so a single space is sent as the parameter.
                App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.GetLocations, " ");
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("SendGetLocationCmd: {0}", ex.Message));
            }
        }

        private void SendGetDevicesCmd(int loc, int dev)
        {
            try
            {
                // Builds the parameter as "loc|dev", for example "3|-1" for the first request of
                // location 3; later requests pass the number of the last device parsed.
                string p = string.Format("{0}|{1}", loc, dev);
                App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.GetDevices, p);
             }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("SendGetDevicesCmd: {0}", ex.Message));
            }
        }
        #endregion

        #region Get/Parse Socket MSGs
        /// <summary>
        /// Sends GetStatus only when device loading has finished and _current_location_index is -1.
        /// While locations or devices are still being fetched, "PS" messages are ignored; this
        /// includes the time before the first locations reply, when the index is 0. The status
        /// argument is not read.
        /// </summary>
        void OnPointsStatusReady(string status)
        {
            try
            {
                if (_current_location_index == -1)
                {
                    App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.GetStatus, " ");
                }
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("OnPointsStatusReady: {0}", ex.Message));
            }
        }

        /// <summary>
        /// List position of the location whose devices are being fetched; set to -1 once every
        /// location is done, which lets status polling start.
        /// </summary>
        int _current_location_index = 0;
        /// <summary>
        /// Number of the last device parsed from a GetDevices reply, sent back with the next
        /// request; reset to -1 when a location starts.
        /// </summary>
        int _last_device;  // used in messages
        /// <summary>
        /// Reverse lookup of _locationXref: returns the key whose value is list position loc, or 0
        /// when none matches because FirstOrDefault yields a default pair, so a miss looks the same
        /// as key 0.
        /// </summary>
        int GetLocationForIndex(int loc)
        {
            return _locationXref.FirstOrDefault(x=>x.Value == loc).Key;
        }
            
        #region parsers
        /// <summary>
        /// Parses one page of devices for the location at _current_location_index. Sentences are
        /// split on '~'; one starting with "-1" ends this location and moves to the next, skipping
        /// the rest of the reply. Other sentences are split on '!' into a device header, its inputs
        /// and its outputs, and sentences with fewer than three parts are dropped. After the loop,
        /// another GetDevices request is sent from the last device, so paging goes on until "-1"
        /// arrives.
        /// </summary>
        void OnGetDevicesResponse(String data)
        {
            try
            {
                string errData;
                if (MiscUtils.ErrorWasReturned(data, "OnGetDevicesResponse", out errData, false) == true)
                    return;

                char[] DeviceDelimiter = new char[] { '!' };
                char[] SentenceDelimiter = new char[] { '~' };

                data = MiscUtils.TrimDelimiter(data, SentenceDelimiter[0]);

                string[] sentences = data.Split(SentenceDelimiter, StringSplitOptions.RemoveEmptyEntries);
                // With no sentences, no follow-up request is sent, so device loading stops at this
                // location.
                if (sentences.Length == 0)  // check for failure
                    return; 

                for (int i = 0; i < sentences.Length; i++)
                {
                    string rawStr = sentences[i];
                    if (rawStr.StartsWith("-1"))
                    {
                        GetNextLocationDevices ();
                        return;
                    }

                    rawStr = MiscUtils.TrimDelimiter(rawStr, DeviceDelimiter[0]);
                    string[] parsedStr = rawStr.Split(DeviceDelimiter, StringSplitOptions.RemoveEmptyEntries);

                    if (parsedStr.Length >= 3)  // otherwise invalid
                    {
                        // The header decodes to a device number and name; the number becomes the
                        // myDevices key. A repeated number makes Dictionary.Add throw, and the
                        // catch logs it without sending the next request.
                        MiscUtils.IndexedStruct t = MiscUtils.DecodeIndexedParameter(parsedStr[0]);
                        DevicePoint myPoint = new DevicePoint {DisplayName = t.name, DeviceNo = t.index};
                        _last_device = myPoint.DeviceNo;
                        ConfigureIO(myPoint, myPoint.inputs, parsedStr[1]);
                        ConfigureIO(myPoint, myPoint.outputs, parsedStr[2]);
                        _points[_current_location_index].myDevices.Add(myPoint.DeviceNo, myPoint);
                    }
                }   
                SendGetDevicesCmd(_points[_current_location_index].commandIndex, _last_device);
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("OnGetDevicesResponse: {0}", ex.Message));               
            }
        }
        /// <summary>
        /// Moves to the next location and requests its devices starting from -1. After the last
        /// location it sets the index to -1, sends "BackChannel" with a null payload and starts the
        /// status cycle; any later call returns at once.
        /// </summary>
        private void GetNextLocationDevices()
        {
            if (_current_location_index == -1)  // already done
                return;

            _last_device = -1;
            _current_location_index++;
            if (_current_location_index < _points.Count)
                SendGetDevicesCmd(_points[_current_location_index].commandIndex, _last_device);
            else
            {
                _current_location_index = -1;
                MessagingCenter.Send<PointsPage, string>(this, "BackChannel", null);
                OnPointsStatusReady(" ");  // restart points status cycle
            }
        }
     
        /// <summary>
        /// Fills a device's inputs or outputs from a '|'-separated list. Each entry decodes to a
        /// number, used as the dictionary key, and a name, and each new point reports alarm changes
        /// to the owning device's OnAlarm. A repeated number throws in Dictionary.Add; the catch
        /// logs it, and the entries after it are not added.
        /// </summary>
        private void ConfigureIO(DevicePoint myDevice, Dictionary<int, IoPoint> ioCollection, string ioStr)
        {
            try
            {
                char[] Delimiter = new char[] { '|' };
                ioStr = MiscUtils.TrimDelimiter(ioStr, Delimiter[0]);
                string[] parsedStr = ioStr.Split(Delimiter, StringSplitOptions.RemoveEmptyEntries);
                foreach (string s in parsedStr)
                {
                    MiscUtils.IndexedStruct t = MiscUtils.DecodeIndexedParameter(s);
                    IoPoint myPoint = new IoPoint
                        {
                            DisplayName = t.name,
                            IoNo = t.index
                        };
                    myPoint.AlarmStatusChanged += new EventHandler<bool>(myDevice.OnAlarm);
                    ioCollection.Add(t.index, myPoint);
                }
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("ConfigureIO: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Builds _points from the locations reply. Entries are split on '|', and each is decoded
        /// into an index and a '~'-separated field list: name, address, city, state, zip. Entries
        /// with index -1 are skipped, and a reply containing "~-1~" adds nothing. If any locations
        /// exist afterwards, device loading starts with the first one.
        /// </summary>
        void OnGetLocationsResponse(String data)
        {
            try
            {
                if (data.Length > 0)  // if we have data, parse it
                {
                    char[] LocationDelimiter = new char[] { '|' };
                    char[] FieldDelimiter = new char[] { '~' };
                    string errData;
                    if (MiscUtils.ErrorWasReturned(data, "OnGetLocationsResponse", out errData, false) == true)
                        return;

                    if (data.Contains("~-1~") == false)
                    {
                        data = MiscUtils.TrimDelimiter(data, LocationDelimiter[0]);
                        string[] sentences = data.Split(LocationDelimiter, StringSplitOptions.RemoveEmptyEntries);
                        if (sentences.Length == 0)  // check for failure
                            return;

                        foreach (string sentence in sentences)
                        {
                            MiscUtils.IndexedStruct t = MiscUtils.DecodeIndexedParameter(sentence);
                            if (t.index != -1)
                            {
                                // An entry with fewer than five fields throws on the indexing
                                // below; the catch logs it, later entries are skipped and device
                                // loading does not start.
                                string[] parsedStr = t.name.Split(FieldDelimiter, StringSplitOptions.RemoveEmptyEntries);
                                // Builds the footer from the address fields. For example, "$",
                                // "Town", "XX", "12345" gives "$, Town, XX 12345", and removing
                                // "$," and then "$" leaves " Town, XX 12345".
                                string b = string.Format("{0}, {1}, {2} {3}", parsedStr[1], parsedStr[2], parsedStr[3], parsedStr[4]);
                                b = b.Replace("$,", "");
                                b = b.Replace("$", "");
                                // The header shows the server index, for example "Location 3".
                                _points.Add(new PointsItem { DisplayName = parsedStr[0], commandIndex = t.index, Address = parsedStr[1], City = parsedStr[2], State = parsedStr[3], Zip = parsedStr[4], HeaderLine = string.Format("Location {0}", t.index), FooterLine = b });
                                _locationXref.Add(t.index - 1, _points.Count - 1);  // saving sequence map for future lookup
                            }
                        }
                    }
                    // Resets the fetch loop to the first location, starting from device -1.
                    if (_points.Count > 0)  // if we didn't connect or there are no locations, clear it
                    {
                        // Start Points Getting devices for each loc
                        _current_location_index = 0;
                        _last_device = -1;
                        SendGetDevicesCmd(_points[_current_location_index].commandIndex, _last_device);
                    }
               }
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("OnGetLocationsResponse: {0}", ex.Message));
            }
        }


        void OnGetStatusResponse(String data)
        {
            try
            {
                string errData;
                if (MiscUtils.ErrorWasReturned(data, "OnGetStatusResponse", out errData, false) == true)
                    return;

                if (data.StartsWith("~-1"))
                    return;
                
                string[] SentenceDelimiter = { "~|~" };
                data = MiscUtils.TrimDelimiter(data, SentenceDelimiter[0]);
                string[] sentences = data.Split(SentenceDelimiter, StringSplitOptions.RemoveEmptyEntries);
                char[] ItemDelimiter = { '|' };
                if (sentences.Length == 0)  // check for failure
                {
                    MiscUtils.DebugException(string.Format("OnGetStatusResponse Fail: {0}", data));
                    return;
                }

                foreach (string sentence in sentences)
                {
                    string sentence2 = MiscUtils.TrimDelimiter(sentence, ItemDelimiter[0]);
                    string[] parsedStr = sentence2.Split(ItemDelimiter, StringSplitOptions.RemoveEmptyEntries);
                    // A sentence made only of '|' characters leaves parsedStr empty, so this index
                    // throws into the catch below.
                    char itemType = parsedStr[0][0];
                    switch (itemType)
                    {
                        case 'O':
                            ProcessOutputStatus(parsedStr);
                            break;

                        case 'I':
                            ProcessInputStatus(parsedStr);
                            break;

                        case 'D':
                            ProcessDeviceStatus(parsedStr);
                            break;

                        case 'L':
                            ProcessLocationStatus(parsedStr);
                            break;

                        default:
                            break;
                    }
                }
            }
            catch (System.TimeoutException ex)
            {
                MiscUtils.DebugException(ex, "Network Timeout (Points Page Status Response), Retry Initiated.");
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(ex, "Points Page Status Response");
            }
        }

        /// <summary>
        /// Sets every device of the location, and every input and output of each device, to status
        /// '0'.
        /// </summary>
        void SetLocationOffline(PointsItem myLoc)
        {
            foreach (var dev in myLoc.myDevices.Values)
            {
                dev.SetStatus('0');
                foreach (var inp in dev.inputs.Values)
                { inp.SetStatus('0'); }
                foreach (var outp in dev.outputs.Values)
                { outp.SetStatus('0'); }

            }
        }

        /// <summary>
        /// Fields are 'L', location number, status and error code. Any status other than 4 sets
        /// that location offline, and a status of 4 changes nothing. uint.Parse is not guarded
        /// here, so a bad number throws to OnGetStatusResponse's catch.
        /// </summary>
        void ProcessLocationStatus(string[] parseStr)
        {
            uint locNo = uint.Parse(parseStr[1]);
            uint status = uint.Parse(parseStr[2]);
            uint errCode = uint.Parse(parseStr[3]);
            if (status != 4)
            {
                foreach (var loc in Current._points)
                {
                    if (loc.commandIndex == locNo)
                    {
                        SetLocationOffline(loc);
                    }
                }
            }
        }

        /// <summary>
        /// Linear search by commandIndex; returns the first match or null.
        /// </summary>
        PointsItem GetLocation(int loc)
        {
            foreach (var p in _points)
            {
                if (p.commandIndex == loc)
                    return p;
            }
            return null;      
        }

        /// <summary>
        /// Field 2 holds one status character per device number, starting at 0: "D|3|10" sets
        /// device 0 of location 3 to '1' and device 1 to '0'. An unknown location, or a position
        /// with no entry in myDevices, is skipped.
        /// </summary>
        void ProcessDeviceStatus(string[] stat)
        {
            try
            {
                // A sentence without its third field is ignored.
                if (stat.Length < 3)
                    return;
                int loc = 0;
                if (!int.TryParse(stat[1], out loc))
                    return;

                for (int d = 0; d < stat[2].Length; d++)
                {
                    PointsItem p = GetLocation(loc);
                    if ((p != null) && (p.myDevices.ContainsKey(d)))
                        p.myDevices[d].SetStatus(stat[2][d]);
                }
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("ProcessDeviceStatus: {0}", ex.Message));
            }

        }

        /// <summary>
        /// Fields are 'I', location, device, then one status character per input numbered from 1:
        /// "I|2|5|01" sets input 1 of device 5 at location 2 to '0' and input 2 to '1'. Unknown
        /// location, device or input numbers are skipped, and a non-numeric location or device
        /// field ends the method.
        /// </summary>
        void ProcessInputStatus(string[] stat)
        {
            try
            {
                if (stat.Length < 4)
                    return;
                int loc = 0;
                if (!int.TryParse(stat[1], out loc))
                    return;

                int dev = 0;
                if (!int.TryParse(stat[2], out dev))
                    return;
                for (int i = 0; i < stat[3].Length; i++)
                {
                    Int32 input = i + 1;
                    PointsItem p = GetLocation(loc);
                    if ((p != null) && (p.myDevices.ContainsKey(dev)) && (p.myDevices[dev].inputs.ContainsKey (input)))
                    {
                        p.myDevices[dev].inputs[input].SetStatus(stat[3][i]);
                    }
                }
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("ProcessInputStatus: {0}", ex.Message));
            }

        }

        /// <summary>
        /// Uses the same field layout as ProcessInputStatus but applies it to outputs, which are
        /// also numbered from 1.
        /// </summary>
        void ProcessOutputStatus(string[] stat)
        {
            try
            {
                if (stat.Length < 4)
                    return;
                int loc = 0;
                if (!int.TryParse(stat[1], out loc))
                    return;

                int dev = 0;
                if (!int.TryParse(stat[2], out dev))
                    return;             
                for (int i = 0; i < stat[3].Length; i++)
                {
                    Int32 output = i + 1;
                    PointsItem p = GetLocation(loc);
                    if ((p != null) && (p.myDevices.ContainsKey(dev)) && (p.myDevices[dev].outputs.ContainsKey (output)))
                    {
                        p.myDevices[dev].outputs[output].SetStatus(stat[3][i]);
                        
                    }
                }
            }
            catch (Exception ex)
            {
                MiscUtils.DebugException(string.Format("ProcessOutputStatus: {0}", ex.Message));
            }
        }
        #endregion
        #endregion
    }
}
