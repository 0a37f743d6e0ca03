namespace ALLELIN.Core.Install;

/// <summary>
/// The pack format: a binary header, then the file contents.
///
/// Header layout, all big-endian u32s:
///     u32 nextHeader     = 0 (a non-zero value points to a further header)
///     u32 NumFiles       = N
///     N × { u32 nameLength, char[nameLength] FileName, u32 fileOffset, u32 fileLength, u32 fileCrc32 }
/// offsets are absolute and start right after the header, one file after
/// the other.
/// </summary>
public static class PackFile
{
    /// <summary>
    /// Build a whole pack on memory: header + raw contents
    /// back to back.
    /// </summary>
    public static byte[] Write(IEnumerable<(string archiveName, byte[] content)> files)
    {
        // The list is materialised once because the header loop and the content loop both walk it,
        // so the sequence is only enumerated a single time.
        var list = files.ToList();
        // Names are encoded as ASCII, so any non-ASCII character comes out as a '?' byte; the
        // reader decodes as Latin-1, so only ASCII names round-trip exactly.
        var names = list.Select(f => System.Text.Encoding.ASCII.GetBytes(f.archiveName)).ToList();

        // header: 2 u32s + per entry a name length, the name and 3 u32s
        int headerSize = 8 + names.Sum(n => 4 + n.Length + 12);

        using var ms = new MemoryStream();
        void U32(uint v)
        { Span<byte> w = stackalloc byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(w, v); ms.Write(w); }

        U32(0);                       // nextHeader = none
        U32((uint)list.Count);        // numFiles

        // The first content byte sits right after the header. For one entry named "a.txt" that is
        // 8 + (4 + 5 + 12) = 29.
        uint offset = (uint)headerSize;
        for (int i = 0; i < list.Count; i++)
        {
            U32((uint)names[i].Length);   // nameLength
            ms.Write(names[i]);           // FileName
            U32(offset);                  // fileOffset (absolute)
            U32((uint)list[i].content.Length);   // fileLength
            U32(Crc32.Of(list[i].content));        // fileCrc32
            // Each offset is the previous one plus that file's length, matching the order of the
            // content loop below. The u32 wraps once the pack passes 4 GiB.
            offset += (uint)list[i].content.Length;
        }

        // This loop must write the contents in the same order as the header entries, or the stored
        // offsets point at the wrong bytes.
        foreach (var f in list)
            ms.Write(f.content);      // bytes from header end onwards, one file after the other

        return ms.ToArray();
    }

    /// <summary>
    /// Read one entry's contents WITHOUT extracting the pack — walks
    /// the header chain ({nameLength, name, offset, length, crc} × N,
    /// offsets absolute) and seeks/reads only the first entry with the
    /// exact name, verifying its stored CRC-32. Never extracts to disk.
    /// False on a missing entry, a CRC mismatch or any malformed header.
    /// The record count is bounded (100 000) and all offset arithmetic
    /// is 64-bit.
    /// </summary>
    public static bool TryRead(string packPath, string entryName, out byte[] data)
    {
        data = null!;
        try
        {
            // Any IOException from here onwards, including a short read from ReadExactly, ends in
            // the catch below and returns false.
            using var fs = FileHasher.OpenRead(packPath);

            long fileLen = fs.Length;
            long recordPos = 0;
            // Records the header positions already read. A chain that points back to an earlier
            // header ends the loop instead of spinning forever.
            var visited = new HashSet<long>();

            var b4 = new byte[4];
            uint U32()
            {
                fs.ReadExactly(b4);
                return System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b4);
            }

            while (visited.Add(recordPos))
            {
                // Header is nextHeader(4) + numFiles(4) = 8 bytes.
                if (recordPos + 8 > fileLen) return false;
                fs.Position = recordPos;
                uint nextHeader = U32();
                uint numFiles   = U32();
                // numFiles comes straight from the file, so it is capped before the loop trusts
                // it.
                if (numFiles > 100000) return false; // bounds the header walk

                for (int i = 0; i < numFiles; i++)
                {
                    uint nameLen = U32();
                    // A zero name length is rejected, so empty names never match, and the 4096 cap
                    // bounds the allocation below.
                    if (nameLen == 0 || nameLen > 4096) return false;
                    // This is 64-bit, so a name length near the limit cannot wrap past the file
                    // length check.
                    long nameEnd = fs.Position + nameLen + 12; // name + offset + length + crc
                    if (nameEnd > fileLen) return false;

                    byte[] nameBuf = new byte[nameLen];
                    fs.ReadExactly(nameBuf);
                    uint offset = U32();
                    uint length = U32();
                    uint crc    = U32();

                    // Latin-1 maps every byte to a character, so decoding never fails. The
                    // comparison is ordinal, so it is exact and case-sensitive.
                    string name = System.Text.Encoding.Latin1.GetString(nameBuf);
                    if (string.Equals(name, entryName, StringComparison.Ordinal))
                    {
                        // offset+length is computed in u32 and wraps on
                        // a corrupt value; check in 64-bit BEFORE the
                        // new byte[(int)length] below or a wrapped
                        // small length "succeeds" with the wrong bytes
                        // (and a length near uint.MaxValue OOMs).
                        if ((long)offset + length > fileLen) return false;
                        // After the 64-bit check above, length is no larger than the file length,
                        // so this cast stays non-negative for packs under 2 GiB.
                        var buf = new byte[(int)length];
                        long save = fs.Position;
                        fs.Position = offset;
                        fs.ReadExactly(buf);
                        // The position is restored so a later header walk can continue, although
                        // the code returns right after this.
                        fs.Position = save;
                        if (Crc32.Of(buf) != crc) return false; // verify in the same pass
                        data = buf;
                        return true;
                    }
                }

                // A zero field ends the chain. Any other value is used as the absolute position of
                // the next header.
                if (nextHeader == 0) return false;
                recordPos = nextHeader;
            }

            return false;
        }
        catch (IOException) { return false; }            // corrupt/short pack
        catch (UnauthorizedAccessException) { return false; }
    }

    public static class Crc32
    {
        /// <summary>
        /// The 256-entry lookup table for the reflected CRC-32 polynomial 0xEDB88320. Each entry is
        /// the CRC of a single byte value.
        /// </summary>
        static readonly uint[] Table = Enumerable.Range(0, 256).Select(i =>
        {
            uint c = (uint)i;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        public static uint Of(byte[] d)
        {
            // Starting at all ones and inverting at the end is the standard CRC-32 form, so the
            // CRC of an empty array is 0.
            uint c = 0xFFFFFFFFu;
            foreach (var b in d) c = Table[(int)((c ^ b) & 0xFF)] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
    }
}
