/*
 * P/Invoke declarations for opening a device handle, sending it an I/O control request with in and
 * out buffers, and closing it; each sets the last Win32 error so callers can read it after a
 * failure.
 */
using System;
using System.Runtime.InteropServices;

namespace DVDStuff
{
    /// <summary>
    /// The kernel32 calls SCSIDevice makes on a drive's handle.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// lpBytesReturned is passed by reference and receives how many bytes the driver wrote to
        /// the out buffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, ref int lpBytesReturned, IntPtr lpOverlapped);
    }
}
