/*
 * Broadcast receiver that MainActivity registers for connectivity-change intents. On each
 * broadcast it asks ConnectivityManager whether Wi-Fi and mobile data are connected, then raises
 * an event that carries both flags. The same checks can also be called directly at any time.
 */
using System;
using Android.Content;
using Android.Net;

namespace LanmeRen.Droid
{
    public class NetworkConnectivity:BroadcastReceiver
    {
        public struct NetworkConnectivityEventArgs
        {
            public bool isWifi;
            public bool isMobile;
        }

        private ConnectivityManager _connectivityManager;

        public event EventHandler<NetworkConnectivityEventArgs> networkConnectivityChangedEvent;

        public NetworkConnectivity()
        {
            // The manager is fetched once, at construction, and both checks reuse it. The as cast
            // leaves it null if the returned service is not a ConnectivityManager.
            _connectivityManager = Android.App.Application.Context.GetSystemService(Context.ConnectivityService) as ConnectivityManager;
        }

        public bool isWifi()
        {
            var networkInfo = _connectivityManager.GetNetworkInfo(ConnectivityType.Wifi);

            // If no info comes back for the network type, it counts as not connected.
            return networkInfo != null && networkInfo.IsConnected;
        }

        public bool isMobile()
        {
            var networkInfo = _connectivityManager.GetNetworkInfo(ConnectivityType.Mobile);

            return networkInfo != null && networkInfo.IsConnected;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            // When nothing is subscribed, the broadcast is ignored and no state is queried. The
            // two flags are independent, so both can be true or both false.
            if (networkConnectivityChangedEvent != null)
            {
                NetworkConnectivityEventArgs args = new NetworkConnectivityEventArgs
                {
                    isWifi = isWifi(),
                    isMobile = isMobile()
                };
                networkConnectivityChangedEvent(this, args);
            }
        }
    }
}
