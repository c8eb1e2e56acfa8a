using VideoConnect.Core.Devices;

namespace VideoConnect.XmSdk
{
    /// <summary>
    /// Переводит коды ошибок SDK в виды ошибок устройства.
    /// </summary>
    /// <remarks>
    /// The codes are the ones the stand-in in stubs/netsdk answers with; the maker's own table was
    /// not at hand, so a real device may answer other codes, which then read as Unknown.
    /// </remarks>
    internal static class XmErrorMap
    {
        /// <summary>
        /// The SDK did not answer within its wait.
        /// </summary>
        internal const int Timeout = -105;

        /// <summary>
        /// The network failed under a call.
        /// </summary>
        internal const int NetworkError = -107;

        /// <summary>
        /// The handle or login id is not known to the device.
        /// </summary>
        internal const int InvalidHandle = -103;

        /// <summary>
        /// The password does not match the user.
        /// </summary>
        internal const int WrongPassword = -301;

        /// <summary>
        /// The device has no such user.
        /// </summary>
        internal const int NoSuchUser = -302;

        /// <summary>
        /// The user is locked after too many wrong passwords.
        /// </summary>
        internal const int UserLocked = -303;

        /// <summary>
        /// The user is on the device's black list.
        /// </summary>
        internal const int UserBlacklisted = -304;

        /// <summary>
        /// The device holds as many logins or streams as it allows.
        /// </summary>
        internal const int TooManyConnections = -305;

        /// <summary>
        /// The login id is no longer logged in.
        /// </summary>
        internal const int NotLoggedIn = -306;

        /// <summary>
        /// The device could not be connected.
        /// </summary>
        internal const int ConnectFailed = -307;

        /// <summary>
        /// The search found no records.
        /// </summary>
        internal const int NoFiles = -501;

        /// <summary>
        /// Codes not listed, zero included, give Unknown.
        /// </summary>
        internal static DeviceErrorKind Map(int sdkCode)
        {
            switch (sdkCode)
            {
                case WrongPassword:
                case NoSuchUser:
                    return DeviceErrorKind.WrongCredentials;
                case UserLocked:
                case UserBlacklisted:
                    return DeviceErrorKind.UserLocked;
                case TooManyConnections:
                    return DeviceErrorKind.LimitReached;
                case NetworkError:
                case ConnectFailed:
                    return DeviceErrorKind.Unreachable;
                case Timeout:
                    return DeviceErrorKind.Timeout;
                case InvalidHandle:
                case NotLoggedIn:
                    return DeviceErrorKind.SessionLost;
                case NoFiles:
                    return DeviceErrorKind.NoRecords;
                default:
                    return DeviceErrorKind.Unknown;
            }
        }
    }
}
