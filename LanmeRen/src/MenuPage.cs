using Xamarin.Forms;

namespace LanmeRen
{
    /// <summary>
    /// The side menu of the master page: the pages this user's access allows.
    /// </summary>
    public class MenuPage : ContentPage
    {
        public ListView Menu { get; set; }

        public MenuPage(int access)
        {
            Title = "Menu";
            Icon = (FileImageSource)DependencyService.Get<IAppInfoService>().ResourceName(0);
            BackgroundColor = Color.Black;

            Menu = new MenuListView(access);

            Content = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { Menu }
            };
        }
    }
}
