/*
 * Gives shared Xamarin.Forms code access to Android-only details, registered through the
 * DependencyService attribute. It reads the app version from the package manager and the SDK level
 * from the OS. Screen size and density are not measured here; they are read from the fields that
 * MainActivity fills in its OnCreate. It also writes log messages and maps image identifiers to
 * drawable file names.
 */
using Xamarin.Forms;
using Android.Content;
using Android.Content.PM;

[assembly: Dependency(typeof(LanmeRen.Droid.Android_AppInfoServer))]

namespace LanmeRen.Droid
{
    public class Android_AppInfoServer: IAppInfoService
    {
        /// <summary>
        /// Reads the versionName of the app's own package. The flags argument of 0 asks the package
        /// manager for no extra package data.
        /// </summary>
        public string AppVersion
        {
            get
            {
                Context context = Xamarin.Forms.Forms.Context;
                return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
            }
        }
        /// <summary>
        /// These values are in dp and are set at the end of MainActivity.OnCreate, after
        /// LoadApplication. A call made before then returns 0, and a call made before GetInstance
        /// has an activity to return throws.
        /// </summary>
        public int GetScreenWidth() { return MainActivity.GetInstance().ScreenWidth; }
        public int GetScreenHeight() { return MainActivity.GetInstance().ScreenHeight; }
        public float GetPixelScale() { return MainActivity.GetInstance().PixelScale; }

        /// <summary>
        /// A type of 0 logs at info level, 1 at warning and 2 at error, all under the same tag. Any
        /// other type falls through the switch and the message is not logged.
        /// </summary>
        public void LogIt(string msg, int type = 0)
        {
            switch (type)
            {
                case 0:
                    Android.Util.Log.Info("SOLVETOR", msg);
                    break;
                case 1:
                    Android.Util.Log.Warn("SOLVETOR", msg);
                    break;
                case 2:
                    Android.Util.Log.Error("SOLVETOR", msg);
                    break;
            }    
        }

        /// <summary>
        /// Casts the integer to ResourceNameID and returns the matching file name. Any value
        /// without a case returns null, so callers must handle a missing image.
        /// </summary>
        public string ResourceName(int resourceType)
        {
            switch ((ResourceNameID) resourceType)
            {
                case ResourceNameID.Hamburger:
                    return "hamburger.png";
                case ResourceNameID.Checkmark:
                    return "checkmark.png";
                case ResourceNameID.Logout:
                    return "logout.png";
                case ResourceNameID.NoSignal:
                    return "no_signal.png";
                case ResourceNameID.Icon:
                    return "solvetor_logo.png";
                case ResourceNameID.BootIcon:
                    return "solvetor_black_splash.png";
                case ResourceNameID.Commands:
                    return "holo_hotkeys.png";
                case ResourceNameID.Events:
                    return "holo_events.png";
                case ResourceNameID.Points:
                    return "holo_points.png";
                case ResourceNameID.Search:
                    return "holo_search.png";
                case ResourceNameID.Settings:
                    return "holo_gears.png";
                case ResourceNameID.Help:
                    return "holo_question.png";
                case ResourceNameID.Filter:
                    return "filter_funnel.png";
                case ResourceNameID.Alarm:
                    return "alarm.png";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Converts the SdkInt enum to its plain API level number.
        /// </summary>
        public int GetSdkVersion()
        {
            return (int)Android.OS.Build.VERSION.SdkInt;
        }
    }
}
