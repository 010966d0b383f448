// Stand-in for Mono.Android: only the members the Android head calls, run on the stand-in device
// (Device.cs) instead of a phone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.Net;
using Android.Util;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    public static class Application
    {
        public static Context Context { get; } = new Context();
    }

    public class ActionBar
    {
        public Drawable Icon { get; private set; }

        public void SetIcon(Drawable icon)
        {
            Icon = icon;
        }
    }

    public class Activity : Context
    {
        public Window Window { get; } = new Window();
        public ActionBar ActionBar { get; } = new ActionBar();
        public Android.Content.Res.Resources Resources { get; } = new Android.Content.Res.Resources();

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        internal void Create() => OnCreate(null);
        internal void Start() => OnStart();
        internal void Destroy() => OnDestroy();
    }
}

namespace Android.Content
{
    public class Context
    {
        public const string ConnectivityService = "connectivity";

        public string PackageName => PackageManager.Manifest.Attribute("package")?.Value;
        public PackageManager PackageManager { get; } = new PackageManager();

        public object GetSystemService(string name)
        {
            // Any name but connectivity gives null here; Android serves every defined service
            // name.
            return name == ConnectivityService ? new ConnectivityManager() : null;
        }

        /// <summary>
        /// Like Android, the sticky broadcast is delivered to the new receiver on the UI thread,
        /// after the caller has returned.
        /// </summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Android.StandIn.Device.RegisterReceiver(this, receiver, filter);
            // Always null here; Android returns the matching sticky intent, if any.
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            Android.StandIn.Device.UnregisterReceiver(receiver);
        }
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class Intent
    {
        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; }
    }

    public class IntentFilter
    {
        public IntentFilter(string action)
        {
            Action = action;
        }

        public string Action { get; }
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public enum PackageInfoFlags
    {
        None = 0
    }

    public class PackageInfo
    {
        public string VersionName { get; set; }
    }

    /// <summary>
    /// Reads the package of the app from its AndroidManifest.xml, shipped beside the app.
    /// </summary>
    public class PackageManager
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        internal static XElement Manifest =>
            XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml")).Root;

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // Name and flags are ignored here; Android throws NameNotFoundException for a package
            // that is not installed.
            return new PackageInfo { VersionName = Manifest.Attribute(AndroidNs + "versionName")?.Value };
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public enum BuildVersionCodes
    {
        Tiramisu = 33
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at 33 here; Android reports the running device's API level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }
}

namespace Android.Util
{
    /// <summary>
    /// The device log, written to standard error.
    /// </summary>
    public static class Log
    {
        public static int Info(string tag, string msg) => Write("I", tag, msg);
        public static int Warn(string tag, string msg) => Write("W", tag, msg);
        public static int Error(string tag, string msg) => Write("E", tag, msg);

        static int Write(string level, string tag, string msg)
        {
            Console.Error.WriteLine("{0}/{1}: {2}", level, tag, msg);
            // Always 0 here; Android's log calls return the number of bytes written.
            return 0;
        }
    }

    public class DisplayMetrics
    {
        /// <summary>
        /// Fixed values here; Android reads these from the device's display.
        /// </summary>
        public int WidthPixels => 1080;
        public int HeightPixels => 1920;
        public float Density => 2.625f;
    }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80
    }

    public class Window
    {
        public WindowManagerFlags Flags { get; private set; }

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask)
        {
            Flags = (Flags & ~mask) | (flags & mask);
        }
    }
}

namespace Android.Net
{
    public enum ConnectivityType
    {
        Mobile = 0,
        Wifi = 1
    }

    public class NetworkInfo
    {
        public bool IsConnected { get; set; }
    }

    /// <summary>
    /// The stand-in device has Wi-Fi only; the typed command "wifi on|off" switches it.
    /// </summary>
    public class ConnectivityManager
    {
        public NetworkInfo GetNetworkInfo(ConnectivityType type)
        {
            return type == ConnectivityType.Wifi ? new NetworkInfo { IsConnected = Android.StandIn.Device.WifiOn } : null;
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int argb)
        {
            Argb = argb;
        }

        public int Argb { get; }
        public byte A => (byte)(Argb >> 24);
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable
    {
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Android.Graphics.Color color)
        {
            Color = color;
        }

        public Android.Graphics.Color Color { get; }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>
        /// Empty here, so no resource IDs are updated, unlike Xamarin.Android.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }
}
