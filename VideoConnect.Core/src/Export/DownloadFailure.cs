/*
 * Exception thrown when downloading a recording fails. It carries the failure kind, an optional
 * SDK code and the sink's exception, which is also passed as the inner exception.
 */
using System;
using System.Globalization;

namespace VideoConnect.Core.Export
{
    /// <summary>Скачивание записи не удалось: причина, код SDK и ошибка приёмника.</summary>
    public sealed class DownloadFailure : Exception
    {
        /// <summary>
        /// An sdkCode of zero means no code and is left out of the message. Any other value is
        /// appended in invariant culture.
        /// </summary>
        public DownloadFailure(DownloadFailureKind kind, int sdkCode = 0, Exception sinkError = null)
            : base("Скачивание не удалось: " + kind +
                   (sdkCode != 0 ? " (код SDK " + sdkCode.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty),
                sinkError)
        {
            Kind = kind;
            SdkCode = sdkCode;
            SinkError = sinkError;
        }

        public DownloadFailureKind Kind { get; }

        public int SdkCode { get; }

        public Exception SinkError { get; }
    }
}
