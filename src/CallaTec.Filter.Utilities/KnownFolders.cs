namespace CallaTec.Filter.Utilities
{
    using System;
    using System.Runtime.InteropServices;

    public enum KnownFolder
    {
        Downloads
    }

    /// <summary>
    /// Paths of the Windows known folders (shell32 SHGetKnownFolderPath).
    /// </summary>
    public static class KnownFolders
    {
        // In the order of KnownFolder.
        private static readonly Guid[] ids = { new Guid("374DE290-123F-4565-9164-39C4925E467B") };

        private const uint KF_FLAG_DONT_VERIFY = 0x00004000;

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, [MarshalAs(UnmanagedType.LPWStr)] out string pszPath);

        /// <summary>
        /// The folder's path for the current user, or for the default user when defaultUser is
        /// set. The folder need not exist yet.
        /// </summary>
        public static string GetPath(KnownFolder knownFolder, bool defaultUser)
        {
            string path;
            int result = SHGetKnownFolderPath(ids[(int)knownFolder], KF_FLAG_DONT_VERIFY, new IntPtr(defaultUser ? -1 : 0), out path);
            Marshal.ThrowExceptionForHR(result);
            return path;
        }
    }
}
