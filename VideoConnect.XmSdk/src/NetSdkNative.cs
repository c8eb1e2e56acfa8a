using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VideoConnect.XmSdk
{
    /// <summary>
    /// Вызовы библиотеки NetSdk регистратора и помощники для её буферов.
    /// </summary>
    internal static class NetSdkNative
    {
        /// <summary>
        /// Library name as DllImport sees it. Under Mono, VideoConnect.XmSdk.dll.config maps it to
        /// the stand-in library built from stubs/netsdk.
        /// </summary>
        private const string Dll = "NetSdk.dll";

        /// <summary>
        /// Raised by the SDK on one of its threads when a login loses its device.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void DisconnectCallback(int loginId, IntPtr address, int port, IntPtr user);

        /// <summary>
        /// Playback frames; returning 1 tells the SDK the frame was taken.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int PlaybackDataCallbackV2(int handle, IntPtr frame, int user);

        /// <summary>
        /// Download or playback position. A downLoadSize of -1 marks the end.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void DownloadPosCallback(int downloadHandle, int totalSize, int downLoadSize, int user);

        /// <summary>
        /// Raw bytes of a download as the device sends them.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int DownloadDataCallback(int downloadHandle, int dataType, IntPtr buffer, int bufferSize, int user);

        /// <summary>
        /// H264_DVR_PlayBackControl action that pauses playback.
        /// </summary>
        internal const int PlayBackPause = 0;

        /// <summary>
        /// H264_DVR_PlayBackControl action that resumes paused playback.
        /// </summary>
        internal const int PlayBackContinue = 1;

        /// <summary>
        /// H264_DVR_PlayBackControl action that sets the speed.
        /// The value is a speed step: -1 half speed, 0 normal, 1 to 4 double to sixteenfold.
        /// </summary>
        internal const int PlayBackSetSpeed = 2;

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool H264_DVR_Init(DisconnectCallback disconnect, IntPtr user);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool H264_DVR_Cleanup();

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int H264_DVR_GetLastError();

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, BestFitMapping = false)]
        internal static extern int H264_DVR_Login(string host, ushort port, string user, string password,
            IntPtr deviceInfo, out int error, int socketType);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int H264_DVR_Logout(int loginId);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int H264_DVR_RealPlay(int loginId, IntPtr clientInfo);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool H264_DVR_StopRealPlay(int handle, IntPtr hwnd);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool H264_DVR_SearchCalendar(int loginId, IntPtr query, IntPtr result, int waitMs);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int H264_DVR_FindFileByTime(int loginId, IntPtr query, IntPtr result, int waitMs);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int H264_DVR_PlayBackByTime_V2(int loginId, IntPtr findInfo,
            PlaybackDataCallbackV2 data, int dataUser, DownloadPosCallback pos, int posUser);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool H264_DVR_PlayBackControl(int handle, int action, int value);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool H264_DVR_StopPlayBack(int handle);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, BestFitMapping = false)]
        internal static extern int H264_DVR_GetFileByTime(int loginId, IntPtr findInfo, string saveDir, bool toCallback,
            DownloadPosCallback pos, int user, DownloadDataCallback data);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern int H264_DVR_GetDownloadPos(int handle);

        [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool H264_DVR_StopGetFile(int handle);

        /// <summary>
        /// Allocates unmanaged memory filled with zeros; the caller frees it with FreeHGlobal.
        /// </summary>
        internal static IntPtr AllocZeroed(int size)
        {
            IntPtr buffer = Marshal.AllocHGlobal(size);
            // Zeroed in chunks so a large buffer needs no array of its own size.
            var zeros = new byte[Math.Min(size, 4096)];
            for (int offset = 0; offset < size; offset += zeros.Length)
            {
                Marshal.Copy(zeros, 0, buffer + offset, Math.Min(zeros.Length, size - offset));
            }
            return buffer;
        }

        /// <summary>
        /// Reads an ANSI string of at most maxLength bytes at offset; it ends at the first zero byte.
        /// </summary>
        internal static string ReadAnsiString(IntPtr buffer, int offset, int maxLength)
        {
            var bytes = new byte[maxLength];
            Marshal.Copy(buffer + offset, bytes, 0, maxLength);
            int length = Array.IndexOf(bytes, (byte)0);
            if (length < 0) length = maxLength;
            return Encoding.Default.GetString(bytes, 0, length);
        }

        /// <summary>
        /// 32-byte system time: year, month, day, day of week, hour, minute, second and a zero,
        /// each an int.
        /// </summary>
        internal static void WriteSystemTime(IntPtr buffer, int offset, DateTime time)
        {
            Marshal.WriteInt32(buffer, offset, time.Year);
            Marshal.WriteInt32(buffer, offset + 4, time.Month);
            Marshal.WriteInt32(buffer, offset + 8, time.Day);
            Marshal.WriteInt32(buffer, offset + 12, (int)time.DayOfWeek);
            Marshal.WriteInt32(buffer, offset + 16, time.Hour);
            Marshal.WriteInt32(buffer, offset + 20, time.Minute);
            Marshal.WriteInt32(buffer, offset + 24, time.Second);
            Marshal.WriteInt32(buffer, offset + 28, 0);
        }

        /// <summary>
        /// 24-byte time: year, month, day, hour, minute and second, each an int.
        /// </summary>
        internal static void WriteTime(IntPtr buffer, int offset, DateTime time)
        {
            Marshal.WriteInt32(buffer, offset, time.Year);
            Marshal.WriteInt32(buffer, offset + 4, time.Month);
            Marshal.WriteInt32(buffer, offset + 8, time.Day);
            Marshal.WriteInt32(buffer, offset + 12, time.Hour);
            Marshal.WriteInt32(buffer, offset + 16, time.Minute);
            Marshal.WriteInt32(buffer, offset + 20, time.Second);
        }
    }
}
