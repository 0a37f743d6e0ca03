/*
 * Persists one AccountSession as an encrypted file and reads it back. Save checks the token's
 * shape, serialises the session to UTF-8 JSON, encrypts it through Dpapi with a fixed entropy,
 * then writes a .tmp sibling and moves it over the target. Load reverses those steps. It deletes
 * the file and returns null on any decrypt or parse failure, a malformed token or expiry, so the
 * next Load finds no file.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace ALLELIN.Core.Account;

/// <summary>
/// Saves/loads the launcher session as a DPAPI-encrypted blob under
/// %LOCALAPPDATA% (CurrentUser + entropy, atomic write). Even if the file
/// leaks, it only decrypts for this Windows user.
/// </summary>
public sealed class AccountStore
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALLELIN", "account.dat");

    public string FilePath { get; }

    public AccountStore(string? path = null) => FilePath = path ?? DefaultPath;

    public void Save(AccountSession s)
    {
        // Load applies the same token check, so a session that fails it is refused before anything
        // reaches disk.
        if (s is null || !AccountSession.LooksLikeToken(s.Token)) throw new ArgumentException("not a launcher token");
        var plain = JsonSerializer.SerializeToUtf8Bytes(s, Json);
        byte[] blob;
        // The plaintext JSON is zeroed in finally, even when Protect throws.
        try { blob = Dpapi.Protect(plain, Entropy); }
        finally { Array.Clear(plain); }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Writing to the .tmp file first and then moving it means a failed write leaves the
        // previous file in place.
        var tmp = FilePath + ".tmp";
        File.WriteAllBytes(tmp, blob);
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>Source of truth for "am I signed in": returns the session or null (and deletes an expired/corrupt file).</summary>
    public AccountSession? Load(DateTime? utcNow = null)
    {
        if (!File.Exists(FilePath)) return null;
        try
        {
            // Unprotect throws when the blob belongs to another user or has been altered; the
            // catch below turns that into a sign-out.
            var plain = Dpapi.Unprotect(File.ReadAllBytes(FilePath), Entropy);
            AccountSession? s;
            try { s = JsonSerializer.Deserialize<AccountSession>(plain, Json); }
            finally { Array.Clear(plain); }
            if (s is null || !AccountSession.LooksLikeToken(s.Token)) { Clear(); return null; }
            // The check uses <=, so with ExpiresAt at 10:00 and utcNow at 10:00 the session
            // already counts as expired and its file is deleted.
            if (s.IsExpired(utcNow ?? DateTime.UtcNow)) { Clear(); Log.Info("account: saved sign-in expired"); return null; }
            return s;
        }
        catch (Exception ex)
        {
            // Wrong user / other machine / tampered: just sign out silently.
            Log.Warn($"account: saved sign-in unreadable ({ex.GetType().Name}), signing out");
            Clear();
            return null;
        }
    }

    public void Clear()
    {
        // Delete failures are only logged, so Load still returns null instead of throwing.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (Exception ex) { Log.Warn($"account: could not delete saved sign-in: {ex.GetType().Name}"); }
    }

    /// <summary>
    /// Protect and Unprotect must get identical entropy; changing this string makes every saved
    /// file undecryptable, and Load then deletes it.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("ALLELIN.Launcher.Account.v1");
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    internal static class Dpapi
    {
        /// <summary>
        /// CRYPTPROTECT_UI_FORBIDDEN makes the call fail instead of showing a prompt.
        /// </summary>
        private const int UiForbidden = 0x1;

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(ref Blob dataIn, string description, ref Blob entropy,
            nint reserved, nint prompt, int flags, out Blob dataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(ref Blob dataIn, nint description, ref Blob entropy,
            nint reserved, nint prompt, int flags, out Blob dataOut);

        [DllImport("kernel32.dll")] private static extern nint LocalFree(nint mem);

        /// <summary>
        /// Mirrors the native DATA_BLOB layout: a byte count followed by a pointer.
        /// </summary>
        private struct Blob { public int Size; public nint Data; }

        public static byte[] Protect(byte[] data, byte[] entropy) => Run(data, entropy, protect: true);
        public static byte[] Unprotect(byte[] data, byte[] entropy) => Run(data, entropy, protect: false);

        private static byte[] Run(byte[] data, byte[] entropy, bool protect)
        {
            // Pinning stops the GC from moving the arrays while native code reads their addresses.
            var dh = GCHandle.Alloc(data, GCHandleType.Pinned);
            var eh = GCHandle.Alloc(entropy, GCHandleType.Pinned);
            var outBlob = default(Blob);
            try
            {
                var din = new Blob { Size = data.Length, Data = dh.AddrOfPinnedObject() };
                var ent = new Blob { Size = entropy.Length, Data = eh.AddrOfPinnedObject() };
                var ok = protect
                    ? CryptProtectData(ref din, "ALLELIN Launcher", ref ent, nint.Zero, nint.Zero, UiForbidden, out outBlob)
                    : CryptUnprotectData(ref din, nint.Zero, ref ent, nint.Zero, nint.Zero, UiForbidden, out outBlob);
                // GetLastWin32Error is meaningful here because the imports declare SetLastError =
                // true.
                if (!ok) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                var result = new byte[outBlob.Size];
                Marshal.Copy(outBlob.Data, result, 0, outBlob.Size);
                return result;
            }
            finally
            {
                // Decrypted output holds the plaintext, so it is overwritten with zeros before
                // LocalFree; if the call failed, Data is still zero and nothing is freed.
                if (outBlob.Data != nint.Zero) { if (!protect) Marshal.Copy(new byte[outBlob.Size], 0, outBlob.Data, outBlob.Size); LocalFree(outBlob.Data); }
                dh.Free(); eh.Free();
            }
        }
    }
}
