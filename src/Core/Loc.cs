using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace ALLELIN.Core;

/// <summary>
/// Runtime language switching. The UI binds `{DynamicResource Key}`, so swapping the merged
/// dictionary re-labels everything already on screen. A missing key returns the key name itself.
/// </summary>
public static class Loc
{
    /// <summary>The languages, in the order the picker lists them.</summary>
    public static readonly (string Code, string Label)[] Languages =
    [
        ("zh-TW", "繁體中文"), ("zh-CN", "简体中文"),
        ("en", "English"), ("ja", "日本語"), ("ko", "한국어"), ("th", "ไทย"), ("vi", "Tiếng Việt"),
        ("de", "Deutsch"), ("fr", "Français"), ("es", "Español"),
        ("pt", "Português"), ("ru", "Русский"),
    ];

    /// <summary>
    /// Membership list used to reject codes the launcher does not ship.
    /// </summary>
    public static readonly string[] Codes = [.. Languages.Select(l => l.Code)];

    /// <summary>The shipped default.</summary>
    public static string Current { get; private set; } = "zh-TW";

    /// <summary>Chinese, Japanese and Korean.</summary>
    public static bool IsCjk => Current.StartsWith("zh") || Current == "ja" || Current == "ko";

    /// <summary>
    /// Tracked so a switch removes only our previous dictionary and leaves other merged ones in
    /// place.
    /// </summary>
    static ResourceDictionary? _dict;

    public static event Action? Changed;

    public static void Apply(string code)
    {
        // A code we do not ship falls back to the default.
        if (!Codes.Contains(code))
            code = "zh-TW";
        var app = Application.Current;
        var uri = new Uri("/ALLELIN;component/Lang/" + code + ".xaml", UriKind.Relative);
        var d = new ResourceDictionary { Source = uri };
        var ms = app.Resources.MergedDictionaries;
        // Remove before Add, so lookups never find two language dictionaries at once.
        if (_dict != null) ms.Remove(_dict);
        ms.Add(d);
        _dict = d;
        Current = code;
        // Fonts switch before Changed fires, so listeners see the new font and text together.
        FontKit.Apply(code);
        Changed?.Invoke();
    }

    /// <summary>Resolve by name so code-built UI can react too (one key space).</summary>
    public static string T(string key, params (string name, object? value)[] args)
    {
        // With no application, or a non-string resource, the key itself is returned.
        var s = (Application.Current?.TryFindResource(key) as string) ?? key;
        // Placeholders look like %name%; a null value becomes an empty string.
        foreach (var (name, value) in args) s = s.Replace("%" + name + "%", Convert.ToString(value));
        return s;
    }

    /// <summary>The game's own code for a language: 'pt' is written as 'pt-BR'.</summary>
    public static string ChatKey(string code) => code == "pt" ? "pt-BR" : code;

    /// <summary>Upper case in the current culture. CJK/Thai have no case — returned as-is.</summary>
    public static string Upper(string s)
        => IsCjk || Current == "th" ? s : s.ToUpper(new CultureInfo(Current));
}
