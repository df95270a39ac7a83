/*
 * Measures latency by connecting over TCP to a latency server, sending an eight-byte probe and
 * timing how long the same bytes take to come back. PingLatencyServerAsync resolves the endpoint
 * from configuration, races the ping against a five-second delay, and stores the elapsed ticks in
 * a field that Latency reads atomically. A timeout or any failure surfaces as an exception and
 * leaves the previous Latency value in place.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common.Networking;

namespace Calnoren.Service.Backend.Network
{
    public interface ILatencyService
    {
        /// <summary>Round trip of the last successful ping; zero before the first one.</summary>
        TimeSpan Latency { get; }

        Task PingLatencyServerAsync();
    }

    /// <summary>
    /// Measures the round trip of a probe echoed by the latency server named by the "LatencyServer" appSettings
    /// value ("host:port"); without that setting, the loopback latency server.
    /// </summary>
    public sealed class LatencyService : ILatencyService
    {
        private const string EndPointSetting = "LatencyServer";
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        private long _latencyTicks;

        public TimeSpan Latency => TimeSpan.FromTicks(Interlocked.Read(ref _latencyTicks));

        public async Task PingLatencyServerAsync()
        {
            var (host, port) = GetEndPoint();
            using (var client = new TcpClient())
            {
                var ping = PingAsync(client, host, port);
                // When the delay finishes first, the throw leaves the using block, so the client
                // is disposed while the ping may still be pending.
                if (await Task.WhenAny(ping, Task.Delay(Timeout)).ConfigureAwait(false) != ping)
                {
                    throw new TimeoutException($"The latency server {host}:{port} did not answer within {Timeout.TotalSeconds} s.");
                }
                var latency = await ping.ConfigureAwait(false);
                Interlocked.Exchange(ref _latencyTicks, latency.Ticks);
            }
        }

        private static async Task<TimeSpan> PingAsync(TcpClient client, string host, int port)
        {
            await client.ConnectAsync(host, port).ConfigureAwait(false);
            var stream = client.GetStream();
            // The probe is the current UTC ticks as eight bytes; the code only compares the echo
            // with it and never reads its value.
            var probe = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
            var echo = new byte[probe.Length];
            // Timing starts after the connect has finished, so connection setup is not part of the
            // measured round trip.
            var stopwatch = Stopwatch.StartNew();
            await stream.WriteAsync(probe, 0, probe.Length).ConfigureAwait(false);
            // TCP may deliver the echo in pieces, so reading loops until all eight bytes have
            // arrived; a zero-byte read means the server closed the stream.
            for (var read = 0; read < echo.Length;)
            {
                var count = await stream.ReadAsync(echo, read, echo.Length - read).ConfigureAwait(false);
                if (count == 0) throw new IOException("The latency server closed the connection before answering.");
                read += count;
            }
            stopwatch.Stop();
            if (!echo.SequenceEqual(probe)) throw new InvalidDataException("The latency server answered with other bytes than sent.");
            return stopwatch.Elapsed;
        }

        private static (string Host, int Port) GetEndPoint()
        {
            var setting = ConfigurationManager.AppSettings[EndPointSetting];
            if (string.IsNullOrWhiteSpace(setting))
            {
                var loopback = LoopbackLatencyServer.Default.EndPoint;
                return (loopback.Address.ToString(), loopback.Port);
            }
            // Splitting at the last colon lets IPv6 hosts work: "[::1]:5000" gives host "::1"
            // after trimming the brackets, and port 5000. A separator at index zero means the host
            // is empty, which is rejected.
            var separator = setting.LastIndexOf(':');
            if (separator <= 0 || !int.TryParse(setting.Substring(separator + 1), out var port) || port <= 0 || port > IPEndPoint.MaxPort)
            {
                throw new ConfigurationErrorsException($"The {EndPointSetting} setting '{setting}' is not host:port.");
            }
            return (setting.Substring(0, separator).Trim('[', ']'), port);
        }
    }
}
