/*
 * Turns a device error kind into login and channel-open retry decisions, back-off delays and the
 * status shown on a tile. Every member is static and keeps no state, so the result depends only on
 * the arguments.
 */
using System;
using VideoConnect.Core.Devices;

namespace VideoConnect.Core.Viewing
{
    public static class RetryPolicy
    {
        public static readonly TimeSpan ChannelRetry = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan LimitRetry = TimeSpan.FromSeconds(60);

        // Wrong credentials and locked users never retry automatically.
        public static bool ShouldRetryLogin(DeviceErrorKind kind)
        {
            return kind != DeviceErrorKind.WrongCredentials
                && kind != DeviceErrorKind.UserLocked;
        }

        /// <summary>
        /// LimitReached waits a flat 60 seconds whatever the attempt. Any other kind follows
        /// DeviceDelay, so attempt 0 waits 10s and attempt 5 waits 60s.
        /// </summary>
        public static TimeSpan LoginRetryDelay(DeviceErrorKind kind, int attempt)
        {
            return kind == DeviceErrorKind.LimitReached ? LimitRetry : DeviceDelay(attempt);
        }

        /// <summary>
        /// Channel opens do not escalate: they wait a fixed 30 seconds unless the device limit was
        /// reached.
        /// </summary>
        public static TimeSpan OpenRetryDelay(DeviceErrorKind kind)
        {
            return kind == DeviceErrorKind.LimitReached ? LimitRetry : ChannelRetry;
        }

        // 10s, then 30s, then 60s
        public static TimeSpan DeviceDelay(int attempt)
        {
            // Negative attempts are treated like the first one. From attempt 2 upward the delay
            // stays at 60 seconds.
            if (attempt <= 0) return TimeSpan.FromSeconds(10);
            if (attempt == 1) return TimeSpan.FromSeconds(30);
            return TimeSpan.FromSeconds(60);
        }

        public static TileStatus LoginFailureStatus(DeviceErrorKind kind, bool reconnecting)
        {
            switch (kind)
            {
                case DeviceErrorKind.WrongCredentials: return TileStatus.WrongCredentials;
                case DeviceErrorKind.UserLocked: return TileStatus.UserLocked;
                case DeviceErrorKind.LimitReached: return TileStatus.LimitReached;
                // SessionLost maps to Reconnecting whatever the reconnecting flag says.
                case DeviceErrorKind.SessionLost: return TileStatus.Reconnecting;
                // With unlisted kinds the caller's flag decides: true gives Reconnecting, false
                // gives NoConnection.
                default: return reconnecting ? TileStatus.Reconnecting : TileStatus.NoConnection;
            }
        }

        public static TileStatus OpenFailureStatus(DeviceErrorKind kind)
        {
            switch (kind)
            {
                case DeviceErrorKind.LimitReached: return TileStatus.LimitReached;
                case DeviceErrorKind.SessionLost: return TileStatus.Reconnecting;
                default: return TileStatus.CameraNotResponding;
            }
        }

        /// <summary>
        /// True only for the four login-level failure statuses. Reconnecting, CameraNotResponding
        /// and every other status return false.
        /// </summary>
        public static bool ReopenOnReselect(TileStatus status)
        {
            return status == TileStatus.WrongCredentials
                || status == TileStatus.UserLocked
                || status == TileStatus.NoConnection
                || status == TileStatus.LimitReached;
        }
    }
}
