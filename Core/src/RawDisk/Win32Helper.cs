/*
 * Declares the kernel32 CreateFile import used to open files with raw Win32 access rights and
 * flags.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Core.RawDisk;

/// <summary>
/// Helper methods for working with win32 functions and P/Invoke
/// </summary>
public static class Win32Helper
{
    /// <summary>
    /// SetLastError lets callers read the Win32 error through Marshal.GetLastWin32Error, and U4
    /// marshals each enum as the 32-bit DWORD the API expects.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern SafeFileHandle CreateFile(string lpFileName, [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
        [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode, IntPtr lpSecurityAttributes, [MarshalAs(UnmanagedType.U4)] 
        FileMode dwCreationDisposition, [MarshalAs(UnmanagedType.U4)] FileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);
}
