using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace ALLELIN.Core;

/// <summary>
/// One announcement: a dated heading, a markdown body and an optional picture.
/// </summary>
public sealed class NewsItem
{
    public int Id { get; set; }
    public string Date { get; set; } = "";
    /// <summary>
    /// Any tag other than update or event shows the notice label.
    /// </summary>
    public string Tag { get; set; } = "notice";
    public string? Version { get; set; }
    public Dictionary<string, string> Title { get; set; } = new();
    public Dictionary<string, string> Body { get; set; } = new();
    /// <summary>Picture, relative to the feed file.</summary>
    public string? Image { get; set; }
    /// <summary>Optional artwork.</summary>
    public string? Hero { get; set; }

    /// <summary>Resource key of the tag's label.</summary>
    public string TagKey => Tag switch
    {
        "update" => "tagUpdate",
        "event" => "tagEvent",
        _ => "tagNotice",
    };

    /// <summary>"yyyy-MM-dd" shown as "MM.dd"; a shorter date as written.</summary>
    public string ShortDate => Date.Length < 10 ? Date : Date.Substring(5).Replace('-', '.');

    /// <summary>The body in one language, falling back to English.</summary>
    public string BodyFor(string lang) => Pick(Body, lang);
    /// <summary>The title in one language, falling back to English.</summary>
    public string TitleFor(string lang) => Pick(Title, lang);

    /// <summary>The opening paragraph of the body: everything up to the first blank line, and
    /// only when that paragraph is plain prose — a body that opens with a heading or a `- `
    /// list has no summary, so it is empty.</summary>
    public string SummaryFor(string lang)
    {
        // Carriage returns are removed first so CRLF bodies split on a blank line too.
        var body = (BodyFor(lang) ?? "").Replace("\r", "");
        var i = body.IndexOf("\n\n", StringComparison.Ordinal);
        var first = (i < 0 ? body : body[..i]).Trim();
        if (first.StartsWith("## ", StringComparison.Ordinal) || first.StartsWith("- ", StringComparison.Ordinal))
            return "";
        // Single line breaks inside the paragraph become spaces for the one-line card.
        return first.Replace('\n', ' ');
    }

    static string Pick(Dictionary<string, string>? d, string lang)
        => d is null ? "" : d.TryGetValue(lang, out var v) && !string.IsNullOrWhiteSpace(v)
            ? v : d.TryGetValue("en", out var en) ? en : "";

    /// <summary>Decoded picture (frozen = cross-thread safe); null = the style's own placeholder.</summary>
    public BitmapSource? Bitmap;
    /// <summary>Decoded artwork.</summary>
    public BitmapSource? HeroBitmap;
}

/// <summary>
/// Announcements, read from <c>allelin-news.json</c> beside the launcher. A missing file yields
/// an empty list. Images resolve against the file's folder and must stay inside the
/// launcher's own folder.
/// </summary>
public static class News
{
    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "allelin-news.json");

    /// <summary>The feed, or empty when there is no file.</summary>
    public static List<NewsItem> Load()
    {
        if (!File.Exists(FilePath)) return new List<NewsItem>();
        var json = File.ReadAllText(FilePath);
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };
        // A literal null in the file gives an empty list rather than an exception.
        var items = JsonSerializer.Deserialize<NewsFile>(json, options)?.Items ?? new List<NewsItem>();
        foreach (var item in items)
        {
            item.Bitmap = LoadImage(item.Image);
            item.HeroBitmap = LoadImage(item.Hero);
        }
        return items;
    }

    /// <summary>Decode a picture, or null (missing file / bad path / decode error).</summary>
    static BitmapSource? LoadImage(string? rel)
    {
        if (string.IsNullOrWhiteSpace(rel)) return null;
        try
        {
            var path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(FilePath)!, rel));
            var root = Path.GetFullPath(AppContext.BaseDirectory);
            // The full path is compared to the launcher folder, so a "..\\" in the feed cannot
            // reach files outside it.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return null;
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // OnLoad reads the whole file now, so the file is not kept open after decoding.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.UriSource = new Uri(path);
            bmp.EndInit();
            // Frozen so the bitmap can be handed to the UI thread after loading elsewhere.
            bmp.Freeze();
            return bmp;
        }
        catch (Exception ex)
        {
            // Logged, because the card falls back silently.
            Log.Warn("news image " + rel + ": " + ex.Message);
            return null;
        }
    }

    sealed class NewsFile
    {
        public List<NewsItem> Items { get; set; } = new();
    }
}
