namespace VideoConnect.Core.Reachability
{
    /// <summary>Доступность устройств магазина по сети.</summary>
    public enum StoreReachability
    {
        /// <summary>Not probed yet; the default.</summary>
        Unknown,

        /// <summary>Every device answers.</summary>
        Online,

        /// <summary>Some devices answer and some do not.</summary>
        Degraded,

        /// <summary>No device answers.</summary>
        Offline,
    }
}
