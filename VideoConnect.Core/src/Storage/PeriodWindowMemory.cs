using System;

namespace VideoConnect.Core.Storage
{
    /// <summary>
    /// Дни и часы последней выгрузки за период: диалог предлагает их в следующий раз.
    /// </summary>
    public sealed class PeriodWindowMemory
    {
        public DateTime FirstDay { get; set; }

        public DateTime LastDay { get; set; }

        /// <summary>Start of the daily window, as a time of day.</summary>
        public TimeSpan From { get; set; }

        /// <summary>End of the daily window, as a time of day.</summary>
        public TimeSpan To { get; set; }
    }
}
