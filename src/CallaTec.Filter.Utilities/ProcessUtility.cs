/*
 * Declares Win32 interop types: a sequential-layout struct shaped like LASTINPUTINFO and a flags
 * enum of process access rights whose values are OR-ed together to form an access mask.
 */
namespace CallaTec.Filter.Utilities
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Sequential layout keeps the two fields in declared order, so the struct matches the native
    /// layout when marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct LASTINPUTINFO
    {
        public uint cbSize;

        public uint dwTime;
    }

    [Flags]
    public enum ProcessAccessRights
    {
        PROCESS_CREATE_PROCESS = 0x000080,
        PROCESS_CREATE_THREAD = 0x000002,
        PROCESS_DUP_HANDLE = 0x000040,
        PROCESS_QUERY_INFORMATION = 0x000400,
        PROCESS_QUERY_LIMITED_INFORMATION = 0x001000,
        PROCESS_SET_INFORMATION = 0x000200,
        PROCESS_SET_QUOTA = 0x000100,
        PROCESS_SUSPEND_RESUME = 0x000800,
        PROCESS_TERMINATE = 0x000001,
        PROCESS_VM_OPERATION = 0x000008,
        PROCESS_VM_READ = 0x000010,
        PROCESS_VM_WRITE = 0x000020,
        DELETE = 0x010000,
        READ_CONTROL = 0x020000,
        SYNCHRONIZE = 0x100000,
        WRITE_DAC = 0x040000,
        WRITE_OWNER = 0x080000,
        STANDARD_RIGHTS_REQUIRED = 0x0F0000,
        /// <summary>
        /// 0x0F0000 | 0x100000 | 0xFFF gives 0x1F0FFF; the 0xFFF mask covers only the twelve low
        /// bits, so PROCESS_QUERY_LIMITED_INFORMATION (0x1000) is not among them.
        /// </summary>
        PROCESS_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | SYNCHRONIZE | 0xFFF)
    }
}
