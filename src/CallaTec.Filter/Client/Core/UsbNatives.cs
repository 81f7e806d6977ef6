/*
 * Windows interop for removable volumes. WndProc reads a device-arrival broadcast, converts its
 * unit mask to a drive letter and asks RemoveDriveTools to remove that drive, returning the
 * outcome as a RemovableEnum. EjectDrive is a separate path that opens the volume with CreateFile
 * and sends the eject-media control code.
 */
using System;
using System.Runtime.InteropServices;

namespace CallaTec.Filter.Client.Core
{
    public class UsbNatives
    {
        /// <summary>
        /// Windows device-change message and event codes, compared against the message and wParam
        /// that reach the window procedure.
        /// </summary>
        public const int WM_DEVICECHANGE = 0x0219;
        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_DEVICEREMOVALCOMPLETE = 0x8004;
        public const int DBT_DEVTYPVOLUME = 0x00000002;
        const int OPEN_EXISTING = 3;
        const int CREATE_ALWAYS = 2;
        const uint GENERIC_READ = 0x80000000;
        const uint GENERIC_WRITE = 0x40000000;
        const uint FILE_SHARE_DELETE = 0x00000004;
        const uint FILE_SHARE_READ = 0x00000001;
        const uint FILE_SHARE_WRITE = 0x00000002;
        const uint IOCTL_STORAGE_EJECT_MEDIA = 2967560;

        [DllImport("kernel32.dll")]
        private static extern uint GetLastError();

        [DllImport("kernel32")]
        static extern int CloseHandle(IntPtr handle);

        [DllImport("kernel32")]
        static extern int DeviceIoControl(IntPtr deviceHandle, uint ioControlCode, IntPtr inBuffer, int inBufferSize, IntPtr outBuffer, int outBufferSize, ref int bytesReturned, IntPtr overlapped);

        [DllImport("kernel32")]
        static extern IntPtr CreateFile(string filename, uint desiredAccess, uint shareMode, IntPtr securityAttributes, int creationDisposition, int flagsAndAttributes, IntPtr templateFile);

        #region USB Restrictions

        /// <summary>
        /// Returns the letter of the highest set bit, with bit 0 as A. Mask 4 gives pom 2, then 1,
        /// then 0, so cnt is 2 and the result is C. Mask 0 or 1 gives A, and a bit past Z gives
        /// '?'.
        /// </summary>
        public static char DriveMaskToLetter(int mask)
        {
            char letter;
            string drives = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            int cnt = 0;
            int pom = (mask / 2);
            while (pom != 0)
            {
                pom = pom / 2;
                cnt++;
            }

            if (cnt < drives.Length)
                letter = drives[cnt];
            else
                letter = '?';

            return letter;
        }

        internal static bool EjectDrive(char driveLetter)
        {
            // Opens the volume as \\.\X: for read and write with full sharing, so it can open even
            // while other handles are open.
            IntPtr handle = CreateFile(@"\\.\" + driveLetter + ':', GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);

            // A handle of -1 means CreateFile failed; the Windows error text is written to the
            // console and false is returned.
            if (handle.ToInt64() == -1)
            {
                Console.WriteLine(@"Unable to open drive " + driveLetter);
                Console.WriteLine(WinErrors.GetSystemMessage((int)GetLastError()));
                return false;
            }
            int bytesReturned = 0;
            // A non-zero return from DeviceIoControl means the eject succeeded; the handle is
            // closed either way before the result is returned.
            bool ejectSucceeded = Convert.ToBoolean(DeviceIoControl(handle, IOCTL_STORAGE_EJECT_MEDIA, IntPtr.Zero, 0, IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero));
            CloseHandle(handle);
            return ejectSucceeded;
        }

        public static RemovableEnum WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == WM_DEVICECHANGE)
            {
                if (wParam.ToInt32() == DBT_DEVICEARRIVAL)
                {
                    if (lParam != IntPtr.Zero)
                    {
                        var vol = (DEV_BROADCAST_VOLUME)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_VOLUME));
                        // Only volume broadcasts lead to a removal attempt; other device types
                        // fall through to NoEffect.
                        if (vol.dbcv_devicetype == DBT_DEVTYPVOLUME)
                        {
                            // Adding the letter to ":" gives a drive string such as E:, which is
                            // passed to RemoveDriveTools.
                            if (RemoveDriveTools.RemoveDrive(DriveMaskToLetter(vol.dbcv_unitmask) + ":"))
                            {
                                return RemovableEnum.RemoveOk;
                            }
                            else
                            {
                                return RemovableEnum.RemoveFail;
                            }
                        }
                    }
                }
            }
            // Any other message, event, null lParam or device type ends here.
            return RemovableEnum.NoEffect;
        }
        #endregion
        /// <summary>
        /// Field order and int sizes mirror the Windows volume broadcast header, so PtrToStructure
        /// can read the four fields straight from the message data.
        /// </summary>
        public struct DEV_BROADCAST_VOLUME
        {
            public int dbcv_size;
            public int dbcv_devicetype;
            public int dbcv_reserved;
            public int dbcv_unitmask;
        }
    }
}
