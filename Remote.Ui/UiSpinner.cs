/*
 * Draws an indeterminate ring: a faint full track plus a rounded arc whose angle and length come
 * from the system tick count at paint time, so no frame state is stored. A lazily created
 * `FrameTimer` invalidates the control about every 33 ms. `UpdateTimer` runs on every relevant
 * state change and keeps the timer going only while the spinner is running, enabled, visible, has
 * a handle and is outside the designer. `DrawRing` is static so the status pill reuses it for its
 * busy indicator.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace Remote.Ui;

/// <summary>
/// Indeterminate progress indicator for a status pill, hub icon, or whole wait surface.
/// The arc rotates continuously while its sweep breathes between 60 and 250 degrees.
/// </summary>
public class UiSpinner : UiControlBase
{
    private FrameTimer? _timer;
    /// <summary>
    /// Defaults to true, so a new spinner animates as soon as it is shown.
    /// </summary>
    private bool _running = true;
    private Color _color = Theme.Primary;
    private float _thickness = 2.5f;

    public UiSpinner()
    {
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Size = new Size(20, 20);
        AccessibleRole = AccessibleRole.ProgressBar;
        AccessibleName = "Wird geladen";
    }

    [Category("Behavior"), DefaultValue(true)]
    public bool Running
    {
        get => _running;
        set { _running = value; UpdateTimer(); Invalidate(); }
    }

    [Category("Appearance")]
    public Color RingColor
    {
        get => _color;
        set { _color = value; Invalidate(); }
    }

    /// <summary>
    /// Designer pair: `RingColor` is serialized only when it differs from `Theme.Primary`, and
    /// Reset restores that color.
    /// </summary>
    private bool ShouldSerializeRingColor() => _color != Theme.Primary;
    private void ResetRingColor() => RingColor = Theme.Primary;

    [Category("Appearance"), DefaultValue(2.5f)]
    public float Thickness
    {
        get => _thickness;
        // Clamped to at least 1 so the ring never vanishes.
        set { _thickness = Math.Max(1f, value); Invalidate(); }
    }

    protected override Size DefaultSize { get; } = new(20, 20);

    public override Size GetPreferredSize(Size proposedSize)
        => new(Px(20), Px(20));

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        UpdateTimer();
    }

    /// <summary>
    /// A control without a handle has nothing to repaint; OnHandleCreated starts the timer again.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e)
    {
        _timer?.Stop();
        base.OnHandleDestroyed(e);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        UpdateTimer();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        UpdateTimer();
    }

    /// <summary>
    /// Keeps the timer in step when an ancestor is shown or hidden, since `Visible` also depends on
    /// the parents.
    /// </summary>
    protected override void OnParentVisibleChanged(EventArgs e)
    {
        base.OnParentVisibleChanged(e);
        UpdateTimer();
    }

    private void UpdateTimer()
    {
        if (_running && Enabled && Visible && IsHandleCreated && !IsInDesigner)
        {
            // Created once and reused; every later call only starts or stops it.
            _timer ??= new FrameTimer(33, Invalidate);
            _timer.Start();
        }
        else
            _timer?.Stop();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Theme.HighQuality(g);
        float sw = PxF(_thickness);
        // The pen is centered on the ellipse edge, so the stroke width and one extra pixel are
        // subtracted to keep the ring inside the control; at 20 px and 2.5 px that gives 16.5.
        float size = Math.Min(Width, Height) - sw - 1;
        var r = new RectangleF((Width - size) / 2f, (Height - size) / 2f, size, size);
        // Passing -1 when stopped or disabled draws only the static track.
        DrawRing(g, r, sw, Enabled ? _color : Theme.TextDisabled,
            _running && Enabled ? Environment.TickCount64 : -1);
    }

    internal static void DrawRing(Graphics g, RectangleF r, float thickness, Color color, long tick)
    {
        using (var track = new Pen(Theme.WithAlpha(color, 45), thickness))
            g.DrawEllipse(track, r);
        if (tick < 0) return;

        // One full turn per 1000 ms: a tick remainder of 250 gives 90°.
        float spin = tick % 1000 / 1000f * 360f;
        float phase = tick % 1600 / 1600f;
        const float min = 60f, max = 250f;
        // Cosine easing over 1600 ms: phase 0 gives 60°, phase 0.5 (800 ms) gives 250°, then it
        // shrinks back.
        float sweep = min + (max - min) *
            (0.5f - 0.5f * MathF.Cos(phase * MathF.PI * 2f));
        using var arc = new Pen(color, thickness)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round
        };
        g.DrawArc(arc, r, spin, sweep);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer?.Dispose();
            _timer = null;
        }
        base.Dispose(disposing);
    }
}
