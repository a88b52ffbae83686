/*
 * Reads the machine's memory figures by passing an instance of this class to GlobalMemoryStatusEx;
 * the sequential layout lets the class be marshalled as the native structure, and CreateInstance
 * sets Length before the call, which the API requires, and returns the filled instance.
 */
using System.Runtime.InteropServices;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// The machine's memory figures from Windows (GlobalMemoryStatusEx).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class MemoryStatus
    {
        /// <summary>
        /// The field order and types must match MEMORYSTATUSEX exactly; reordering or retyping them
        /// breaks the marshalling.
        /// </summary>
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatus buffer);

        public static MemoryStatus CreateInstance()
        {
            // Length must equal the structure size: two uints and seven ulongs make 4 + 4 + 7 × 8
            // = 64 bytes.
            var status = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
            GlobalMemoryStatusEx(status);
            return status;
        }
    }
}
