/*
 * Draws 140 translucent dots drifting down and to the right across a fixed 1280×720 area. OnFrame
 * moves each particle by an amount scaled to the time since the last frame, respawns any that
 * leave the area, and calls InvalidateVisual so that OnRender redraws them all. The random source,
 * set from the seed, supplies both the first scatter and every respawn.
 */
using System; using System.Windows; using System.Windows.Media;
namespace ALLELIN.Controls;

/// Background dust: 140 particles drawn in OnRender and advanced only between Start() and Stop(),
/// so no render callback is left behind when the window closes.
public class AshParticles : FrameworkElement
{
    /// <summary>
    /// Freezing lets the two static brushes be shared by every instance.
    /// </summary>
    private static Brush Freeze(Brush b) { b.Freeze(); return b; }
    private static readonly Brush Small = Freeze(new SolidColorBrush(Color.FromArgb(140, 230, 240, 255)));
    private static readonly Brush Large = Freeze(new SolidColorBrush(Color.FromArgb(45, 230, 240, 255)));
    private readonly Random _rnd;

    public AshParticles() : this(Environment.TickCount) { }
    public AshParticles(int seed)
    {
        _rnd = new Random(seed);
        IsHitTestVisible = false;
        for (int i = 0; i < _particles.Length; i++) _particles[i] = Make(true);
    }
    /// <summary>
    /// Field initializers run before the constructor body, so this array already exists when the
    /// constructor fills it.
    /// </summary>
    private readonly Particle[] _particles = new Particle[140];
    private bool _running;
    private TimeSpan _last = TimeSpan.Zero;

    /// <summary>
    /// With init true, particles scatter over the whole height. Otherwise they start at Y = -10,
    /// just above the top. About 12% get a large radius (2 to 4.2), and the rest get 0.5 to 1.7.
    /// </summary>
    private Particle Make(bool init) => new()
    {
        X = NextUnit() * 1280, Y = init ? NextUnit() * 720 : -10, Vx = 0.1 + NextUnit() * 0.25, Vy = 0.18 + NextUnit() * 0.5,
        R = NextUnit() < 0.12 ? 2 + NextUnit() * 2.2 : 0.5 + NextUnit() * 1.2, T = NextUnit() * 6.3
    };
    private double NextUnit() => _rnd.NextDouble();

    public void Start()
    {
        if (_running) return;
        _running = true;
        CompositionTarget.Rendering += OnFrame;
    }
    public void Stop()
    {
        if (!_running) return;
        _running = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var t = ((RenderingEventArgs)e).RenderingTime;
        // dt counts 60 fps frames, so a 33.3 ms gap gives about 2. It is clamped to 0..4 so a long
        // stall doesn't make particles jump. The first frame uses 1.
        double dt = _last == TimeSpan.Zero ? 1 : Math.Clamp((t - _last).TotalMilliseconds / 16.67, 0, 4);
        _last = t;
        for (int i = 0; i < _particles.Length; i++)
        {
            // Particle is a struct, so the ref is what writes these changes back into the array.
            ref var p = ref _particles[i];
            p.T += 0.03 * dt;
            // The sine term adds a sway of ±0.25 on top of the steady drift.
            p.X += (p.Vx + Math.Sin(p.T) * 0.25) * dt;
            p.Y += p.Vy * dt;
            // The respawn X spans -256 to 1280 (1280 × 1.2 − 256), so right-drifting particles can
            // also enter from the left.
            if (p.Y > 730 || p.X > 1290) { p = Make(false); p.X = _rnd.NextDouble() * 1280 * 1.2 - 256; }
        }
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        foreach (var p in _particles)
            dc.DrawEllipse(p.R > 2 ? Large : Small, null, new Point(p.X, p.Y), p.R, p.R);
    }
    private struct Particle { public double X, Y, Vx, Vy, R, T; }
}
