using System.Runtime.InteropServices;

namespace CallaTec.Filter.Client
{
    public static class Computer
    {
        [DllImport("kernel32", EntryPoint = "SetDllDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool NativeSetDllDirectory(string path);

        /// <summary>
        /// True on .NET Core, whose host finds the native DLLs by itself; false on the .NET
        /// Framework, where the DLL directory has to be set.
        /// </summary>
        public static bool IsCore()
        {
            return typeof(object).Assembly.GetName().Name == "System.Private.CoreLib";
        }

        /// <summary>
        /// Adds the folder to the DLL search path, ahead of the Windows path.
        /// </summary>
        public static void SetDllDirectory(string path)
        {
            NativeSetDllDirectory(path);
        }
    }
}
