/*
 * Builds WPF font fallback chains from fonts embedded under the Fonts resource folder, chosen by
 * language, role and weight. Lists orders the family names: the role's primary face, then for the
 * "Disp" role a sans face of similar weight, then CJK faces in a language-specific order, with the
 * Thai face placed before the CJK faces only for "th". Get turns that list into one FontFamily
 * spec and caches it per combination. InstallDefaults sets the default FontFamily for common
 * control types, and Apply publishes one family per weight into application resources for a chosen
 * language.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ALLELIN.Core
{
    public static class FontKit
    {
        public const string BaseUri = "pack://application:,,,/ALLELIN;component/Fonts/";
        /// <summary>
        /// Keyed by "lang|role|weight", so each combination builds its FontFamily once.
        /// </summary>
        private static readonly Dictionary<string, FontFamily> Cache = new Dictionary<string, FontFamily>();

        public static readonly int[] SansWeights = { 400, 500, 600, 700 };
        public static readonly int[] DispWeights = { 300, 400, 500, 600, 700 };

        static FontKit()
        {
            var _ = PackUriHelper.UriSchemePack;
        }

        private static string[] CjkOrder(string lang)
        {
            switch (lang)
            {
                // The language's own CJK face comes first, so characters shared across these
                // scripts render with that face. Any other language uses the TC-first order.
                case "zh-CN": return new[] { "Noto Sans SC", "Noto Sans TC", "Noto Sans JP", "Noto Sans KR" };
                case "ja":    return new[] { "Noto Sans JP", "Noto Sans TC", "Noto Sans SC", "Noto Sans KR" };
                case "ko":    return new[] { "Noto Sans KR", "Noto Sans TC", "Noto Sans SC", "Noto Sans JP" };
                default:      return new[] { "Noto Sans TC", "Noto Sans SC", "Noto Sans JP", "Noto Sans KR" };
            }
        }

        private static string CjkAt(string fam, int w)
        {
            // Only TC and SC switch to a Medium face, and only for weights 500 to 699. For
            // example, 600 with SC gives "Noto Sans SC Medium", while 600 with JP stays "Noto Sans
            // JP".
            if (w >= 500 && w < 700 && (fam == "Noto Sans TC" || fam == "Noto Sans SC"))
                return fam + " Medium";
            return fam;
        }

        public static IEnumerable<string> Lists(string lang, string role, int weight)
        {
            var list = new List<string>();

            // Weights without a named face, such as 400 and 700, fall through to the base family
            // name. Any role other than "Disp" is treated as sans.
            if (role == "Disp")
                list.Add(weight == 300 ? "Oswald Light"
                    : weight == 500 ? "Oswald Medium"
                    : weight == 600 ? "Oswald SemiBold"
                    : "Oswald");
            else
                list.Add(weight == 500 ? "Noto Sans Medium"
                    : weight == 600 ? "Noto Sans SemiBold"
                    : "Noto Sans");

            // The second entry for "Disp" is a sans face matched to the weight, covering glyphs
            // the display face does not have.
            if (role == "Disp")
                list.Add(weight == 700 ? "Noto Sans"
                    : weight == 600 ? "Noto Sans SemiBold"
                    : weight == 500 ? "Noto Sans Medium"
                    : "Noto Sans");

            var cjk = new List<string>();
            foreach (string f in CjkOrder(lang)) cjk.Add(CjkAt(f, weight));

            if (lang == "th")
            {
                list.Add("Noto Sans Thai");
                list.AddRange(cjk);
            }
            else
            {
                list.AddRange(cjk);
                list.Add("Noto Sans Thai");
            }
            return list;
        }

        public static FontFamily Get(string lang, string role, int weight)
        {
            string key = lang + "|" + role + "|" + weight;
            FontFamily ff;
            if (Cache.TryGetValue(key, out ff)) return ff;

            // Each name becomes "./#Name", resolved against BaseUri. For example, Get("ja",
            // "Sans", 600) yields "./#Noto Sans SemiBold, ./#Noto Sans JP, ./#Noto Sans TC Medium,
            // ./#Noto Sans SC Medium, ./#Noto Sans KR, ./#Noto Sans Thai".
            string spec = string.Join(", ", Lists(lang, role, weight)
                .Select(n => "./#" + n));
            ff = new FontFamily(new Uri(BaseUri), spec);
            Cache[key] = ff;
            return ff;
        }

        public static void InstallDefaults()
        {
            // Startup defaults use the zh-TW regular sans chain.
            FontFamily ff = Get("zh-TW", "Sans", 400);
            var types = new Type[] {
                typeof(Window), typeof(UserControl), typeof(ContentControl),
                typeof(ItemsControl), typeof(ToolTip), typeof(ContextMenu),
                typeof(TextBoxBase), typeof(Page)
            };
            foreach (var t in types)
            {
                try
                {
                    // OverrideMetadata throws ArgumentException when this type already has
                    // overridden metadata, so ignoring it makes repeated calls harmless. The
                    // Inherits flag passes the font down to child elements.
                    Control.FontFamilyProperty.OverrideMetadata(t,
                        new FrameworkPropertyMetadata(ff,
                            FrameworkPropertyMetadataOptions.Inherits));
                }
                catch (ArgumentException) { }
            }
            try
            {
                // TextBlock is not a Control, so its font default is overridden separately.
                // AffectsMeasure makes a font change re-measure the text.
                TextBlock.FontFamilyProperty.OverrideMetadata(typeof(TextBlock),
                    new FrameworkPropertyMetadata(ff,
                        FrameworkPropertyMetadataOptions.Inherits
                        | FrameworkPropertyMetadataOptions.AffectsMeasure));
            }
            catch (ArgumentException) { }
        }

        public static void Apply(string lang)
        {
            var res = System.Windows.Application.Current.Resources;
            // Writes keys such as "F.Sans.600" and "F.Disp.300", replacing any earlier entries
            // when the language changes. This requires a running Application.
            foreach (int w in SansWeights) res["F.Sans." + w] = Get(lang, "Sans", w);
            foreach (int w in DispWeights) res["F.Disp." + w] = Get(lang, "Disp", w);
        }
    }
}
