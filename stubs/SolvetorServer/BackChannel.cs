// Stand-in for the access-control server: the back channel on port + 1, where only the server writes.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SolvetorServer
{
    public class BackChannel
    {
        readonly List<TcpClient> _clients = new List<TcpClient>();
        readonly TcpListener _listener;

        public BackChannel(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await _listener.AcceptTcpClientAsync();
                    lock (_clients)
                        _clients.Add(client);
                    Push("PS?EM?");
                    _ = Task.Run(() => WatchClient(client));
                }
            });
        }

        /// <summary>
        /// The app never writes; a read that ends means it closed its side.
        /// </summary>
        async Task WatchClient(TcpClient client)
        {
            try
            {
                byte[] buffer = new byte[256];
                while (await client.GetStream().ReadAsync(buffer, 0, buffer.Length) > 0)
                {
                }
            }
            catch (Exception)
            {
            }
            lock (_clients)
                _clients.Remove(client);
            client.Close();
        }

        public void Push(string messages)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(messages);
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                {
                    try
                    {
                        client.GetStream().Write(bytes, 0, bytes.Length);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("back channel: {0}", e.Message);
                    }
                }
            }
        }
    }
}
