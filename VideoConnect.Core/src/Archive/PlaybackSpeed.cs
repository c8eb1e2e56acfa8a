namespace VideoConnect.Core.Archive
{
    /// <summary>Скорость воспроизведения архива, от половинной до шестнадцатикратной.</summary>
    public enum PlaybackSpeed
    {
        Half,
        Normal,
        Double,
        Quad,
        Octa,
        Hexadecuple,
    }
}
