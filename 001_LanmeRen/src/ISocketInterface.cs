using System;

namespace LanmeRen
{
    interface ISocketInterface
    {
        void StartUp();
        void Connect(string address, int port);
        void Shutdown();
        event EventHandler<bool> backChannelConnectStatus;
        event EventHandler<string> dataPushed;
        event EventHandler<int> serverDisconnectEvent;
        event EventHandler<bool> networkConnectivityAvailable;


    }
}
