using System;
using System.IO;

namespace ALLELIN.Core;

// The launcher's own trace for field diagnosis, in one file with level and time.
public static class Log
{
    public static string FilePath { get; set; } = DefaultPath();

    static string DefaultPath()
    {
        // ALLELIN_LOG_FILE, when set, overrides the default location under LocalApplicationData.
        var env = System.Environment.GetEnvironmentVariable("ALLELIN_LOG_FILE");
        return string.IsNullOrWhiteSpace(env)
            ? System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "ALLELIN", "launcher.log")
            : env;
    }

    /// <summary>
    /// One lock for all writers, so lines from several threads never interleave and the size check
    /// and append stay together.
    /// </summary>
    static readonly object Gate = new();

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    public static void Error(string msg, Exception? e = null)
        => Write("ERROR", e == null ? msg
            : msg + " | " + e.GetType().Name + ": " + e.Message
              + (e.StackTrace == null ? "" : " @ " + e.StackTrace.Replace("\r", "").Replace("\n", " <- ")));

    static void Write(string level, string msg)
    {
        try
        {
            lock (Gate)
            {
                // Once past the cap the file is dropped whole.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
                var fi = new FileInfo(FilePath);
                // Above 2,000,000 bytes the whole file is deleted and the line starts a new one,
                // so older history is lost.
                if (fi.Exists && fi.Length > 2_000_000) fi.Delete();
                File.AppendAllText(FilePath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {msg}{Environment.NewLine}");
            }
        }
        catch { /* logging must never break the launcher */ }
    }
}
