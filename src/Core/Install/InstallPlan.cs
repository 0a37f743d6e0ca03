/*
 * Models an install as a list of PlannedFile entries, each tagged with a FileAction, plus side
 * lists of quarantine paths, stale temp paths and pack gap numbers. InstallPlan derives byte
 * totals, space checks and readiness flags from those lists on each access. ApplyResult gathers
 * counters, failed paths and notes, and its Ok flag depends only on the Failed count.
 */
using System.IO;

namespace ALLELIN.Core.Install;

public readonly record struct InstallProgress(string Phase, long Done, long Total, string File);

public sealed class PlannedFile
{
    public ManifestFile Entry = null!;
    public FileAction Action;
    public string? Source;
    public string? SourceSha;
    public FileIdentity SourceId;
    public bool HasSourceId;
    public bool SharedWasChanged;
    public string? Note;
    /// <summary>Ordered build steps: file inside the pack, algorithm.</summary>
    public List<(string SourceFile, string Algo)>? BuildFrom;
}

public sealed class InstallPlan
{
    public List<PlannedFile> Files = new();
    public List<string> Quarantine = new();
    public List<string> StaleTemp = new();
    public List<int> PackGapFill = new();
    /// <summary>Free space on the project volume at plan time, bytes. -1 unknown.</summary>
    public long FreeBytes = -1;
    /// <summary>Install refuses unless this much is left after the planned work.</summary>
    public const long Reserve = 512L * 1024 * 1024;

    public IEnumerable<PlannedFile> Of(FileAction a) => Files.Where(f => f.Action == a);
    public long Bytes(FileAction a) => Of(a).Sum(f => f.Entry.Size);
    public int Count(FileAction a) => Files.Count(f => f.Action == a);

    /// <summary>
    /// Only Copy, Download and Build entries add to the total; Ok, Link and Missing entries count
    /// zero bytes.
    /// </summary>
    public long NeedBytes => Bytes(FileAction.Copy) + Bytes(FileAction.Download) + Bytes(FileAction.Build);
    /// <summary>
    /// A FreeBytes of -1 always passes. Example: 2 GiB free with NeedBytes of 1.6 GiB needs 1.6 GiB
    /// + 0.5 GiB = 2.1 GiB, so this is false.
    /// </summary>
    public bool EnoughSpace => FreeBytes < 0 || FreeBytes >= NeedBytes + Reserve;
    /// <summary>
    /// Missing files marked Optional never make the plan incomplete; Blocking lists the same set
    /// that this checks.
    /// </summary>
    public bool Complete => !Of(FileAction.Missing).Any(f => !f.Entry.Optional);
    public IEnumerable<PlannedFile> Blocking => Of(FileAction.Missing).Where(f => !f.Entry.Optional);
    /// <summary>
    /// Every file must be Ok or an optional Missing file, and all three side lists must be empty.
    /// </summary>
    public bool NothingToDo => Files.All(f => f.Action == FileAction.Ok
        || (f.Action == FileAction.Missing && f.Entry.Optional))
        && Quarantine.Count == 0 && StaleTemp.Count == 0 && PackGapFill.Count == 0;
}

public sealed class ApplyResult
{
    public int Linked, Copied, Downloaded, Quarantined, Failed, LinkFallbacks;
    public List<string> FailedPaths = new();
    public List<string> Notes = new();
    public string? QuarantineFolder;
    /// <summary>
    /// Ok ignores PackGapUnfixable and the other counters.
    /// </summary>
    public bool Ok => Failed == 0;
    public List<int> GapFilled = new();
    public bool PackGapUnfixable;
}

/// <summary>The folder exists, is not empty and does not carry our .install mark.</summary>
public sealed class NotOurFolderException : IOException
{
    public NotOurFolderException(string dir) : base("folder is not empty and was not created by ALLELIN: " + dir) { }
}

public enum FileAction { Ok, Missing, Copy, Link, Download, Build }
