using Xamarin.Forms;

namespace LanmeRen
{
    /// <summary>
    /// Navigation page that tells pushed and popped pages of their lifetime through IPageLifetime.
    /// </summary>
    public class MyNavigationPage : NavigationPage
    {
        public MyNavigationPage(Page root) : base(root)
        {
            Pushed += (sender, e) => (e.Page as IPageLifetime)?.NavPush();
            Popped += (sender, e) => (e.Page as IPageLifetime)?.NavPop();
        }
    }
}
