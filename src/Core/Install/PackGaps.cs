namespace ALLELIN.Core.Install;

/// <summary>
/// An Assets_NNN.pack series can have holes, and the game's pack loader
/// stops after 3 consecutive missing numbers. Filling the holes with small,
/// correctly-headed spacer packs keeps the loader going.
/// </summary>
public static class PackGaps
{
    /// <summary>
    /// The pattern demands exactly three digits, so Assets_1000.pack is not treated as part of the
    /// series and gets -1. IgnoreCase also accepts ASSETS_001.PACK.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Name =
        new(@"^Assets_(\d{3})\.pack$", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>The NNN in Assets_NNN.pack, or -1 if the name doesn't match.</summary>
    public static int NumberOf(string fileName) =>
        Name.Match(fileName ?? "") is { Success: true } m ? int.Parse(m.Groups[1].Value) : -1;

    /// <summary>
    /// The loader's stop point given the packs that exist: it opens 000,
    /// 001, … and bails after 3 consecutive missing numbers; the stop index
    /// is the first missing number of that run, so usable is 0..stop-1.
    /// <paramref name="maxNeeded"/> is just how far the scan looks ahead
    /// (the highest number that matters).
    /// </summary>
    public static int? FindStop(ISet<int> present, int maxNeeded)
    {
        int miss = 0;
        for (int n = 0; n <= maxNeeded; n++)
        {
            if (present.Contains(n)) { miss = 0; continue; }
            // The stop is the first number of the run. With 0 present and 1, 2, 3 missing, the
            // third miss is at n = 3, so the result is 3 - 2 = 1.
            if (++miss >= 3) return n - 2;
        }
        return null; // no run of 3 missing numbers in range — nothing stops the loader
    }

    /// <summary>
    /// The fillers to add so the loader passes every requested number:
    /// the third missing number of each run that would stop it.
    /// <paramref name="required"/> are numbers that count as present
    /// and are not filled.
    /// </summary>
    public static List<int> PlanFill(ISet<int> present, int maxNeeded, ISet<int>? required = null)
    {
        var plan = new List<int>();
        int miss = 0;
        for (int n = 0; n <= maxNeeded; n++)
        {
            // Numbers in required reset the miss run just as present packs do, so they are never
            // planned as fillers.
            if (present.Contains(n) || (required?.Contains(n) ?? false)) { miss = 0; continue; }
            if (++miss >= 3)
            {
                // Only the third miss of a run is filled. With 0 present and 1 to 6 missing, the
                // plan is {3, 6}, so no run ever reaches three.
                plan.Add(n);
                miss = 0; // the filler opens it; the miss run after it is reset
            }
        }
        return plan;
    }

    /// <summary>
    /// The output is deterministic for a given n, which is what lets IsFiller recognise a spacer by
    /// an exact byte comparison.
    /// </summary>
    public static byte[] FillerBytes(int n) => PackFile.Write([
        ($"allelin_spacer_{n:000}.txt",
         System.Text.Encoding.ASCII.GetBytes($"ALLELIN spacer pack {n}: keeps the game's pack loader going (it stops after 3 missing numbers).\n")),
    ]);

    /// <summary>Does this file's content equal a spacer we'd create for this number?</summary>
    public static bool IsFiller(byte[] content, int n) => content is not null
        && content.AsSpan().SequenceEqual(FillerBytes(n));

    public static bool IsFillerFile(string path)
    {
        int n = NumberOf(Path.GetFileName(path));
        if (n < 0) return false;
        try
        {
            var fi = new FileInfo(path);
            // The size check runs before the read, so a large pack is never loaded into memory
            // just to compare it.
            if (!fi.Exists || fi.Length > 4096) return false; // >4 KB can't be a spacer
            return IsFiller(File.ReadAllBytes(path), n);
        }
        catch (IOException) { return false; }          // momentarily locked etc.
        catch (UnauthorizedAccessException) { return false; }
    }
}
