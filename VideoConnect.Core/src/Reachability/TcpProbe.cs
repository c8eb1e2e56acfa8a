using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace VideoConnect.Core.Reachability
{
    /// <summary>
    /// Проверка, отвечает ли устройство: TCP-соединение с его адресом и портом.
    /// </summary>
    public sealed class TcpProbe
    {
        /// <summary>A device slower than this to accept a connection counts as not answering.</summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// True when a connection is accepted within <see cref="Timeout"/>. Any failure, a
        /// timeout or a cancellation gives false; the connection is closed at once.
        /// </summary>
        public async Task<bool> AnswersAsync(string host, int port, CancellationToken ct)
        {
            using (var client = new TcpClient())
            {
                Task connect;
                try
                {
                    connect = client.ConnectAsync(host, port);
                }
                catch (Exception)
                {
                    // A malformed host or port throws before any connection is tried.
                    return false;
                }

                Task finished = await Task.WhenAny(connect, Task.Delay(Timeout, ct)).ConfigureAwait(false);
                if (finished != connect)
                {
                    // Disposing the client below aborts the connect; its late failure is observed
                    // here so it is never reported as unobserved.
                    _ = connect.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    return false;
                }

                return connect.Status == TaskStatus.RanToCompletion;
            }
        }
    }
}
