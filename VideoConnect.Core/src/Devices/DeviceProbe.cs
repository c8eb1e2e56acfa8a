using System.Collections.Generic;
using System.Threading;

namespace VideoConnect.Core.Devices
{
    /// <summary>Итог опроса устройства: удался ли вход и какие каналы оно сообщило.</summary>
    public sealed class ProbeOutcome
    {
        public bool LoggedIn { get; set; }

        /// <summary>The classified login failure; None when the login succeeded.</summary>
        public DeviceErrorKind Error { get; set; }

        /// <summary>Empty when the login failed.</summary>
        public IReadOnlyList<ChannelProbe> Channels { get; set; }
    }

    /// <summary>Поиск камер: вход на устройство, опрос каналов, выход.</summary>
    public static class DeviceProbe
    {
        /// <summary>
        /// Blocks until done, so it is meant for a worker thread (the settings run it under
        /// BusyDialog). The client is always logged out and disposed afterwards.
        /// </summary>
        public static ProbeOutcome Run(IDeviceClientFactory devices, DeviceEndpoint endpoint)
        {
            using (IDeviceClient client = devices.Create())
            {
                DeviceResult login = client.LoginAsync(endpoint, CancellationToken.None).GetAwaiter().GetResult();
                if (!login.Success)
                {
                    return new ProbeOutcome { LoggedIn = false, Error = login.Error, Channels = new ChannelProbe[0] };
                }

                try
                {
                    IReadOnlyList<ChannelProbe> channels = client.ProbeChannelsAsync(CancellationToken.None).GetAwaiter().GetResult();
                    return new ProbeOutcome { LoggedIn = true, Error = DeviceErrorKind.None, Channels = channels ?? new ChannelProbe[0] };
                }
                finally
                {
                    client.LogoutAsync().GetAwaiter().GetResult();
                }
            }
        }
    }
}
