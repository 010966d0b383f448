/*
 * Socket contract: callers start it up, connect to an address and port, send strings and shut
 * down, while events report connection status, network availability, pushed data and server
 * disconnects.
 */
using System;

namespace LanmeRen
{
    public interface ISocketInterface
    {
        event EventHandler<bool> backChannelConnectStatus;
        event EventHandler<bool> networkConnectivityAvailable;
        event EventHandler<string> dataPushed;
        event EventHandler<int>    serverDisconnectEvent;
        void Connect(string addr, int port);
        void Shutdown();
        void Send(string data);
        void StartUp();
        string GetIPAddress(string rawAddr);
    }
}
