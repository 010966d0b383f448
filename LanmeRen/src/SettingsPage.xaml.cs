/*
 * Builds the settings screen in code with four entries for host address, port, event history hours
 * and log size. Each entry shows its stored value from Settings as placeholder text, and all of
 * them sit on a proportional AbsoluteLayout with the app version at the bottom. Saving is wired to
 * a toolbar item whose icon name comes from the platform IAppInfoService. The save handler writes
 * each entry to Settings, falling back to the placeholder when the entry is blank, so untouched
 * fields keep their current values. It then confirms with an alert and pops the page, and the
 * MasterPage back button stays disabled while the page is visible.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LanmeRen.Helpers;

namespace LanmeRen
{
    public class SettingsPage : ContentPage
    {
        /// <summary>
        /// Held as fields because OnSaveButtonClicked reads their Text and Placeholder after
        /// construction.
        /// </summary>
        Entry ipAddress = null;
        Entry ipPort = null;
        Entry historyLength = null;
        Entry numLogEntries = null;

        public SettingsPage()
        {
            BackgroundColor = Color.White;
            Title = " Settings";

            #region Setting Controls

            // The placeholder is the value read when the page is built, so it doubles as the saved
            // value used when the entry is left blank.
            ipAddress = new SettingsEntry()
            {
                Placeholder = Settings.AddressSettings
            };

            ipPort = new SettingsEntry()
            {
                Placeholder = Settings.PortSettings
            };


            historyLength = new SettingsEntry()
            {
                Placeholder = Settings.HistorySettings
            };

            numLogEntries = new SettingsEntry()
            {
                Placeholder = Settings.LogSizeSettings
            };

            string versionstring = DependencyService.Get<IAppInfoService>().AppVersion;

            var saveButton = new Button { Text = "Save", };
            saveButton.Clicked += OnSaveButtonClicked;

            Label ipAddressLabel = new SettingsLabel() { Text = "Host Address" };
            Label ipPortLabel = new SettingsLabel() { Text = "Host Port" };
            Label historyLabel = new SettingsLabel() { Text = "Hours of Event History" };
            Label numLogEntriesLabel = new SettingsLabel() { Text = "Number of Log Events" };
            Label versionLabel = new SettingsLabel() { FontSize = 10, Text = "Version " + versionstring };
            AbsoluteLayout MainSetLayout = new AbsoluteLayout();

            // Bounds are (x, y, width, height), all proportional because of the All flag. An x of
            // 0.5 centres each control, a width of 0.5 makes it half the page wide, and each entry
            // sits 0.05 below its label. For example, the address label is 4% tall at 10% down and
            // its entry is 6% tall at 15% down.
            AbsoluteLayout.SetLayoutBounds(ipAddressLabel, new Rectangle(0.5, 0.1, 0.5, 0.04));
            AbsoluteLayout.SetLayoutFlags(ipAddressLabel, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(ipAddress, new Rectangle(0.5, 0.15, 0.5, 0.06));
            AbsoluteLayout.SetLayoutFlags(ipAddress, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(ipPortLabel, new Rectangle(0.5, 0.25, 0.5, 0.04));
            AbsoluteLayout.SetLayoutFlags(ipPortLabel, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(ipPort, new Rectangle(0.5, 0.3, 0.5, 0.06));
            AbsoluteLayout.SetLayoutFlags(ipPort, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(historyLabel, new Rectangle(0.5, 0.4, 0.5, 0.04));
            AbsoluteLayout.SetLayoutFlags(historyLabel, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(historyLength, new Rectangle(0.5, 0.45, 0.5, 0.06));
            AbsoluteLayout.SetLayoutFlags(historyLength, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(numLogEntriesLabel, new Rectangle(0.5, 0.55, 0.5, 0.04));
            AbsoluteLayout.SetLayoutFlags(numLogEntriesLabel, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(numLogEntries, new Rectangle(0.5, 0.6, 0.5, 0.06));
            AbsoluteLayout.SetLayoutFlags(numLogEntries, AbsoluteLayoutFlags.All);
            // A y of 1 with proportional bounds pins the version label to the bottom edge.
            AbsoluteLayout.SetLayoutBounds(versionLabel, new Rectangle(0.5, 1, 0.5, 0.05));
            AbsoluteLayout.SetLayoutFlags(versionLabel, AbsoluteLayoutFlags.All);

            #endregion
            #region Setting Page

            MainSetLayout.Children.Add(ipAddressLabel);
            MainSetLayout.Children.Add(ipAddress);
            MainSetLayout.Children.Add(ipPortLabel);
            MainSetLayout.Children.Add(ipPort);
            MainSetLayout.Children.Add(historyLabel);
            MainSetLayout.Children.Add(historyLength);
            MainSetLayout.Children.Add(numLogEntriesLabel);
            MainSetLayout.Children.Add(numLogEntries);
            MainSetLayout.Children.Add(versionLabel);

            // Build the page.
            Content = MainSetLayout;
            // The icon name comes from the platform service, and tapping the item runs the same
            // save handler.
            ToolbarItem saveToolbarItem = new ToolbarItem { Icon = DependencyService.Get<IAppInfoService>().ResourceName(2) };
            saveToolbarItem.Clicked += OnSaveButtonClicked;
            this.ToolbarItems.Add(saveToolbarItem);
            #endregion

        }
        protected override void OnAppearing()
        {
            // Disabled while this page is visible and turned back on in OnDisappearing.
            MasterPage.BackButtonEnabled = false;

            base.OnAppearing();
        }
        protected override void OnDisappearing()
        {
            MasterPage.BackButtonEnabled = true;

            base.OnDisappearing();
        }

        private async void OnSaveButtonClicked(object sender, EventArgs e)
        {
            // Blank or whitespace-only input keeps the stored value by saving the placeholder.
            // Only the address is trimmed, and no field is checked for a valid address or number.
            if (string.IsNullOrWhiteSpace(ipAddress.Text))
            {
                Settings.AddressSettings = ipAddress.Placeholder.Trim();
            }
            else
            {
                Settings.AddressSettings = ipAddress.Text.Trim();
            }

            if (string.IsNullOrWhiteSpace(ipPort.Text))
            {
                Settings.PortSettings = ipPort.Placeholder;
            }
            else
            {
                Settings.PortSettings = ipPort.Text;
            }

            if (string.IsNullOrWhiteSpace(historyLength.Text))
            {
                Settings.HistorySettings = historyLength.Placeholder;
            }
            else
            {
                Settings.HistorySettings = historyLength.Text;
            }

            if (string.IsNullOrWhiteSpace(numLogEntries.Text))
            {
                Settings.LogSizeSettings = numLogEntries.Placeholder;
            }
            else
            {
                Settings.LogSizeSettings = numLogEntries.Text;
            }
            // All four values are already stored before the alert, and the page pops only after
            // the user dismisses it.
            await DisplayAlert(null, "Settings were saved.", "OK");
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Entry styling shared by the four inputs: fixed background, grey placeholder and centred
        /// black text.
        /// </summary>
        public class SettingsEntry : Entry
        {
            public SettingsEntry()
            {
                BackgroundColor = Color.FromHex("F7F7F7");
                PlaceholderColor = Color.Gray;
                TextColor = Color.Black;
                HorizontalTextAlignment = TextAlignment.Center;
            }
        }

        /// <summary>
        /// Label styling with centred black text on a transparent background.
        /// </summary>
        public class SettingsLabel : Label
        {
            public SettingsLabel()
            {
                TextColor = Color.Black;
                HorizontalTextAlignment = TextAlignment.Center;
                BackgroundColor = Color.Transparent;
            }
        }
    }
}
