/*
 * Replaces the Android renderer for every NavigationPage. Each time the renderer's element
 * changes, it puts a transparent icon on the action bar, which hides the app icon.
 */
using Android.Graphics.Drawables;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(NavigationPage), typeof(LanmeRen.Droid.CustomNavigationRenderer))]
namespace LanmeRen.Droid
{
    public class CustomNavigationRenderer: NavigationRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<NavigationPage> e)
        {
            base.OnElementChanged(e);

            RemoveAppIconFromActionBar();
        }

        /// <summary>
        /// Requires that the renderer's Context is an Activity that has an action bar. Otherwise
        /// the cast or the ActionBar call fails.
        /// </summary>
        void RemoveAppIconFromActionBar()
        {
            var c = new ColorDrawable(Xamarin.Forms.Color.Transparent.ToAndroid());
            ((Android.App.Activity)Context).ActionBar.SetIcon(c);
        }
    }
}
