using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace ALLELIN.Core.Install;

/// <summary>Streaming file I/O for install distribution files: SHA-256 (hex, lowercase),
/// byte-oriented cancellation, and writes that only ever go to a *new* destination.</summary>
public static class FileHasher
{
    private const int Buf = 1024 * 1024;

    public static FileStream OpenRead(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, Buf,
            FileOptions.SequentialScan);

    public static string Sha256(string path, Action<long>? bytesRead = null, CancellationToken ct = default)
    {
        using var fs = OpenRead(path);
        return Sha256(fs, bytesRead, ct);
    }

    /// <summary>Streams and hashes any readable stream (network/HTTP download bodies),
    /// byte-oriented cancellation and progress.</summary>
    public static string Sha256(Stream fs, Action<long>? bytesRead, CancellationToken ct)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[Buf];
        int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
        {
            // The check sits after each read, so cancellation takes effect within one 1 MiB block.
            ct.ThrowIfCancellationRequested();
            h.AppendData(buf, 0, n);
            bytesRead?.Invoke(n);
        }
        return Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>Copies to a *new* path only (fails if it exists).
    /// Returns SHA-256 of the bytes written.</summary>
    public static string CopyNew(string src, string dstNew, Action<long>? bytes = null, CancellationToken ct = default)
    {
        using var fs = OpenRead(src);
        return WriteNew(fs, dstNew, fs.Length, bytes, ct);
    }

    /// <summary>Streams any readable input into a brand-new destination while hashing it.</summary>
    public static string WriteNew(Stream input, string dstNew, long expectedLength,
        Action<long>? bytes, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dstNew)!);
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // CreateNew throws if the path exists, which is how writes only ever reach a new
        // destination.
        using var outFs = new FileStream(dstNew, FileMode.CreateNew, FileAccess.Write, FileShare.None, Buf,
            FileOptions.SequentialScan);
        if (expectedLength > 0)
        {
            // Reserve the final size up front so the write stays contiguous; a failure here is not fatal.
            try { outFs.SetLength(expectedLength); outFs.Position = 0; } catch (IOException) { /* advisory */ }
        }
        var buf = new byte[Buf];
        int n;
        long written = 0;
        while ((n = input.Read(buf, 0, buf.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            outFs.Write(buf, 0, n);
            h.AppendData(buf, 0, n);
            written += n;
            bytes?.Invoke(n);
        }
        // Trims back any preallocated tail when fewer bytes arrived than expected, so the file
        // length equals what was hashed.
        outFs.SetLength(written);
        return Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();
    }
}
