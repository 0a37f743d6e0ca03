using System.IO;

namespace ALLELIN.Core.Install;

/// <summary>
/// What the file system says about one path, taken from a single GetFileInformationByHandle:
/// VolumeSerial + FileIndex name the underlying file itself, LinkCount counts the directory
/// entries sharing it. Two paths that both report the same VolumeSerial + FileIndex are one
/// file, which is how OwnFolder.Place proves "this is
/// the allowed local source" instead of merely trusting that somebody pointed at the right
/// directory.
/// </summary>
public readonly record struct FileIdentity(
    uint VolumeSerial, ulong FileIndex, uint LinkCount,
    long Size, long LastWriteUtcTicks, long ChangeUtcTicks, FileAttributes Attributes)
{
    /// <summary>More than one directory entry points at this file.</summary>
    public bool IsShared => LinkCount > 1;

    /// <summary>Whether two stamps describe the same content+metadata snapshot of a file.</summary>
    public bool SameContentStamp(in FileIdentity o) =>
        VolumeSerial == o.VolumeSerial && FileIndex == o.FileIndex && Size == o.Size
        && LastWriteUtcTicks == o.LastWriteUtcTicks && ChangeUtcTicks == o.ChangeUtcTicks;
}
