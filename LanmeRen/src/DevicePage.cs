/*
 * Shows a grid of up to 32 device buttons for one location, colored by each device's state and
 * alarm, and opens an IO carousel for a tapped device. The constructor links each button to its
 * DevicePoint both ways: the button holds the device, and the device lists the button in
 * EventSource and gets OnDeviceStatusChanged as a StatusChanged handler, so a device change
 * recolors its own button. NavPop undoes these links and empties the grid. The IO pages get
 * InputUserAction or OutputUserAction, which turn an action-sheet choice into a numbered command
 * for the service manager.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;


namespace LanmeRen
{
    /// <summary>
    /// A button tied to the DevicePoint it shows; Device stays null for grid cells with no device.
    /// </summary>
    class DeviceButton: EnhancedButton
    {
        public DevicePoint Device { get; set; }

        public DeviceButton() : base()
        {

        }
    }

    class DevicePage : ContentPage, IPageLifetime
    {
        /// <summary>
        /// Menu order sets the command numbers: output actions map to 1–4 and input actions to 6–8
        /// in the user action handlers.
        /// </summary>
        public static string[] OutputActionMenu = { "Open", "Secure", "Timezone", "Grant Access" };
        public static string[] InputActionMenu = { "Bypass", "Arm", "Timezone" };

        public static string[] OutputImages = { "yellow_qm.png", "unlocked.png", "locked.png", "unlocked_linked_black", "locked_linked_black" };

        /// <summary>
        /// Passed to the inputs IoPage together with the device's input points; OutputImages plays
        /// the same role for outputs.
        /// </summary>
        public static string[] InputImages = { "yellow_qm.png",                    // state 0
                                   "green_diamond.png",                            // state1
                                   "green_diamond_warn.png",                       // state2
                                   "orange_warn.png",                              // state3
                                   "warn.png",                                     // state4
                                   "yellow_warn.png",                              // state5
                                   "green_hollow_circle.png",                      // state6
                                   "green_hollow_circle_warn.png",                 // state7
                                   "green_circle_solid.png",                       // state8
                                   "green_circle_warning.png",                     // state9
                                   "green_triangle.png",                           // state10
                                   "green_warn.png"                                // state11
        };

        /// <summary>
        /// Location number passed to the IO pages and put into commands; NavPop asks PointsPage for
        /// devices with _MyLocation - 1.
        /// </summary>
        int _MyLocation;
        Grid buttonGrid;


        public void NavPop()
        {
            // Re-enables the master back button that NavPush turned off.
            MasterPage.BackButtonEnabled = true;

            // For each device only the first DeviceButton in EventSource is removed; the break
            // also stops the index loop right after the list shrinks.
            foreach (var dp in PointsPage.GetDevices(_MyLocation - 1))
            {
                for (int i = 0; i < dp.EventSource.Count; i++)
                {
                    Object theObj = dp.EventSource[i];
                    if (theObj.GetType() == typeof(DeviceButton))
                    {
                        dp.EventSource.Remove(theObj);
                        break;
                    }
                }
            }

            // Both handlers are removed so devices no longer call into this page once its buttons
            // are gone.
            foreach (View v in buttonGrid.Children)
            {
                if (v is DeviceButton)
                {
                    ((DeviceButton)v).Clicked -= OnDeviceButtonClicked;
                    if (((DeviceButton)v).Device != null)
                    {
                        ((DeviceButton)v).Device.StatusChanged -= OnDeviceStatusChanged; 
                    }
                }
            }
            // Removing at index 0 until empty clears every child, the header label included.
            while (buttonGrid.Children.Count > 0)
            {
                buttonGrid.Children.RemoveAt(0);
            }
        }

        public void NavPush()
        {
            MasterPage.BackButtonEnabled = false;
        }

        public DevicePage(PointsItem myPoints, int startDevice, int Location) : base()
        {
            try
            {
                _MyLocation = Location;
                Title = "Device Status";
                // Nine equal rows and four equal columns: row 0 is the header, and rows 1–8 hold
                // four buttons each, 32 in all.
                buttonGrid = new Grid { ColumnSpacing = 2, RowSpacing = 2 };
                buttonGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                buttonGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                buttonGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                buttonGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                buttonGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                buttonGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                buttonGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                buttonGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                buttonGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var headerLabel = new Label
                {
                    Text = myPoints.DisplayName,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    TextColor = Color.Black,
                    BackgroundColor = Color.White,
                    FontSize = 20
                };

                buttonGrid.Children.Add(headerLabel, 0, 0);
                // The header stretches across all four button columns.
                Grid.SetColumnSpan(headerLabel, 4);

                // dev counts up across the grid row by row, e.g. startDevice 33 fills row 1 with
                // 33–36 and row 8 with 61–64; a number missing from myDevices leaves a blank gray
                // button.
                int dev = startDevice;
                DevicePoint devP;
                for (int row = 1; row<9; row++)
                {
                    for (int col=0; col<4; col++)
                    {
                        DeviceButton btn = new DeviceButton { TextColor = Color.Black, BackgroundColor = MiscUtils.LightGrayColor, Padding = new Thickness(4, 1, 4, 1)};
                        btn.FontSize = 10;
                        // Every button, even a blank one, gets the click handler;
                        // OnDeviceButtonClicked ignores buttons whose Device is null.
                        btn.Clicked += OnDeviceButtonClicked;

                        if (myPoints.myDevices.TryGetValue(dev++, out devP))
                        {
                            // Buttons stay gray by default; an active device is red when in alarm
                            // and green otherwise.
                            if (devP.State)
                            {
                                if (devP.Alarm)
                                {
                                    btn.BackgroundColor = MiscUtils.LightRedColor;
                                }
                                else
                                {
                                    btn.BackgroundColor = MiscUtils.LightGreenColor;
                                }
                            }

                            btn.Text = string.Format("{0}\n{1}", devP.DeviceNo, devP.DisplayName);
                            btn.Device = devP;
                            // Listing the button in EventSource makes DevicePoint raise
                            // StatusChanged with this button as sender.
                            devP.EventSource.Add(btn);
                            devP.StatusChanged += OnDeviceStatusChanged;
                        }
                        buttonGrid.Children.Add(btn, col, row);
                    }
                }
                this.Content = buttonGrid;
            }
            catch (Exception e)
            {
                MiscUtils.DebugException(string.Format("DevicePage: {0}", e.Message));
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        //================
        // Event Handlers
        //================


        private void OnDeviceStatusChanged(object sender, bool state)
        {
            try
            {
                // The sender is whatever DevicePoint put in EventSource, or the DevicePoint itself
                // when EventSource is empty; only buttons are recolored, and anything else is
                // logged as a warning.
                if (sender.GetType() == typeof(DeviceButton))
                {
                    DeviceButton btn = (DeviceButton)sender;
                    // Same color rule as the constructor, with gray when the device turns
                    // inactive.
                    if (state)
                    {
                        if (btn.Device.Alarm)
                        {
                            btn.BackgroundColor = MiscUtils.LightRedColor;
                        }
                        else
                        {
                            btn.BackgroundColor = MiscUtils.LightGreenColor;
                        }
                    }
                    else
                    {
                        btn.BackgroundColor = MiscUtils.LightGrayColor;
                    }
                }
                else
                {
                    MiscUtils.DebugWarning(string.Format("OnDeviceStatusChanged called with sender:{0}", sender.GetType().ToString()));
                }
            }
            catch (Exception e)
            {
                MiscUtils.DebugException(string.Format("OnDeviceStatusChanged: {0}", e.Message));
            }
        }

        /// <summary>
        /// Passed to the outputs IoPage as its action handler; exceptions after the await are still
        /// caught by the try.
        /// </summary>
        private async void OutputUserAction(int loc, int dev, IoPoint p)
        {
            try
            {
                string title = string.Format("{0}\nUser Actions", p.DisplayName);
                string action = await DisplayActionSheet(title, "Cancel", null, OutputActionMenu);
                // i ends as the 1-based position of the chosen item, so "Secure" gives 2. Cancel
                // or a dismissed sheet matches nothing and leaves i at 5, so no command is sent.
                int i = 1;
                foreach (string s in OutputActionMenu)
                {
                    if (action == s)
                    {
                        break;
                    }
                    i++;
                }
                if (i < 5)
                {
                    // Command text is location|device|IO number|action, e.g. 3|12|2|4 for Grant
                    // Access on IO 2 of device 12 at location 3.
                    string cmd = string.Format("{0}|{1}|{2}|{3}", loc, dev, p.IoNo, i);
                    App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.ExecuteIoCmd, cmd);
                }
            }
            catch (Exception e)
            {
                MiscUtils.DebugException(string.Format("OutputUserAction: {0}", e.Message));
            }
        }

        private async void InputUserAction(int loc, int dev, IoPoint p)
        {
            try
            {
                string title = string.Format("{0}\nUser Actions", p.DisplayName);
                string action = await DisplayActionSheet(title, "Cancel", null, InputActionMenu);
                // Input actions are numbered from 6: Bypass 6, Arm 7, Timezone 8; no match leaves
                // i at 9, and nothing is sent.
                int i = 6;
                foreach (string s in InputActionMenu)
                {
                    if (action == s)
                    {
                        break;
                    }
                    i++;
                }
                if (i < 9)
                {
                    string cmd = string.Format("{0}|{1}|{2}|{3}", loc, dev, p.IoNo, i);
                    App.instance.netManager.ExecuteCmd(SolvetorServiceManager.MobileCommands.ExecuteIoCmd, cmd);
                }
            }
            catch (Exception e)
            {
                MiscUtils.DebugException(string.Format("InputUserAction: {0}", e.Message));
            }
        }
        

        private async void OnDeviceButtonClicked(object sender, EventArgs e)
        {
            try
            {
                if (sender.GetType() == typeof(DeviceButton))
                {
                    DeviceButton btn = (DeviceButton)sender;
                    if (btn.Device != null)
                    {
                        // Carousel pages in list order are inputs, door view and outputs; each IO
                        // page gets the image table and action handler for its kind.
                        MyCarouselPage carouselPage = new MyCarouselPage(new List<ContentPage>() {
                        new IoPage(_MyLocation, btn.Device.DeviceNo, "Inputs", InputImages, btn.Device.inputs, InputUserAction),
                        new DoorViewPage(_MyLocation, btn.Device.DeviceNo, btn.Device.State),
                        new IoPage(_MyLocation, btn.Device.DeviceNo, "Outputs", OutputImages, btn.Device.outputs, OutputUserAction)});
                        carouselPage.Title = String.Format("Device {0} IO Status", btn.Device.DeviceNo);
                        carouselPage.SetCurrentPage(1);

                        await Navigation.PushAsync(carouselPage);
                    }
                }
                else
                {
                    MiscUtils.DebugWarning(string.Format("OnDeviceButtonClicked called with sender:{0}", sender.GetType().ToString()));
                }
            }
            catch (Exception eu)
            {
                MiscUtils.DebugException(string.Format("OnDeviceButtonClicked: {0}", eu.Message));
            }
        }

    }
}
