namespace VideoConnect.Core.Export.Period
{
    /// <summary>
    /// Состояние задания, как его видят панель и журнал: сохраняемое
    /// <see cref="PeriodTaskState"/> вместе с тем, что задание делает сейчас.
    /// </summary>
    public enum PeriodTaskStatus
    {
        /// <summary>Активно и ждёт места в расписании.</summary>
        Queued,

        /// <summary>Активно и выгружается.</summary>
        Running,

        /// <summary>Активно, связи нет — ждёт паузы перед повтором.</summary>
        WaitingRetry,

        Paused,

        /// <summary>Остановлено с причиной (<see cref="PeriodTaskSnapshot.StopReason"/>).</summary>
        Stopped,

        Done,

        /// <summary>Последний снимок задания, убранного из списка.</summary>
        Removed,
    }
}
