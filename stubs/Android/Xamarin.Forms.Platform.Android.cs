// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init and the activity and renderer base classes
// the Android head uses. The pages are shown by the text screen of the stand-in device (Device.cs).
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        public static Android.Content.Context Context { get; private set; }

        public static void Init(Android.Content.Context activity, Android.OS.Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new Platform.Android.AndroidPlatformServices();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<Platform.Android.SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsApplicationActivity : global::Android.App.Activity
    {
        public void LoadApplication(Application application)
        {
            global::Android.StandIn.Device.LoadApplication(this, application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            global::Android.StandIn.Device.RunOnUi(() => Application.Current?.SendStart());
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public class NavigationRenderer : IRegisterable
    {
        public global::Android.Content.Context Context => Forms.Context;
        public NavigationPage Element { get; private set; }

        public void SetElement(NavigationPage element)
        {
            NavigationPage old = Element;
            Element = element;
            OnElementChanged(new ElementChangedEventArgs<NavigationPage>(old, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<NavigationPage> e)
        {
        }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color color)
        {
            int a = (int)(color.A * 255), r = (int)(color.R * 255), g = (int)(color.G * 255), b = (int)(color.B * 255);
            return new global::Android.Graphics.Color((a << 24) | (r << 16) | (g << 8) | b);
        }
    }

    class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    class AndroidPlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => Thread.CurrentThread != global::Android.StandIn.Device.UiThread;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// Always Dark here; Xamarin.Forms reads the device's night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Dark;

        public void BeginInvokeOnMainThread(Action action) => global::Android.StandIn.Device.Post(action);

        public Ticker CreateTicker() => new StandInTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input))).Replace("-", "");
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                default: return 14;
            }
        }

        /// <summary>
        /// Every name gives Color.Default here; Xamarin.Forms looks the name up among Android
        /// colours.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// Nothing is fetched here and the stream is null; Xamarin.Forms downloads the URI.
        /// </summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Task.FromResult<Stream>(null);

        /// <summary>
        /// Throws here; Xamarin.Forms returns the app's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        /// <summary>
        /// Prints the URI on the screen; Xamarin.Forms starts an Android view intent for it.
        /// </summary>
        public void OpenUriAction(Uri uri) => global::Android.StandIn.Device.Print("open: " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => global::Android.StandIn.Device.Post(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }

        public void QuitApplication() => Environment.Exit(0);

        /// <summary>
        /// Fixed 100 by 40 for every view and constraint; Xamarin.Forms measures the native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));
    }

    class StandInTicker : Ticker
    {
        Timer _timer;

        protected override void EnableTimer()
        {
            _timer = new Timer(_ => global::Android.StandIn.Device.Post(() => SendSignals()), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}

namespace Plugin.Toasts
{
    /// <summary>
    /// Stand-in for the Android half of Toasts.Forms.Plugin: the toast is printed on the screen.
    /// </summary>
    public class ToastNotificatorImplementation : IToastNotificator
    {
        public static void Init(global::Android.App.Activity activity)
        {
        }

        public Task<bool> Notify(ToastNotificationType type, string title, string description, TimeSpan duration)
        {
            global::Android.StandIn.Device.Print(string.Format("toast [{0}] {1}: {2}", type, title, description));
            return Task.FromResult(true);
        }
    }
}
