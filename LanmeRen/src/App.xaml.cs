/*
 * Application shell that starts on a login page and holds the service manager and a back-channel
 * socket, coordinating login, back-channel connection and logout. After login, SetMasterPage
 * builds the master page but only stores it in SavedPage; ConnectBackChannel opens the socket and
 * then shows it. A requested logout and a server disconnect share one path: IsUserLoggedIn decides
 * whether a disconnect is the reply to Logout, which releases logoutSync, or an unrequested drop,
 * which logs out on the UI thread. Both end in CleanStart.
 */
using System;
using System.Threading;

using Xamarin.Forms;


namespace LanmeRen
{
    public class App : Application
    {
        /// <summary>
        /// Set when OnSleep starts a logout so CleanStart skips rebuilding the login page; volatile
        /// because it is read and written from the logout and disconnect paths.
        /// </summary>
        volatile bool isOnSleepDisconnect = false;

        public Page SavedPage;
        public static Type TopPageType = typeof(MasterPage);
        public static string[] MenuOptions = new string[] { "Help", "IO Status Legend", "About" };

        /// <summary>
        /// Set by OnDisconnectedEvent when the socket reports the disconnect that follows a
        /// requested logout; Logout blocks on it.
        /// </summary>
        private ManualResetEventSlim logoutSync = new ManualResetEventSlim(false);

        public static App instance
        {
            get
            {
                return ((App)Current);
            }
        }

        public bool IsUserLoggedIn { get; set; }

        public SolvetorServiceManager netManager { get; set; }

        public SocketService backchannelSocket { get; set; }

        public event EventHandler connectBackChannel;

        public App()
        {
            IsUserLoggedIn = false;
            netManager = new SolvetorServiceManager(new SoapService());
            backchannelSocket = new SocketService();

            SetMainPage(new LoginPageCS());

            backchannelSocket.serverDisconnectEvent += OnDisconnectedEvent;
        }

        public void SetMainPage(Page thePage)
        {
            NavigationPage temp = new MyNavigationPage(thePage);
            temp.BarBackgroundColor = Color.Red;
            temp.BarTextColor = Color.White;
            MainPage = temp;
        }

        public void SetMasterPage(int access)
        {
            // The master page is built but not shown here; it is displayed only by
            // DisplayMasterPage, which ConnectBackChannel calls after the socket connects.
            SavedPage = new MasterPage(access);
            if (((MasterPage)SavedPage).numberOfPages == 1)
            {
                ((MasterPage)SavedPage).DoConnectBackChannel();
            }
        }

        public void DisplayMasterPage()
        {
            MainPage = SavedPage;
        }

        public void ConnectBackChannel()
        {
            if (IsUserLoggedIn)
            {
                string ip = DependencyService.Get<ISocketInterface>().GetIPAddress(Helpers.Settings.AddressSettings);
                int port = int.Parse(Helpers.Settings.PortSettings);
                // The back channel uses the port after the configured one, e.g. a setting of 5000
                // connects to 5001; int.Parse throws if the setting is not a number.
                backchannelSocket.Connect(ip, port + 1);
                ((App)Current).connectBackChannel?.Invoke(null, null);
                ((App)Application.Current).DisplayMasterPage();
            }
        }

        public void Logout()
        {
            // Cleared before the socket logout so the resulting disconnect event takes the branch
            // that sets logoutSync instead of logging out a second time.
            IsUserLoggedIn = false;
            backchannelSocket.Logout();
            netManager.Logout(true);
            // Waits at most 60 s for the disconnect, then resets so the next logout waits again.
            logoutSync.Wait(60000);
            logoutSync.Reset();
            CleanStart();
        }

        private void CleanStart()
        {
            if (MainPage is IUnregister)
            {
                ((IUnregister)MainPage).Unregister();
            }
            // After a logout started by OnSleep, the login page is not rebuilt here; the flag is
            // cleared for the next call.
            if (!isOnSleepDisconnect)
            {
                DebugOut("isOnSleepDisconnect");
                OnResume();
            }
            isOnSleepDisconnect = false;
        }

        private void OnDisconnectedEvent(System.Object sender, bool status)
        {
            DebugOut("OnDisconnectedEvent");
            try
            {
                // Still logged in means the server dropped the link without a logout request.
                if (IsUserLoggedIn)
                {
                    LogoutFromBackchannel();
                }
                else
                {
                    logoutSync.Set();
                }
            }
            catch (Exception eu)
            {
                MiscUtils.DebugException(string.Format("OnDisconnectedEvent: {0}", eu.Message));
            }
        }
        
        private async void LogoutFromBackchannel()
        {
            await MiscUtils.InvokeOnUiThreadAsync(() =>
            {
                IsUserLoggedIn = false;
                netManager.Logout(false);
                CleanStart();
            });
        }

        protected override void OnStart()
        {

        }

        protected override void OnSleep()
        {
            DebugOut("OnSleep");
            base.OnSleep();
            if (IsUserLoggedIn)
            {
                // Set before Logout so CleanStart knows this logout came from sleep.
                isOnSleepDisconnect = true;
                Logout();
            }
        }

        protected override void OnResume()
        {
            DebugOut("OnResume");
            base.OnResume();
            SetMainPage(new LoginPageCS());
        }

        public static void DebugOut(string line)
        {
        }
    }
}
