/*
 * Connects to the server's back channel and passes on what the server pushes over it. Connect
 * creates a new TcpClient and starts a background thread in ReadLoop. That thread connects,
 * reports the result through backChannelConnectStatus, and then raises dataPushed with each
 * received chunk decoded as UTF-8 text. When the stream ends or a read throws, it closes the
 * client and raises serverDisconnectEvent. Send and Shutdown act on the latest client from the
 * caller's thread, and shutting the socket down unblocks the reader, which then ends the same way.
 * Every event except networkConnectivityAvailable is raised on the reader thread, not the UI
 * thread.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xamarin.Forms;

[assembly: Dependency(typeof(LanmeRen.Droid.Android_SocketInterface))]
namespace LanmeRen.Droid
{
    /// <summary>
    /// Back-channel client: reads the server's pushes over TCP and reports the connection's end,
    /// whichever side closed it.
    /// </summary>
    public class Android_SocketInterface : ISocketInterface
    {
        /// <summary>
        /// Client from the latest Connect, used by Send and Shutdown. ReadLoop keeps its own
        /// reference, so a second Connect retargets Send and Shutdown without ending the earlier
        /// reader thread.
        /// </summary>
        TcpClient _client;

        public event EventHandler<bool> backChannelConnectStatus;
        public event EventHandler<bool> networkConnectivityAvailable;
        public event EventHandler<string> dataPushed;
        public event EventHandler<int> serverDisconnectEvent;

        public void StartUp()
        {
            MainActivity.GetInstance().GetNetworkMonitor().networkConnectivityChangedEvent += (sender, e) =>
            {
                // Connectivity counts as available when the monitor reports either Wi-Fi or mobile
                // data.
                networkConnectivityAvailable?.Invoke(this, e.isWifi || e.isMobile);
            };
        }

        public void Connect(string addr, int port)
        {
            // The local is captured by the thread, so ReadLoop keeps working on the client it was
            // started with even if _client is replaced later.
            TcpClient client = new TcpClient();
            _client = client;
            new Thread(() => ReadLoop(client, addr, port)) { IsBackground = true }.Start();
        }

        void ReadLoop(TcpClient client, string addr, int port)
        {
            try
            {
                // This blocking connect runs on the background thread, so Connect returns at once
                // and the outcome arrives only through backChannelConnectStatus.
                client.Connect(addr, port);
            }
            catch (Exception e)
            {
                Android.Util.Log.Error("SOLVETOR", string.Format("Back channel connect: {0}", e.Message));
                backChannelConnectStatus?.Invoke(this, false);
                return;
            }
            backChannelConnectStatus?.Invoke(this, true);
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[4096];
                int count;
                // Read returns 0 when the peer closes the connection, which ends the loop. Each
                // chunk of up to 4096 bytes is raised as it arrives, so one dataPushed may carry
                // part of a server message or several messages.
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    dataPushed?.Invoke(this, Encoding.UTF8.GetString(buffer, 0, count));
                }
            }
            catch (Exception e)
            {
                Android.Util.Log.Info("SOLVETOR", string.Format("Back channel closed: {0}", e.Message));
            }
            // Reached after a normal close, a failed read or a Shutdown call, so
            // serverDisconnectEvent always carries 0 and does not tell which side closed. A failed
            // connect returns earlier and never raises it.
            client.Close();
            serverDisconnectEvent?.Invoke(this, 0);
        }

        public void Shutdown()
        {
            try
            {
                // Shutting down both directions makes the reader thread's blocked Read return or
                // throw, which ends ReadLoop. Before any Connect this does nothing, and errors
                // such as an already-closed socket are only logged.
                _client?.Client?.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e)
            {
                Android.Util.Log.Info("SOLVETOR", string.Format("Back channel shutdown: {0}", e.Message));
            }
        }

        public void Send(string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            // Writes synchronously on the caller's thread. With no client it does nothing, and
            // GetStream throws InvalidOperationException if the client is not connected.
            _client?.GetStream().Write(bytes, 0, bytes.Length);
        }

        public string GetIPAddress(string rawAddr)
        {
            try
            {
                return Dns.GetHostAddresses(rawAddr).First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
            }
            catch (Exception e)
            {
                Android.Util.Log.Error("SOLVETOR", string.Format("GetIPAddress {0}: {1}", rawAddr, e.Message));
                return rawAddr;
            }
        }
    }
}
