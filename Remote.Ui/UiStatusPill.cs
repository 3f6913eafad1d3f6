/*
 * Renders connection state as a rounded pill whose fill and border blend the parent's background
 * with the status accent. It shows a dot, or for Busy a small spinner ring, followed by
 * single-line text. Changing the status re-evaluates the frame timer and reports a new preferred
 * size, because the Busy indicator is wider. `Set` can be called from any thread and marshals
 * itself onto the UI thread. As in `UiSpinner`, the Busy animation derives each frame from the
 * tick count and runs its timer only while shown and outside the designer.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Remote.Ui;

/// <summary>
/// Connection state as an enclosed pill with a colored dot — glanceable anywhere the app
/// lives (toolbar, status strip, connection header).
/// </summary>
[DefaultProperty(nameof(Status))]
public class UiStatusPill : UiControlBase
{
    private UiStatus _status = UiStatus.Neutral;
    private FrameTimer? _timer;
    private bool _onDark;

    public UiStatusPill()
    {
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Font = Theme.SmallStrong;
        AutoSize = true;
        AccessibleRole = AccessibleRole.Grouping;
    }

    [Category("Appearance"), DefaultValue(UiStatus.Neutral)]
    public UiStatus Status
    {
        get => _status;
        set
        {
            // Unchanged values skip the timer and layout work entirely.
            if (_status == value) return;
            _status = value;
            UpdateTimer();
            // The Busy indicator is 2 px wider, so the auto-sized width may change.
            OnPreferredSizeChanged();
        }
    }

    /// <summary>True when hosted on a dark surface (e.g. the connection screen's hero):
    /// switches the fill and the colors to bright variants.</summary>
    [Category("Appearance"), DefaultValue(false)]
    public bool OnDarkSurface
    {
        get => _onDark;
        set { _onDark = value; Invalidate(); }
    }

    /// <summary>
    /// Re-exposes `AutoSize` to the designer with a default of true, matching the constructor.
    /// </summary>
    [Browsable(true), EditorBrowsable(EditorBrowsableState.Always),
     DefaultValue(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public override bool AutoSize
    {
        get => base.AutoSize;
        set => base.AutoSize = value;
    }

    public void Set(UiStatus status, string text)
    {
        // `BeginInvoke` only posts the call, so off-thread callers return before the pill has
        // changed.
        if (InvokeRequired) { BeginInvoke(() => Set(status, text)); return; }
        Status = status;
        Text = text;
    }

    /// <summary>
    /// On dark surfaces brighter variants are used; any status not listed falls back to secondary
    /// text color.
    /// </summary>
    public static Color ColorOf(UiStatus s, bool onDark = false) => s switch
    {
        UiStatus.Ok => onDark ? Color.FromArgb(74, 222, 128) : Theme.Success,
        UiStatus.Busy => onDark ? Color.FromArgb(56, 212, 240) : Color.FromArgb(8, 131, 168),
        UiStatus.Warning => onDark ? Color.FromArgb(251, 191, 36) : Theme.Warning,
        UiStatus.Error => onDark ? Color.FromArgb(248, 113, 113) : Theme.Danger,
        _ => onDark ? Theme.DarkTextSecondary : Theme.TextSecondary
    };

    private int DotSize => Px(8);
    private int Gap => Px(7);
    private int PadX => Px(11);
    private int PadY => Px(4);

    public override Size GetPreferredSize(Size proposedSize)
    {
        Size t = MeasureText(Text, Font, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        int dot = _status == UiStatus.Busy ? DotSize + Px(2) : DotSize;
        // Width is padding on both sides plus indicator, gap and text; height is the text plus
        // vertical padding but never below 24 scaled px.
        return new Size(PadX * 2 + dot + Gap + t.Width, Math.Max(t.Height + PadY * 2, Px(24)));
    }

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

    /// <summary>Busy starts its frame timer only while shown — no repainting while hidden.</summary>
    private void UpdateTimer()
    {
        if (_status == UiStatus.Busy && Visible && IsHandleCreated && !IsInDesigner)
        {
            _timer ??= new FrameTimer(33, Invalidate); // ~30 fps
            _timer.Start();
        }
        else
            _timer?.Stop();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Theme.HighQuality(g);
        Color accent = Enabled ? ColorOf(_status, _onDark) : Theme.TextDisabled;
        Color parent = Theme.EffectiveBackColor(Parent);
        // Fill and border are fixed-ratio blends toward the accent, stronger on dark surfaces so
        // the pill stays visible there.
        Color fill = Theme.Blend(parent, accent, _onDark ? 0.18f : 0.10f);
        Color border = Theme.Blend(parent, accent, _onDark ? 0.35f : 0.22f);

        // The half-pixel inset keeps the 1 px border crisp and inside the control.
        var bounds = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
        // A radius of half the height gives fully round ends.
        using (var path = Theme.RoundedRect(bounds, bounds.Height / 2f))
        {
            using var fillBrush = new SolidBrush(fill);
            g.FillPath(fillBrush, path);
            using var borderPen = new Pen(border, Math.Max(1f, PxF(1f)));
            g.DrawPath(borderPen, path);
        }

        int ds = _status == UiStatus.Busy ? DotSize + Px(2) : DotSize;
        float x = PadX, y = (Height - ds) / 2f;
        if (_status == UiStatus.Busy)
        {
            // Inset by 0.75 px so the ring's stroke stays within the indicator square.
            UiSpinner.DrawRing(g, new RectangleF(x + 0.75f, y + 0.75f, ds - 1.5f, ds - 1.5f),
                Math.Max(1.5f, PxF(2f)), accent,
                IsInDesigner || !Enabled ? -1 : Environment.TickCount64);
        }
        else
        {
            // Soft halo extending 2 px beyond the dot on each side, drawn before the solid dot.
            using (var halo = new SolidBrush(Theme.WithAlpha(accent, 50)))
                g.FillEllipse(halo, x - Px(2), y - Px(2), ds + Px(4), ds + Px(4));
            using var dot = new SolidBrush(accent);
            g.FillEllipse(dot, x, y, ds, ds);
        }

        // Disabled wins, then dark surface; Neutral uses secondary text, other statuses tint the
        // primary text toward the accent.
        Color textColor = !Enabled ? Theme.TextDisabled :
            _onDark ? Theme.DarkTextPrimary :
            _status == UiStatus.Neutral ? Theme.TextSecondary : Theme.Blend(accent, Theme.TextPrimary, 0.25f);
        // Text spans from after the gap to the right padding, widened by 2 px and clamped at zero.
        var textBounds = new Rectangle(PadX + ds + Gap, 0,
            Math.Max(0, Width - (PadX + ds + Gap) - PadX + Px(2)), Height);
        // `NoPrefix` shows an & literally; `EndEllipsis` cuts over-long text when the pill is
        // narrower than preferred.
        TextRenderer.DrawText(g, Text, Font, textBounds, textColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.SingleLine |
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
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
