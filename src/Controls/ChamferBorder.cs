/*
 * Clips a Border to a rectangle whose top-left and bottom-right corners are cut diagonally by Cut.
 * The clip is rebuilt when Cut changes or the element is resized.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Media;
namespace ALLELIN.Controls;

/// The beveled edge is a path clip, recomputed when the size or Cut changes.
public class ChamferBorder : Border
{
    public static readonly DependencyProperty CutProperty = DependencyProperty.Register(nameof(Cut), typeof(double), typeof(ChamferBorder),
        new FrameworkPropertyMetadata(12.0, (d, _) => ((ChamferBorder)d).UpdateClip()));
    public double Cut { get => (double)GetValue(CutProperty); set => SetValue(CutProperty, value); }

    /// <summary>
    /// The figure starts at (c,0) and runs clockwise to (w,0), (w,h−c), (w−c,h), (0,h) and (0,c),
    /// then closes. For example, with w=100, h=40, c=12, the bottom-right bevel runs from (100,28)
    /// to (88,40).
    /// </summary>
    public static Geometry Shape(double w, double h, double c)
    {
        var g = new StreamGeometry();
        using (var x = g.Open())
        {
            x.BeginFigure(new Point(c, 0), true, true);
            x.PolyLineTo(new[] { new Point(w, 0), new Point(w, h - c), new Point(w - c, h), new Point(0, h), new Point(0, c) }, true, false);
        }
        g.Freeze();
        return g;
    }
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        UpdateClip();
    }
    private void UpdateClip()
    {
        // Before layout, or at zero size, there is nothing to clip.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        // A Cut of zero or less removes the clip.
        Clip = Cut > 0 ? Shape(ActualWidth, ActualHeight, Cut) : null;
    }
}
