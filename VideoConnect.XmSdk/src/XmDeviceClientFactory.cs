using System;
using VideoConnect.Core.Devices;
using VideoConnect.Core.Logging;

namespace VideoConnect.XmSdk
{
    /// <summary>
    /// Создаёт клиентов регистраторов через NetSdk. До первого входа нужен NetSdkRuntime.Init.
    /// </summary>
    public sealed class XmDeviceClientFactory : IDeviceClientFactory
    {
        private readonly ILog _log;

        public XmDeviceClientFactory(ILog log)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public IDeviceClient Create()
        {
            return new XmDeviceClient(_log);
        }
    }
}
