using System.Globalization; using System.Windows; using System.Windows.Documents; using System.Windows.Media; using ALLELIN.Core;
namespace ALLELIN.Controls;

/// One line of letter-spaced text. Each text element is its own FormattedText, so font fallback
/// still works per letter; the pen advances by its width plus Spacing × FontSize.
public class SpacedText : FrameworkElement
{
    private const FrameworkPropertyMetadataOptions Layout = FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender;
    private static DependencyProperty Reg<T>(string name, T def, FrameworkPropertyMetadataOptions o = Layout)
        => DependencyProperty.Register(name, typeof(T), typeof(SpacedText), new FrameworkPropertyMetadata(def, o));

    public static readonly DependencyProperty TextProperty = Reg(nameof(Text), "");
    public static readonly DependencyProperty SpacingProperty = Reg(nameof(Spacing), 0.0);
    public static readonly DependencyProperty UppercaseProperty = Reg(nameof(Uppercase), false);
    public static readonly DependencyProperty TrimProperty = Reg(nameof(Trim), false);
    public static readonly DependencyProperty ShadowBrushProperty = Reg<Brush?>(nameof(ShadowBrush), null, FrameworkPropertyMetadataOptions.AffectsRender);
    // TextElement's own metadata already inherits and affects measure/render; the family is read
    // straight from TextElement.FontFamilyProperty, which views set by resource reference.
    public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(typeof(SpacedText));
    public static readonly DependencyProperty FontWeightProperty = TextElement.FontWeightProperty.AddOwner(typeof(SpacedText));
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(typeof(SpacedText));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    public bool Uppercase { get => (bool)GetValue(UppercaseProperty); set => SetValue(UppercaseProperty, value); }
    public bool Trim { get => (bool)GetValue(TrimProperty); set => SetValue(TrimProperty, value); }
    public Brush? ShadowBrush { get => (Brush?)GetValue(ShadowBrushProperty); set => SetValue(ShadowBrushProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public FontWeight FontWeight { get => (FontWeight)GetValue(FontWeightProperty); set => SetValue(FontWeightProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    private FormattedText Make(string s) => new(s, CultureInfo.GetCultureInfo(Loc.Current), FlowDirection.LeftToRight,
        new Typeface((FontFamily)GetValue(TextElement.FontFamilyProperty), FontStyles.Normal, FontWeight, FontStretches.Normal),
        FontSize, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// Lays the line out from scratch each time. Nothing is cached, so Loc.Upper always sees the
    /// language of the moment: a DynamicResource text changes before Loc.Current does.
    private List<(FormattedText F, double X)> Lay(double room, out Size size, out double baseline)
    {
        var s = Text ?? "";
        if (Uppercase) s = Loc.Upper(s);
        var gap = Spacing * FontSize;
        var cells = new List<(FormattedText F, double X)>();
        double x = 0;
        for (var e = StringInfo.GetTextElementEnumerator(s); e.MoveNext();)
        {
            var f = Make(e.GetTextElement());
            cells.Add((f, x));
            x += f.WidthIncludingTrailingWhitespace + gap;
        }
        var w = Math.Max(0, x - gap);
        if (Trim && w > room)
        {
            // The ellipsis takes the place of the last letters, as many as it needs to fit.
            var dots = Make("…");
            int n = cells.Count;
            do n--; while (n > 0 && cells[n].X + dots.Width > room);
            var at = cells[n].X;
            cells.RemoveRange(n, cells.Count - n);
            cells.Add((dots, at));
            w = at + dots.Width;
        }
        // Fallback fonts differ in ascent, so letters share one baseline rather than one top.
        baseline = cells.Count == 0 ? 0 : cells.Max(c => c.F.Baseline);
        var b = baseline;
        size = new Size(w, cells.Count == 0 ? 0 : cells.Max(c => b - c.F.Baseline + c.F.Height));
        return cells;
    }

    protected override Size MeasureOverride(Size available)
    {
        Lay(available.Width, out var size, out _);
        return Trim ? new Size(Math.Min(size.Width, available.Width), size.Height) : size;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var cells = Lay(RenderSize.Width, out _, out var b);
        if (ShadowBrush != null)
        {
            // Faint copies offset around a point 2 px below add up to a soft edge.
            var sb = ShadowBrush.CloneCurrentValue();
            sb.Opacity *= 0.35;
            foreach (var c in cells)
            {
                c.F.SetForegroundBrush(sb);
                foreach (var (dx, dy) in new[] { (0, 1), (-1, 2), (0, 2), (1, 2), (0, 3) })
                    dc.DrawText(c.F, new Point(c.X + dx, b - c.F.Baseline + dy));
                c.F.SetForegroundBrush(Foreground);
            }
        }
        foreach (var c in cells) dc.DrawText(c.F, new Point(c.X, b - c.F.Baseline));
    }
}
