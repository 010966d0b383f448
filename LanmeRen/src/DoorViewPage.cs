/*
 * Page that hosts a DoorView under a "Door View" heading and starts its FindReader request on
 * construction. When the page is popped, it stops the view's pending command replies and clears
 * the view.
 */
using Xamarin.Forms;

namespace LanmeRen
{
    class DoorViewPage : ContentPage, IPageLifetime
    {
        private DoorView _doorView;

        public DoorViewPage(int loc, int dev, bool enabled)
        {
            BackgroundColor = Color.Black;

            var  _welcomeText = new Label
            {
                BackgroundColor = Color.Black,
                TextColor = Color.White,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 20,
                Text = "Door View"
            };
            var _welcomeSubText = new Label
            {
                BackgroundColor = Color.Black,
                TextColor = Color.White,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 20,
            };
            // The page is passed in so the door view can show action sheets and alerts on it.
            _doorView = new DoorView(this);

            var _stackLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.Center,
            };

            _stackLayout.Children.Add(_welcomeText);
            _stackLayout.Children.Add(_welcomeSubText);
            _stackLayout.Children.Add(_doorView.GetLayout());
            
            Content = _stackLayout;

            // The device's display name is sent as the reader name in the FindReader request.
            string welcomeText = PointsPage.GetDevicePoint(loc, dev).DisplayName;
            _doorView.PresentDoorView(loc, welcomeText);
        }

        /// <summary>
        /// Unregisters both response handlers that DoorView uses before clearing it, so a late
        /// reply does not reach the cleared view.
        /// </summary>
        public void NavPop()
        {
            if (_doorView != null)
            {
                App.instance.netManager.UnregisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.ExecuteReaderCmd);
                App.instance.netManager.UnregisterCmdResponseDelegates(SolvetorServiceManager.MobileCommands.FindReader);
                _doorView.Clear();
            }

        }

        public void NavPush()
        {
        }
    }
}
