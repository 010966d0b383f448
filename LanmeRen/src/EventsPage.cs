/*
 * Shows event and alarm history from the server in one list, with a toggle between the two and a
 * filter by location and device. The constructor builds the layout, subscribes to "EM" socket
 * messages and registers the GetEvents response handler. Each GetEvents response is split into
 * entries, coloured, and put into the events or alarms collection; the handler then sends the next
 * request. Picking a filter clears both collections and requests again with the current location
 * and device numbers. The filter works in two stages, location then device, and the label text
 * tells the tap handler which stage it is in.
 */
using System;
using Xamarin.Forms;
using System.Collections.ObjectModel;

namespace LanmeRen
{
    class EventsPage : SOLVETORPage
    {
        /// <summary>
        /// Shows either _events or _alarms, depending on the toggle; both collections keep filling
        /// whichever one is shown.
        /// </summary>
        ListView _eventList = new ListView();
        /// <summary>
        /// Filter choices; it sits in the layout only while the filter is open, in place of
        /// _eventList.
        /// </summary>
        ListView _filterList = new ListView();
        Label _filterLabel;
        EnhancedButton _filterButton, _toggleButton;
        /// <summary>
        /// Null means all locations; sent as 0xff in the request.
        /// </summary>
        PointsPage.LocationDef _filterLocation;

        ScrollView _view = new ScrollView();
        StackLayout _verticalView;

        ObservableCollection<EventItem> _events = new ObservableCollection<EventItem>();
        ObservableCollection<EventItem> _alarms = new ObservableCollection<EventItem>();
        /// <summary>
        /// Rows offered by the filter: locations in the first stage, then devices for the chosen
        /// location.
        /// </summary>
        ObservableCollection<EventItem> _filterItems = new ObservableCollection<EventItem>();

        /// <summary>
        /// 0xff means all devices; otherwise it holds the device number parsed from the chosen row.
        /// </summary>
        int _filterDevice = 0xff;
        /// <summary>
        /// Set at the end of the constructor; ProcessEventMsg checks it so an early "EM" message
        /// sends no request.
        /// </summary>
        EventsPage _instance;

        public EventsPage()
        {
            try
            {
                Title = "  Events";
                BackgroundColor = Color.Black;      //Otherwise we get system -default (black in dark mode, white in light mode)
                _eventList.BackgroundColor = Color.Black;  //Otherwise we get steel grey
                _eventList.SeparatorColor = Color.Gray;
                _eventList.ItemsSource = _events;
                _eventList.ItemTemplate = new DataTemplate(typeof(EventItem));
                _eventList.WidthRequest = 750;

                _filterList.BackgroundColor = Color.Black;  //Otherwise we get steel grey
                _filterList.SeparatorColor = Color.Gray;
                _filterList.ItemsSource = _filterItems;
                _filterList.ItemTemplate = new DataTemplate(typeof(EventItem));
                _filterList.HeightRequest = 15;

                _view.Orientation = Xamarin.Forms.ScrollOrientation.Vertical;

                _verticalView = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                };

                StackLayout filterStack = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.White
                };

                _filterLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    BackgroundColor = Color.White,
                    TextColor = Color.Black,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = 12,
                    Text = "All Locations\nAll Devices",
                };

                StackLayout buttonStack = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Start,
                    BackgroundColor = Color.White,
                    Padding = new Thickness(1, 1, 1, 1),
                    Spacing = 1,
                };

                _filterButton = new EnhancedButton()
                {//CENTER JUSTIFIED ALL
                    Image = (FileImageSource)DependencyService.Get<IAppInfoService>().ResourceName(12),
                    HorizontalOptions = LayoutOptions.End,
                    Padding = new Thickness(10, 2, 10, 2),
                    BackgroundColor = Color.FromHex("333333"),
                    TextColor = Color.White,
                    BorderColor = Color.Red,
                    Text = "Filter",
                };
                // Opens the two-stage filter in OnFilterClicked.
                _filterButton.Clicked += OnFilterClicked;

                _toggleButton = new EnhancedButton()
                {//CENTER JUSTIFIED ALL
                    Image = (FileImageSource)DependencyService.Get<IAppInfoService>().ResourceName(13),
                    HorizontalOptions = LayoutOptions.End,
                    Padding = new Thickness(10, 2, 10, 2),
                    BackgroundColor = Color.FromHex("333333"),
                    TextColor = Color.White,
                    Text = "Alarms",
                };
                // Switches the shown list between events and alarms.
                _toggleButton.Clicked += OnAlarmClicked;

                buttonStack.Children.Add(_toggleButton);
                buttonStack.Children.Add(_filterButton);

                filterStack.Children.Add(buttonStack);
                filterStack.Children.Add(_filterLabel);

                _verticalView.Children.Add(filterStack);
                _verticalView.Children.Add(_eventList);

                _view.Content = _verticalView;
                Content = _view;

                foreach (ToolbarItem b in MasterPage.MainToolbarItems)
                    ToolbarItems.Add(b);

                // An "EM" socket message starts a fresh GetEvents request.
                MessagingCenter.Subscribe<SocketService, string>(this, "EM", (sender, arg) =>
                {
                    ProcessEventMsg(arg);
                });

                // Each GetEvents response goes to OnSolvetorEventReceived, which sends the next
                // request and keeps the update loop going.
                App.instance.netManager.RegisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.GetEvents, OnSolvetorEventReceived);

                _eventList.ItemTapped += (sender, e) =>
                {
                    ((ListView)sender).SelectedItem = null; // de-select the row after selecting it once
                };
                // Drives both filter stages: the first tap picks a location, the second a device.
                _filterList.ItemTapped += OnFilterItemSelected;
                _instance = this;
            }
            catch (Exception e)
            {
                MiscUtils.DebugException($"EventsPage:{e.Message}");
            }
        }

        void OnAlarmClicked(object sender, EventArgs e)
        {
            // Checks which collection is bound, so each click flips between the two.
            if (_eventList.ItemsSource == _events)
            {
                _eventList.ItemsSource = _alarms;
                _toggleButton.Text = "Events";
                _toggleButton.Image = (FileImageSource)DependencyService.Get<IAppInfoService>().ResourceName((int)FileSrc.EVENT_MENU);
                Title = "Alarms";
            }
            else
            {
                _eventList.ItemsSource = _events;
                _toggleButton.Text = "Alarms";
                _toggleButton.Image = (FileImageSource)DependencyService.Get<IAppInfoService>().ResourceName(13);
                Title = "Events";
            }
        }

        void OnFilterItemSelected(object sender, ItemTappedEventArgs e)
        {
            EventItem item = (EventItem)e.Item;
            // Acts only while the tapped row is selected, then clears the selection.
            if (((ListView)sender).SelectedItem != null)
            {
                ((ListView)sender).SelectedItem = null; //Deselect object
                // Rows read "No: Name"; the "*" rows fail the parse and mean all. fields[1] keeps
                // the space that follows the colon.
                string[] fields = item.DisplayText.Split(new char[] { ':' });

                // "*" rows fail the parse, so isDeviceSelect is false and n is 0.
                bool isDeviceSelect = int.TryParse(fields[0], out int n);
                // True only in the location stage, when the label reads "Select Location"; the
                // device stage shows "Select Device".
                bool isLocationAdjust = _filterLabel.Text.Contains("Location");
                // Tapping "*: All Locations" takes the else branch below, which closes the filter
                // with all devices and no second stage.
                if (!isDeviceSelect && isLocationAdjust)
                    _filterLocation = null; //If "All Locations" - reset to all
                // Location stage with a number, e.g. "3: Lobby": the location is looked up by 3,
                // the devices come from GetDevices(2), and the label changes to the device stage.
                if (isDeviceSelect && isLocationAdjust)
                {
                    if (n < 1)
                        _filterLocation = null; //Fall through condition
                    else
                        _filterLocation = PointsPage.GetLocationPoint(n);

                    _filterLabel.Text = "Select Device";
                    _filterItems.Clear();
                    _filterItems.Add(new EventItem() { DisplayText = "*: All Devices", EventColor = Color.White });
                    DevicePoint[] devices = PointsPage.GetDevices(n - 1);
                    foreach (DevicePoint d in devices)
                    {
                        _filterItems.Add(new EventItem() { DisplayText = $"{d.DeviceNo}: {d.DisplayName}", EventColor = Color.White });
                    }
                }
                else
                {
                    //It is a device selection...
                    string loc = "All Locations";
                    if (_filterLocation != null)
                        loc = _filterLocation.Name;
                    // Device stage, or "*" in the location stage: the filter list is swapped back
                    // for the event list.
                    _verticalView.Children.Remove(_filterList);
                    _filterLabel.FontSize = 12;
                    if (!isDeviceSelect)
                    {
                        _filterLabel.Text = $"{loc}\nAll Devices";
                        _filterDevice = 0xff;
                    }
                    else
                    {
                        _filterDevice = n;
                        // fields[1] keeps its leading space, e.g. tapping "5: Pump" sets
                        // _filterDevice to 5 and the label to "{loc}\n Pump".
                        _filterLabel.Text = $"{loc}\n{fields[1]}";
                    }
                    // The lists are loaded again under the new filter.
                    _events.Clear();
                    _alarms.Clear();
                    // Both collections are emptied first, so only entries that match the new
                    // filter are added.
                    SendEventRefreshRequest();
                    _verticalView.Children.Add(_eventList);
                    // Re-enables the button that OnFilterClicked disabled.
                    _filterButton.IsEnabled = true;
                }
            }
        }


        /// <summary>
        /// Only passes through to the base class.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
        }

        public override void Unregister()
        {
            try
            {
                // Only the "EM" subscription is removed here.
                MessagingCenter.Unsubscribe<SocketService, string>(this, "EM");
            }
            catch (Exception e)
            {
                MiscUtils.DebugException($"EventsPage.Unregister:{e.Message}");
            }
        }

        void SendEventRefreshRequest()
        {
            try
            {
                // Builds "days|location|device". With a history setting of "7" and no filters the
                // request data is "7|255|255".
                string days = LanmeRen.Helpers.Settings.HistorySettings;
                int loc = _filterLocation == null ? 0xff : _filterLocation.LocNo;
                string data = $"{days}|{loc}|{_filterDevice}";
                App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.GetEvents, data);
            }
            catch (Exception e)
            {
                MiscUtils.DebugException($"SendEventRefreshRequest:{e.Message}");
            }
        }

        public void ProcessEventMsg(string args)
        {
            if (_instance == null)
                return; //For some reason this gets called before instance gets set.
            // Sends the request through _instance, which is only set once the constructor has
            // finished.
            _instance.SendEventRefreshRequest();
        }

        /// <summary>
        /// Turns the server's six-hex-digit "rrggbb" into "#bbggrr" for Color.FromHex. For example,
        /// "ff0000" gives red "ff", green "00" and blue "00", so the result is "#0000ff". A string
        /// shorter than four characters throws; the error is logged and "" is returned.
        /// </summary>
        string MakeColor(string c)
        {
            //From SOLVETORMain    ---- format is "rrggbb"
            try
            {
                string red = c.Substring(0, 2);
                string grn = c.Substring(2, 2);
                string blu = c.Substring(4);
                return "#" + blu + grn + red; //Format is "#bbggrr"
            }
            catch (Exception e)
            {
                MiscUtils.DebugException($"MakeColor:{e.Message}");
            }
            return "";
        }

        void OnFilterClicked(object sender, EventArgs e)
        {
            // Stays disabled until a device stage ends in OnFilterItemSelected.
            _filterButton.IsEnabled = false;
            _verticalView.Children.Remove(_eventList); //Replace list for more horizontal room
            _filterLabel.FontSize = 18;
            // OnFilterItemSelected checks for "Location" in this text to know that the next tap
            // picks a location.
            _filterLabel.Text = "Select Location";
            _filterItems.Clear();
            _verticalView.Children.Add(_filterList);
            // The "*" row fails the int parse later and means all locations.
            _filterItems.Add(new EventItem() { DisplayText = "*: All Locations", EventColor = Color.White });
            PointsPage.LocationDef[] locs = PointsPage.GetLocations();
            if (locs != null)
            {
                foreach (PointsPage.LocationDef l in locs)
                {
                    // "LocNo: Name" is the format that OnFilterItemSelected splits on ':'.
                    _filterItems.Add(new EventItem() { EventColor = Color.White, DisplayText = $"{l.LocNo}: {l.Name}" });
                }
            }
        }

        void OnSolvetorEventReceived(string data)
        {
            try
            {
                // Error replies, empty data and a "~-1~" reply all return before
                // SendEventRefreshRequest, so no follow-up request is sent until an "EM" message
                // or a filter change sends one.
                if (MiscUtils.ErrorWasReturned(data, "OnSolvetorEventReceived", out string errtext, false))
                {
                    return;
                }
                if (data.Length <= 0)
                    return;
                string[] delim = new string[] { "~|~" };

                if (data.StartsWith("~-1~"))
                    return;

                // Entries are separated by "~|~"; the edge delimiter is trimmed and empty pieces
                // are dropped.
                data = MiscUtils.TrimDelimiter(data, delim[0]);
                string[] lst = data.Split(delim, StringSplitOptions.RemoveEmptyEntries);

                if (lst.Length <= 0)
                {
                    // Only logged; the loop below does nothing, and the next request is still
                    // sent.
                    MiscUtils.DebugException($"OnSolvetorEventReceived Fail: {data}");
                }

                // Each entry is a marker character, six hex colour digits, then the text. For
                // example, "^ff0000Door open" gives the text "Door open" and the colour from
                // MakeColor("ff0000"). A leading '^' sends the entry to _events; anything else
                // sends it to _alarms.
                foreach (string v in lst)
                {
                    // Entries of six characters or fewer lack a full colour code and are skipped.
                    // An entry of exactly seven characters gives empty text.
                    if (v.Length <= 6)
                        continue;
                    string s = v.Substring(7);
                    Color ccode = Color.FromHex(MakeColor(v.Substring(1, 6)));
                    // Inserting at 0 puts the newest entry at the top. Within one response, later
                    // entries end up above earlier ones.
                    if (v[0] == '^')
                        _events.Insert(0, new EventItem() { DisplayText = s, EventColor = ccode });
                    else
                        _alarms.Insert(0, new EventItem() { DisplayText = s, EventColor = ccode });
                }

                // Each response triggers the next request, which keeps the update loop going.
                SendEventRefreshRequest(); //Request next update
            }
            catch (System.TimeoutException e)
            {
                // Timeouts are only logged; no request is sent from here.
                MiscUtils.DebugException(e, "Network Timeout (Event Page Response), Retry Initiated");
            }
            catch (Exception e)
            {
                MiscUtils.DebugException(e, "Event Page Response");
            }
        }
    }
}
