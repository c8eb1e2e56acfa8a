namespace VideoConnect.Core.Archive
{
    /// <summary>Состояние карты записей показанных суток.</summary>
    public enum MapStatus
    {
        Loading,
        Loaded,
        Unavailable,
    }
}
