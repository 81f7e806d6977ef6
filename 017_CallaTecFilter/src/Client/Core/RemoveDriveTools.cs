using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace CallaTec.Filter.Client.Core
{
    /// <summary>
    /// What UsbNatives.WndProc did with a device message.
    /// </summary>
    public enum RemovableEnum
    {
        RemoveOk,
        RemoveFail,
        NoEffect
    }

    /// <summary>
    /// Takes a removable volume out of use: locks it, dismounts it, allows removal and ejects
    /// the media, so it is gone until it is plugged in again.
    /// </summary>
    public static class RemoveDriveTools
    {
        const uint GENERIC_READ = 0x80000000;
        const uint GENERIC_WRITE = 0x40000000;
        const uint FILE_SHARE_READ = 0x00000001;
        const uint FILE_SHARE_WRITE = 0x00000002;
        const int OPEN_EXISTING = 3;
        const uint FSCTL_LOCK_VOLUME = 0x00090018;
        const uint FSCTL_DISMOUNT_VOLUME = 0x00090020;
        const uint IOCTL_STORAGE_MEDIA_REMOVAL = 0x002D4804;
        const uint IOCTL_STORAGE_EJECT_MEDIA = 0x002D4808;

        [DllImport("kernel32", SetLastError = true)]
        static extern IntPtr CreateFile(string filename, uint desiredAccess, uint shareMode, IntPtr securityAttributes, int creationDisposition, int flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32")]
        static extern int CloseHandle(IntPtr handle);

        [DllImport("kernel32", SetLastError = true)]
        static extern bool DeviceIoControl(IntPtr deviceHandle, uint ioControlCode, byte[] inBuffer, int inBufferSize, IntPtr outBuffer, int outBufferSize, ref int bytesReturned, IntPtr overlapped);

        /// <summary>
        /// drive is a letter and a colon, e.g. "E:". The lock is tried for about five seconds,
        /// since the shell opens a volume that has just arrived.
        /// </summary>
        public static bool RemoveDrive(string drive)
        {
            IntPtr handle = CreateFile(@"\\.\" + drive, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (handle.ToInt64() == -1)
                return false;
            try
            {
                bool locked = false;
                for (int i = 0; i < 10 && !locked; i++)
                {
                    locked = Control(handle, FSCTL_LOCK_VOLUME, null);
                    if (!locked)
                        Thread.Sleep(500);
                }
                return locked
                    && Control(handle, FSCTL_DISMOUNT_VOLUME, null)
                    && Control(handle, IOCTL_STORAGE_MEDIA_REMOVAL, new byte[] { 0 })
                    && Control(handle, IOCTL_STORAGE_EJECT_MEDIA, null);
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        static bool Control(IntPtr handle, uint code, byte[] input)
        {
            int bytesReturned = 0;
            return DeviceIoControl(handle, code, input, input == null ? 0 : input.Length, IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero);
        }
    }

    public static class WinErrors
    {
        /// <summary>
        /// The system's text for a Win32 error code.
        /// </summary>
        public static string GetSystemMessage(int errorCode)
        {
            return new Win32Exception(errorCode).Message;
        }
    }
}
