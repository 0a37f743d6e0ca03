/*
 * Wraps kernel32 calls for file identity, hard links, read-only-safe deletion and volume queries.
 * Handle-based calls that fail raise an IOException built by Win32Io, which carries the Win32
 * error code. The volume helpers degrade instead of throwing: VolumeInfo returns a zero serial,
 * and FreeBytes returns -1. SameVolume and FreeBytes both resolve paths through VolumeRoot, so
 * paths that do not exist yet are handled.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ALLELIN.Core.Install;

/// <summary>
/// Filesystem identity, hard-link creation and real delete-on-close.
/// When a source file does not exist, GetIdentity throws an IOException,
/// so call sites never mistake "missing" for "our own file".
/// </summary>
public static class NativeFs
{
    private const int ERROR_NOT_SAME_DEVICE = 17;
    private const int ERROR_INVALID_FUNCTION = 1;
    private const int ERROR_NOT_SUPPORTED = 50;
    private const int ERROR_TOO_MANY_LINKS = 1142;

    private const int FileBasicInfoClass = 0;
    private const int FileDispositionInfoExClass = 21;
    private const uint FILE_DISPOSITION_FLAG_DELETE = 0x1;
    private const uint FILE_DISPOSITION_FLAG_POSIX_SEMANTICS = 0x2;
    private const uint FILE_DISPOSITION_FLAG_IGNORE_READONLY_ATTRIBUTE = 0x10;
    private const uint FILE_READ_ATTRIBUTES = 0x80;
    private const uint DELETE = 0x00010000;
    private const uint SYNCHRONIZE = 0x00100000;
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
    private const uint FILE_SUPPORTS_HARD_LINKS = 0x00400000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string newFile, string existingFile, IntPtr security);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle h, out BY_HANDLE_FILE_INFORMATION info);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle h, int cls,
        out FILE_BASIC_INFO info, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle h, int cls,
        ref FILE_DISPOSITION_INFO_EX info, uint size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, FileShare share,
        IntPtr sec, FileMode mode, uint flags, IntPtr tmpl);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathNameW(string path, char[] buf, int len);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string root, char[] name, int nameLen,
        out uint serial, out uint maxComp, out uint flags, char[] fs, int fsLen);

    /// <summary>
    /// Sequential layout must match the native field order exactly, because the struct is filled by
    /// marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BY_HANDLE_FILE_INFORMATION
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh, FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh, FileIndexLow;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FILE_BASIC_INFO
    {
        /// <summary>
        /// These are raw 64-bit FILETIME counts, passed on unchanged into FileIdentity.
        /// </summary>
        public long CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
        public uint FileAttributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FILE_DISPOSITION_INFO_EX
    {
        public uint Flags;
    }

    public static FileIdentity GetIdentity(string path)
    {
        // Opening with only FILE_READ_ATTRIBUTES and full sharing keeps other open handles from
        // blocking the query. FILE_FLAG_BACKUP_SEMANTICS lets directories open as well.
        using var h = CreateFileW(path, FILE_READ_ATTRIBUTES | SYNCHRONIZE, FileShare.ReadWrite | FileShare.Delete,
            IntPtr.Zero, FileMode.Open, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero);
        if (h.IsInvalid)
            throw Win32Io(path);
        return GetIdentity(h, path);
    }

    /// <summary>
    /// pathForErrors appears only in exception messages; the handle stays owned by the caller.
    /// </summary>
    public static FileIdentity GetIdentity(SafeFileHandle h, string pathForErrors)
    {
        if (!GetFileInformationByHandle(h, out var bh))
            throw Win32Io(pathForErrors);
        if (!GetFileInformationByHandleEx(h, FileBasicInfoClass, out var bi,
                (uint)Marshal.SizeOf<FILE_BASIC_INFO>()))
            throw Win32Io(pathForErrors);

        // The halves are combined. Example: high 1 and low 5 give 4294967301.
        long size = ((long)bh.FileSizeHigh << 32) | bh.FileSizeLow;
        // The volume serial together with this 64-bit index identifies the file, and hard links to
        // the same data share both values.
        ulong idx = ((ulong)bh.FileIndexHigh << 32) | bh.FileIndexLow;
        return new FileIdentity(
            bh.VolumeSerialNumber, idx, bh.NumberOfLinks, size,
            bi.LastWriteTime, bi.ChangeTime, (FileAttributes)bi.FileAttributes);
    }

    /// <summary>Returns false when the file does not exist, instead of throwing.</summary>
    public static bool TryGetIdentity(string path, out FileIdentity id)
    {
        // An access-denied file also reports false, so callers cannot tell it apart from a missing
        // one.
        try { id = GetIdentity(path); return true; }
        catch (IOException) { id = default; return false; }
        catch (UnauthorizedAccessException) { id = default; return false; }
    }

    public static LinkResult TryHardLink(string newFile, string existing, out int win32Error)
    {
        // Stays 0 on success; otherwise it holds the last Win32 error for the caller's notes.
        win32Error = 0;
        if (CreateHardLinkW(newFile, existing, IntPtr.Zero))
            return LinkResult.Linked;
        // The error is read immediately after the call, before any other call can overwrite it.
        // Error codes not matched below map to Failed.
        win32Error = Marshal.GetLastWin32Error();
        return win32Error switch
        {
            ERROR_NOT_SAME_DEVICE => LinkResult.NotSameVolume,
            ERROR_INVALID_FUNCTION or ERROR_NOT_SUPPORTED => LinkResult.NotSupported,
            _ => LinkResult.Failed
        };
    }

    /// <summary>
    /// Deletes the file. A read-only file is deleted by handle with POSIX semantics:
    /// the name vanishes at once even while another process has the file open,
    /// and the data goes when the last handle does.
    /// </summary>
    public static void DeleteName(string path)
    {
        // A missing file is a no-op rather than an error.
        if (!File.Exists(path))
            return;
        // Files without the read-only attribute take the ordinary File.Delete path, without POSIX
        // semantics.
        if ((File.GetAttributes(path) & FileAttributes.ReadOnly) == 0)
        {
            File.Delete(path);
            return;
        }
        // FILE_FLAG_OPEN_REPARSE_POINT opens a link itself rather than its target, so only this
        // name is removed.
        using var h = CreateFileW(path, DELETE | SYNCHRONIZE, FileShare.ReadWrite | FileShare.Delete,
            IntPtr.Zero, FileMode.Open, FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
        if (h.IsInvalid)
            throw Win32Io(path);
        // IGNORE_READONLY_ATTRIBUTE allows the delete without first clearing the attribute.
        var info = new FILE_DISPOSITION_INFO_EX
        {
            Flags = FILE_DISPOSITION_FLAG_DELETE | FILE_DISPOSITION_FLAG_POSIX_SEMANTICS
                    | FILE_DISPOSITION_FLAG_IGNORE_READONLY_ATTRIBUTE
        };
        // The disposition is set here and takes effect when the using statement disposes h.
        if (!SetFileInformationByHandle(h, FileDispositionInfoExClass, ref info,
                (uint)Marshal.SizeOf<FILE_DISPOSITION_INFO_EX>()))
            throw Win32Io(path);
    }

    public static string VolumeRoot(string path)
    {
        string full = Path.GetFullPath(path);
        // Walks up to the nearest existing ancestor. Example: a missing D:\proj\new\sub resolves
        // to D:\proj if that exists. The loop stops at the root, where the parent is null or
        // unchanged.
        while (!Directory.Exists(full) && !File.Exists(full))
        {
            string? parent = Path.GetDirectoryName(full);
            if (parent == null || parent == full) break;
            full = parent;
        }
        var buf = new char[1024];
        // If the API fails, the plain path root is used instead.
        if (!GetVolumePathNameW(full, buf, buf.Length))
            return Path.GetPathRoot(full)!;
        // The buffer starts zero-filled, so trimming the nulls leaves only the returned volume
        // path.
        return new string(buf).TrimEnd('\0');
    }

    /// <summary>Volume serial, file system name and whether it supports hard links.</summary>
    public static (uint Serial, string FileSystem, bool CanHardLink) VolumeInfo(string path)
    {
        string root = VolumeRoot(path);
        var fsName = new char[64];
        // The volume name is not requested. On failure, serial 0 marks the volume as unknown.
        if (!GetVolumeInformationW(root, null!, 0, out uint serial, out _, out uint flags, fsName, fsName.Length))
            return (0, "", false);
        string fs = new string(fsName).TrimEnd('\0');
        // A file system that reports the name NTFS counts as hard-link capable, even if the flag
        // is not set.
        return (serial, fs,
                (flags & FILE_SUPPORTS_HARD_LINKS) != 0 || fs == "NTFS");
    }

    public static bool SameVolume(string a, string b)
    {
        var (sa, _, _) = VolumeInfo(a);
        var (sb, _, _) = VolumeInfo(b);
        // Both the serial and the root string must match. A serial of 0 never matches, so
        // unreadable volumes are never treated as the same.
        return sa != 0 && sa == sb && string.Equals(VolumeRoot(a), VolumeRoot(b),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Free bytes on the volume, -1 if it cannot be read.</summary>
    public static long FreeBytes(string path)
    {
        // Any exception yields -1, which InstallPlan.EnoughSpace treats as unknown and lets pass.
        try { return new DriveInfo(VolumeRoot(path)).AvailableFreeSpace; }
        catch { return -1; }
    }

    private static IOException Win32Io(string path)
    {
        // This must run straight after the failing native call, before anything else can reset the
        // last error.
        int e = Marshal.GetLastWin32Error();
        return new IOException(path + ": " + new System.ComponentModel.Win32Exception(e).Message, e);
    }
}

public enum LinkResult { Linked, NotSameVolume, NotSupported, Failed }
