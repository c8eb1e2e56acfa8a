namespace VideoConnect.Core.Export
{
    /// <summary>Вид кадра потока XM.</summary>
    public enum XmFrameKind
    {
        Key,
        Delta,
    }

    /// <summary>Итог разбора потока XM.</summary>
    public enum XmScanError
    {
        None,

        /// <summary>No key frame lies in the span, so nothing there can be decoded.</summary>
        NoKeyFrame,

        /// <summary>A key frame names a codec other than H.264 or H.265.</summary>
        UnsupportedCodec,
    }

    /// <summary>Коды кодеков в заголовке ключевого кадра XM.</summary>
    public static class XmCodec
    {
        public const int H264 = XmStreamReader.CodecH264;

        public const int H265 = XmStreamReader.CodecH265;
    }
}
