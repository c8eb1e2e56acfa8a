/*
 * Production IDelay that waits on the real clock through Task.Delay and can be cancelled with the
 * token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VideoConnect.Core.Viewing
{
    public sealed class SystemDelay : IDelay
    {
        public Task Delay(TimeSpan duration, CancellationToken ct)
        {
            return Task.Delay(duration, ct);
        }
    }
}
