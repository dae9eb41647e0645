using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RalviNia;

/// <summary>Win32 calls used for the junction and the executable probe.</summary>
internal static class NativeMethods
{
    public const uint GenericRead = 0x80000000;
    public const uint GenericWrite = 0x40000000;
    public const uint FileShareRead = 0x00000001;
    public const uint FileShareWrite = 0x00000002;
    public const uint FileShareDelete = 0x00000004;
    public const uint OpenExisting = 3;
    /// <summary>
    /// Needed for CreateFileW to open a directory at all, and a junction is a directory.
    /// </summary>
    public const uint FileFlagBackupSemantics = 0x02000000;
    /// <summary>
    /// Opens the junction itself rather than the folder it points to, so its reparse data can be
    /// read or replaced.
    /// </summary>
    public const uint FileFlagOpenReparsePoint = 0x00200000;
    public const uint FsctlSetReparsePoint = 0x000900A4;
    public const uint FsctlGetReparsePoint = 0x000900A8;
    public const uint IoReparseTagMountPoint = 0xA0000003;
    public const int MaximumReparseDataBufferSize = 16 * 1024;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint GetFileAttributesW(string lpFileName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeviceIoControl(
        SafeFileHandle hDevice,
        uint dwIoControlCode,
        byte[]? lpInBuffer,
        int nInBufferSize,
        byte[]? lpOutBuffer,
        int nOutBufferSize,
        out int lpBytesReturned,
        IntPtr lpOverlapped);
}
