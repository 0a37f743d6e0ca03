/*
 * Decides whether a game process's exit was the one startup crash that the persistent-cache
 * default avoids, using Application Error events from the Windows event log. ReadAppErrorEvents
 * supplies event XML, or null when the log can't be read. Classify parses each event with TryRead
 * and the number helpers, and keeps only events for the expected executable and process id. Any
 * matching event with a different fault outranks the known crash.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace ALLELIN.Core;

/// <summary>
/// The one specific crash C0000005 @ 0x28043A387 that the persistent-cache default avoids.
/// </summary>
public static class StartupCrash
{
    public const ulong KnownFaultAddress = 0x28043A387UL;

    /// <summary>
    /// The first matching event whose offset or module differs returns OtherCrash at once, so a
    /// list holding both kinds gives OtherCrash. Null or empty input, or no matching event, stays
    /// NoReport.
    /// </summary>
    public static CrashKind Classify(IEnumerable<string>? eventXmls, int pid)
    {
        if (eventXmls is null) return CrashKind.NoReport;
        var sawClientFault = CrashKind.NoReport;

        foreach (var xml in eventXmls)
        {
            if (!TryRead(xml, out var d)) continue;
            if (!string.Equals(d!.GetValueOrDefault("AppName"), "H1Z1.exe", StringComparison.OrdinalIgnoreCase)) continue;
            if (!TryParseNumber(d.GetValueOrDefault("ProcessId"), out var reported)) continue;
            if ((long)reported != pid) continue;

            if (!(TryParseHex(d.GetValueOrDefault("FaultingOffset"), out var off)
                && off == KnownFaultAddress
                && string.Equals(d.GetValueOrDefault("ModuleName"), "unknown", StringComparison.OrdinalIgnoreCase)))
                return CrashKind.OtherCrash;

            sawClientFault = CrashKind.KnownStartupCrash;
        }

        return sawClientFault;
    }

    /// <summary>Application Error events (1000) written after <paramref name="sinceUtc"/>, as event XML.</summary>
    public static List<string>? ReadAppErrorEvents(DateTime sinceUtc, int max = 50)
    {
        try
        {
            // A fixed invariant UTC format ending in Z keeps the XPath comparison on SystemTime
            // independent of the current culture.
            var iso = sinceUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            var query = new System.Diagnostics.Eventing.Reader.EventLogQuery("Application",
                System.Diagnostics.Eventing.Reader.PathType.LogName,
                "*[System[Provider[@Name='Application Error'] and EventID=1000 and " +
                $"TimeCreated[@SystemTime>='{iso}']]]");
            var list = new List<string>();
            using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query);
            System.Diagnostics.Eventing.Reader.EventRecord? ev;
            // The count is checked before each read, so no record past max is pulled, and each
            // record is disposed once its XML is taken.
            while (list.Count < max && (ev = reader.ReadEvent()) != null)
                using (ev) list.Add(ev.ToXml());
            return list;
        }
        catch (Exception e) when (e is System.Diagnostics.Eventing.Reader.EventLogException
                                  or UnauthorizedAccessException
                                  or InvalidOperationException
                                  or PlatformNotSupportedException)
        {
            Log.Warn("event log not readable, no auto-retry: " + e.Message);
            // Returning null rather than an empty list marks the log as unreadable, and Classify
            // maps null to NoReport.
            return null;
        }
    }

    /// <summary>Name -> value for a Windows event XML, case-insensitive. Null if not one.</summary>
    private static bool TryRead(string? xml, out Dictionary<string, string>? data)
    {
        data = null;
        if (string.IsNullOrWhiteSpace(xml)) return false;
        try
        {
            var doc = XDocument.Parse(xml);
            data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var el in doc.Descendants().Where(x => x.Name.LocalName == "Data"))
            {
                var name = (string?)el.Attribute("Name");
                // Only Data elements with a non-empty Name count, and a repeated name keeps the
                // last value.
                if (!string.IsNullOrEmpty(name)) data[name] = el.Value.Trim();
            }
            return data.Count > 0;
        }
        catch (XmlException) { return false; }
    }

    // Bare hex with no 0x prefix parses as HEX.
    private static bool TryParseHex(string? s, out ulong v)
    {
        v = 0;
        if (string.IsNullOrEmpty(s)) return false;
        // For example, 0x28043A387 and 28043A387 parse to the same value, while a sign or spaces
        // make parsing fail.
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        return ulong.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v);
    }

    private static bool TryParseNumber(string? s, out ulong v)
    {
        v = 0;
        if (string.IsNullOrEmpty(s)) return false;
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return TryParseHex(s, out v);
        // NumberStyles.None accepts digits only, so 1234 parses as decimal, while 0x4D2 goes
        // through TryParseHex and also gives 1234.
        return ulong.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v);
    }
}

public enum CrashKind { NoReport, KnownStartupCrash, OtherCrash }
