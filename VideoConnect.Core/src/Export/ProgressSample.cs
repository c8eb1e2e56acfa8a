using System;

namespace VideoConnect.Core.Export
{
    /// <summary>Замер хода скачивания: когда и сколько процентов.</summary>
    public sealed class ProgressSample
    {
        public ProgressSample(DateTime at, int percent)
        {
            At = at;
            Percent = percent;
        }

        public DateTime At { get; }

        public int Percent { get; }
    }
}
