/*
 * Launcher activity that starts Xamarin.Forms, registers the toast plugin, keeps the screen on and
 * begins listening for connectivity broadcasts. It stores itself in a static field so that other
 * platform classes can reach its network receiver and screen metrics.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Xamarin.Forms;
using Android.Util;
using Plugin.Toasts;

namespace LanmeRen.Droid
{
    [Activity(MainLauncher = true, Theme = "@style/MainTheme", Label = "@string/ApplicationName", Icon = "@drawable/solvetor_logo", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsApplicationActivity
    {
        /// <summary>
        /// Created in OnCreate and unregistered in OnDestroy. It is exposed through
        /// GetNetworkMonitor so that callers can subscribe to its event.
        /// </summary>
        NetworkConnectivity _receiver;
        /// <summary>
        /// Dp sizes and the density factor, written only after LoadApplication returns.
        /// </summary>
        public int ScreenWidth;
        public int ScreenHeight;
        public float PixelScale;
        /// <summary>
        /// The most recently created activity. It is null until the first OnCreate reaches the
        /// assignment below.
        /// </summary>
        static MainActivity _instance;

        public NetworkConnectivity GetNetworkMonitor() { return _receiver; }
        public static MainActivity GetInstance() { return _instance; }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            Xamarin.Forms.Forms.Init(this, bundle);
        
            Xamarin.Forms.DependencyService.Register<ToastNotificatorImplementation>();
            ToastNotificatorImplementation.Init(this);

            Android.Util.Log.Info("SOLVETOR", "MelmeTix Started");

            this.Window.SetFlags(Android.Views.WindowManagerFlags.KeepScreenOn, Android.Views.WindowManagerFlags.KeepScreenOn);

            var intentFilter = new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE");
            _receiver = new NetworkConnectivity();
            RegisterReceiver(_receiver, intentFilter);

            // Assigned before LoadApplication so that the App created next can already call
            // GetInstance. At that point the screen fields are still 0.
            _instance = this;

            LoadApplication(new App());

            DisplayMetrics displayMetrics = Resources.DisplayMetrics;
            ScreenWidth = this.ConvertPixelsToDp(displayMetrics.WidthPixels);
            ScreenHeight = this.ConvertPixelsToDp(displayMetrics.HeightPixels);
            PixelScale = Resources.DisplayMetrics.Density;
        }

        /// <summary>
        /// Divides raw pixels by the density and truncates the result. For example, 1080 px at a
        /// density of 2.75 gives 392.7, which is stored as 392.
        /// </summary>
        int ConvertPixelsToDp(float pixelValue)
        {
            return (int)(pixelValue / Resources.DisplayMetrics.Density);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (_receiver != null)
            {
                UnregisterReceiver(_receiver);
            }
        }
    }
}
