/*
 * Shows a login form, sends the user's credentials through App.instance.netManager, and reacts to
 * the numeric result that comes back through OnLoginNotification. On success it decodes an access
 * level from the result, saves the username for next time, starts a blinking "Loading" message
 * driven by loadTimer and hands the access level to App.instance.SetMasterPage. When the App's
 * connectBackChannel event fires, the page detaches from it, stops the blinking and hides the busy
 * indicator. UI work raised from the timer or that event is sent to the UI thread through
 * MiscUtils.InvokeOnUiThreadAsync.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanmeRen
{
    public class LoginPageCS : ContentPage
    {
        Entry usernameEntry, passwordEntry;
        Label messageLabel;
        Button loginButton;
        ActivityIndicator ai;
        /// <summary>
        /// Created on first use in startTimer and reused after that; its Elapsed handler is
        /// attached in startTimer and detached in stopTimer.
        /// </summary>
        private Timer loadTimer;

        /// <summary>
        /// Shows or hides the activity indicator together with its spinning; the null check lets it
        /// be called before the indicator exists.
        /// </summary>
        void busy(bool isBusy) 
        {
            if (ai!= null)
            {
                ai.IsRunning = isBusy;
                ai.IsVisible = isBusy;
            }
        }
        /// <summary>
        /// Detaching the handler here keeps startTimer from adding a second copy of
        /// OnLoadTimerElapsed when the timer is started again, which would make each tick toggle
        /// the label twice.
        /// </summary>
        void stopTimer()
        {
            loadTimer.Stop();
            loadTimer.Elapsed-= OnLoadTimerElapsed;
        }
        void startTimer()
        {
            // Only the first call creates the timer; later calls reuse the same instance.
            if (loadTimer == null) { loadTimer = new Timer(1); }
            loadTimer.Elapsed += OnLoadTimerElapsed;
            loadTimer.Start();
        }
            public LoginPageCS()
        {
            // Screen size and resource names come from the platform-specific IAppInfoService found
            // through the DependencyService.
            IAppInfoService appInfo = DependencyService.Get<IAppInfoService>();
            string settingsIcon = appInfo.ResourceName((int)FileSrc.SETTINGS_MENU);
            string logoFileName = appInfo.ResourceName(5);
            int screenHeight = appInfo.GetScreenHeight();
            int screenWidth = appInfo.GetScreenWidth();

            // The icon path string is turned into a FileImageSource through Xamarin.Forms'
            // implicit conversion from string.
            ToolbarItem tbi = new ToolbarItem() { Icon = (FileImageSource)settingsIcon };
            tbi.Clicked += OnMenuUpButtonClicked;
            ToolbarItems.Add(tbi);
            BackgroundColor = Color.Black;

            messageLabel = new Label();
            // The placeholder shows the last username that logged in successfully, which the
            // success branch of OnLoginNotification stores back into settings.
            usernameEntry = new Entry() { Placeholder=Helpers.Settings.LastUserSettings, FontSize = 20 };
            passwordEntry = new Entry() { IsPassword = true, FontSize = 20 };

            loginButton = new Button { Text = "Login", FontSize = 20, TextColor = Color.White,
                BackgroundColor= Color.Black };
            loginButton.Clicked += OnLoginButtonClicked;

            // activity control
            ai = new ActivityIndicator {
                HorizontalOptions = LayoutOptions.Center,
                Color = Color.Green
            };
            ai.IsEnabled = true;
            var image = new Image();
            image.Aspect = Aspect.Fill;
            image.Source = logoFileName;
            Title = " SOLVETOR Mobile";

            // build page
            var layout = new StackLayout {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Spacing = 20,
                Children = {
                    new Label() {Text= "Username", TextColor = Color.Black, FontSize = 20 },
                    new Label(){Text= "Username", TextColor=Color.FromHex("AAAAAA"), FontSize=20 },
                    usernameEntry,
                    new Label(){ Text="Password", TextColor=Color.FromHex("AAAAAA"), FontSize= 20 },
                    passwordEntry,
                    loginButton,
                    messageLabel,
                    ai
                    }
            };
            // On screens taller than 640 a second hidden label is put at the top, pushing the form
            // further down on larger displays.
            if (screenHeight > 640)
                layout.Children.Insert(0, new Label(){Text="Username", TextColor=Color.Black, FontSize= 20 });
            Content = layout;
            busy(false);
            ((App)Application.Current).connectBackChannel += OnLoginComplete;
        }

        // when done loading - turn off update timer and busy indicator
        private void OnLoginComplete(object sender, EventArgs args)
        {
            ((App)Application.Current).connectBackChannel -= OnLoginComplete;
            // The handler is removed first so the completion runs only once for this page; the
            // control updates are then run on the UI thread.
            MiscUtils.InvokeOnUiThreadAsync(() => DoLoginComplete());
        }
        ///<summary>
        ///when done loading the database - turn off update timer and busy indicator
        ///</summary>
        private void DoLoginComplete()
        {
            busy(false);
            // The timer is started only in the success branch of OnLoginNotification, so this
            // check stops only a blinking message that is actually running.
            if (loadTimer.IsRunning)
            {
                stopTimer();
            }
        }
           /// <summary>
           /// Writes a debug line when the page is finalized, which shows when the page object is
           /// no longer referenced.
           /// </summary>
           ~LoginPageCS()
        {
            MiscUtils.DebugInfo("Login Page Finalize");
        }
        /// <summary>
        ///  Menu up button handler to modify settings
        /// </summary>
        public async void OnMenuUpButtonClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new SettingsPage());
        }
        private  bool GetFingerprintAuth()
        {
                return true;
        }
        /// <summary>
        /// Login button handler to build login packet
        /// </summary>
        /// <param name="e"></param>
        void OnLoginButtonClicked(object sender, EventArgs e)
        {
            // An empty field means reuse the remembered username shown as placeholder; only a null
            // Text is replaced.
            if (usernameEntry.Text == null)
                usernameEntry.Text = usernameEntry.Placeholder;
            User user = new User
            {
                Username = usernameEntry.Text,
                Password = passwordEntry.Text
            };

            GetFingerprintAuth();

            messageLabel.TextColor = Color.Lime;
            messageLabel.Text = "Connecting to SOLVETOR Server...";
            // The button stays disabled until OnLoginNotification runs, so the user cannot start a
            // second login while one is pending.
            loginButton.IsEnabled = false;
            busy(true);
            string time = DateTime.UtcNow.ToString();
            // The second argument to Login is the current UTC time, the password and the app
            // version joined by '|', for example "<time>|secret|<version>"; the time text follows
            // the current culture's date format.
            string hashData = string.Format("{0}|{1}|{2}", time, user.Password,  DependencyService.Get<IAppInfoService>().AppVersion);

            // When Login returns false, the same callback is called directly with the network
            // mismatch code, so that case goes through the usual result handling.
            if (!App.instance.netManager.Login(user.Username, hashData, OnLoginNotification))
                OnLoginNotification(SoapService.NETWORK_MISMATCH_RESPONSE);
        }

        //  timer in case the login is hanging
        private void OnLoadTimerElapsed(object sender, EventArgs args)
        {
            // Timer ticks are sent to the UI thread because DoMessageDots changes a label.
            MiscUtils.InvokeOnUiThreadAsync(() => DoMessageDots());
        }
        //  blinks the loading message on timer tick
        private void DoMessageDots()
        {
            // Each tick switches the text between yellow and the label's own background color, so
            // the message blinks on and off.
            if (messageLabel.TextColor == Color.Yellow)
                messageLabel.TextColor = messageLabel.BackgroundColor;
            else
                messageLabel.TextColor = Color.Yellow;
        }

        /// <summary>
        /// Named codes show an alert and leave access at -1; any other value packs an access level
        /// in its low 4 bits and a value in the bits above, for example 0x25 gives access 5 and id
        /// 2.
        /// </summary>
        void OnLoginNotification(int id)
        {
            busy(false);
            loginButton.IsEnabled = true;
            int access = -1;
            switch (id) {
                case SoapService.NETWORK_TIMEOUT_RESPONSE:
                    DisplayAlert("ERROR", "Network Timeout!", "OK");
                    break;
                case SoapService.NETWORK_MISMATCH_RESPONSE:
                    DisplayAlert("NETWORK MISMATCH", "Please Connect to the desired Network (Mobile/WIFI) and restart SOLVETOR Mobile", "OK");
                    break;
                case SoapService.SYSTEM_FAILURE_RESPONSE:
                    DisplayAlert("ERROR", "Server Error!", "OK");
                    break;
                case SoapService.LOGIN_FAILURE_RESPONSE:
                    break;
                case SoapService.UNAUTHORIZED_FOR_MOBILE_RESPONSE:
                    DisplayAlert("UNAUTHORIZED", "Mobile access for this user is not authorized", "OK");
                    break;
                case SoapService.CLIENT_VERSION_MISMATCH_RESPONSE:
                    DisplayAlert("INCOMPATIBLE", "Please update this app to a version compatible with your server", "OK");
                    break;
                case SoapService.HOST_ADDRESS_NOT_FOUND:
                    DisplayAlert(null, "Host address not found on network, please check settings", "OK");
                    break;
                default:
                    access = id & 0xF;
                    id >>= 4;
                    // Masking to 28 bits after the shift makes a decoded id never negative, so a
                    // decoded value never reaches the "LOGIN FAILED" branch.
                    id &= 0xfffffff;
                    break;
            }
            if (id<0)
            {
                messageLabel.TextColor = Color.Red;
                messageLabel.Text = "LOGIN FAILED!";
                passwordEntry.Text = string.Empty;
              
            } else if(access == 0)
            {
                DisplayAlert("UNAUTHORIZED", "Mobile access for this user is not authorized", "OK");
            }
            else
            {
                // Marks the user as logged in, stores the username for the next placeholder, and
                // turns the busy indicator back on, now yellow, for the database load.
                App.instance.IsUserLoggedIn = true;
                Helpers.Settings.LastUserSettings = usernameEntry.Text;
                messageLabel.TextColor = Color.Yellow;
                messageLabel.Text = "Loading SOLVETOR Database";
                ai.Color =Color.Yellow;
                busy(true);
                // Starts the blinking message, which runs until connectBackChannel triggers
                // DoLoginComplete.
                startTimer();
                // The decoded access level, from 1 to 15 at this point, chooses the master page
                // that follows.
                App.instance.SetMasterPage(access);
            }
        }
    }
}
