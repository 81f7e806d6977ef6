using System;
using System.ComponentModel;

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
    /// Takes a removable volume out of use through UsbNatives' eject.
    /// </summary>
    public static class RemoveDriveTools
    {
        /// <summary>
        /// drive is a letter and a colon, e.g. "E:".
        /// </summary>
        public static bool RemoveDrive(string drive)
        {
            return UsbNatives.EjectDrive(drive[0]);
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
