/*
 * Wraps the platform socket from DependencyService, starting it on construction and forwarding its
 * events to the UI thread. Pushed data is split into messages, and each is sent through
 * MessagingCenter under its two-character type. Connection and network status are sent as the text
 * of a bool under fixed message names. A server disconnect shuts the socket down if it was
 * connected, then raises serverDisconnectEvent with the prior connection state.
 */
using Xamarin.Forms;
using System;
using System.Threading.Tasks;


namespace LanmeRen
{
    public class SocketService
    {
        ISocketInterface _socket;
        public bool _isConnected;
        public event EventHandler<bool> serverDisconnectEvent;
        static char[] msgDelim = new char[] { '?' };


        public SocketService()
        {
            _socket = DependencyService.Get<ISocketInterface>();
            _socket.backChannelConnectStatus += OnSocketConnectStatus;
            _socket.dataPushed += OnDataPushedFromServer;
            _socket.serverDisconnectEvent += OnServerDisconnectEvent;
            _socket.networkConnectivityAvailable += OnNetworkAvailable;
            _socket.StartUp();
        }

        public void Connect(string addr, int port)
        {
            _socket.Connect(addr, port);
        }
        public void Logout()
        {
            _socket.Shutdown();
        }
        private void OnDataPushedFromServer(object sender, string data)
        {
            InvokeOnUiThreadAsync(() => PostServerMsg(data));
        }

        private void PostServerMsg(string msg)
        {
            try
            {
                // Messages are separated by '?' and each starts with a two-character type. For
                // "05abc?06", subscribers of "05" get "abc" and subscribers of "06" get a single
                // space, and pieces shorter than two characters are dropped.
                string[] msgArray = msg.Split(msgDelim);
                foreach (string strMsg in msgArray)
                {
                    if (strMsg.Length > 1)
                    {
                        string msgType = strMsg.Substring(0, 2);
                        string msgText = " ";
                        if (strMsg.Length > 2)
                        {
                            msgText = strMsg.Substring(2);
                        }
                        MessagingCenter.Send<SocketService, string>(this, msgType, msgText);
                    }
                }
            }
            catch (Exception e)
            {
                MiscUtils.DebugException(String.Format("PostServerMsg:{0}", e.Message));
            }
        }

        private void OnNetworkAvailable(object sender, bool status)
        {
            InvokeOnUiThreadAsync(() => MessagingCenter.Send(this, "NetworkAvailable", String.Format("{0}", status)));
        }

        private void OnSocketConnectStatus(object sender, bool status)
        {
            // Stored before posting so that OnServerDisconnectEvent sees the latest state.
            _isConnected = status;
            InvokeOnUiThreadAsync(() => MessagingCenter.Send(this, "SocketConnectStatus", String.Format("{0}", status)));
        }
        private void OnServerDisconnectEvent(object sender, int status)
        {
            if (_isConnected)
            {
                _socket.Shutdown();
            }
            serverDisconnectEvent?.Invoke(sender, _isConnected);
        }

        /// <summary>
        /// The returned task completes after the action runs on the main thread, or faults with its
        /// exception, which is also logged; callers here do not wait on it.
        /// </summary>
        private Task InvokeOnUiThreadAsync(Action action)
        {
            var tcs = new TaskCompletionSource<object>();

            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    action();
                    tcs.SetResult(null);
                }
                catch (Exception ex)
                {
                    MiscUtils.DebugException(String.Format("SockServ.InvokeOnUiThreadAsync:{0}", ex.Message));
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
        }
    }
}
