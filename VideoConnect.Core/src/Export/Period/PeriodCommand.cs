namespace VideoConnect.Core.Export.Period
{
    /// <summary>
    /// Команда окна «Выгрузки за период» по выбранному заданию.
    /// </summary>
    public enum PeriodCommand
    {
        Pause,
        Resume,
        Retry,
        RetryFailed,
        Cancel,
        Remove,
        OpenFolder,
    }
}
