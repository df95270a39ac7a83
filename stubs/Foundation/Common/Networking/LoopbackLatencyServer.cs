// Stand-in for the maker's latency server: a TCP echo server on loopback that sends back every byte it receives.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Foundation.Common.Networking
{
    public sealed class LoopbackLatencyServer : IDisposable
    {
        private static readonly Lazy<LoopbackLatencyServer> Shared = new Lazy<LoopbackLatencyServer>(() => new LoopbackLatencyServer(0));
        private readonly TcpListener _listener;

        /// <summary>Listens on 127.0.0.1 at the port given; 0 takes a free one.</summary>
        public LoopbackLatencyServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            EndPoint = (IPEndPoint) _listener.LocalEndpoint;
            Task.Run(AcceptAsync);
        }

        /// <summary>The process-wide server, started on first use.</summary>
        public static LoopbackLatencyServer Default => Shared.Value;

        public IPEndPoint EndPoint { get; }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => EchoAsync(client));
            }
        }

        private static async Task EchoAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var buffer = new byte[256];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await stream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
