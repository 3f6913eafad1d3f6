/*
 * Implements a self-sizing inline notice control and its tone enum. Height always derives from
 * width: SetBoundsCore replaces any requested height with PreferredHeightFor, which wraps the
 * optional title and the message to the text column beside the icon. Changes to text, title, font
 * or DPI run RecalcHeight, which resizes, asks the parent to lay out again and repaints. OnPaint
 * repeats the same measurement, so the painted layout matches the computed height. ShowMessage
 * moves to the UI thread before touching any state.
 */
using System.ComponentModel;
using Win = System.Windows.Forms;

namespace Remote.Ui;

/// <summary>Tone of a <see cref="UiBanner"/>.</summary>
public enum UiBannerKind
{
    /// <summary>
    /// Info is the zero value, so a new banner starts as Info, matching Kind's DefaultValue.
    /// </summary>
    Info,
    Success,
    Warning,
    Error
}

/// <summary>
/// Inline status notice: a tinted card with a tiny icon (check / ! / i / x) and a one-line-or-
/// wrapped message. Auto-sizes its height to the wrapped text (<see cref="GetPreferredSize"/> +
/// <see cref="SetBoundsCore"/>). The tone is carried by color, icon shape and words together
/// (never color alone).
/// </summary>
[DefaultProperty("Text")]
public class UiBanner : UiControlBase
{
    /// <summary>
    /// ShowMessage writes these fields directly, bypassing the property setters. The title font is
    /// derived from Font on first use and disposed when Font changes or the control is disposed.
    /// </summary>
    UiBannerKind _kind;
    string? _title;
    Font? _titleFont;
    /// <summary>
    /// Measuring and drawing share these word-wrap flags, so both break lines at the same points.
    /// </summary>
    const Win.TextFormatFlags WrapFlags = Win.TextFormatFlags.WordBreak
                                        | Win.TextFormatFlags.TextBoxControl
                                        | Win.TextFormatFlags.NoPadding;

    public UiBanner()
    {
        // A status notice is not a focus target.
        SetStyle(Win.ControlStyles.Selectable, false);
        // The banner is not selectable and is left out of the tab order; the Alert role exposes it
        // as a notice to accessibility clients.
        base.TabStop = false;
        Font = Theme.Body;
        AccessibleRole = Win.AccessibleRole.Alert;
        Width = 360;
        // Starting height is computed for the initial 360 width.
        Height = PreferredHeightFor(Width);
    }

    /// <summary>Info / Success / Warning / Error tint + icon. Default Info.</summary>
    [Category("Appearance"), DefaultValue(UiBannerKind.Info)]
    public UiBannerKind Kind { get => _kind; set { _kind = value; Invalidate(); } }

    /// <summary>Optional bold first line. Null/empty = message only.</summary>
    [Category("Appearance"), DefaultValue(null)]
    public string? Title { get => _title; set { _title = value; RecalcHeight(); } }

    /// <summary>Sets tone, message and optional title and shows the banner; safe to call from any thread.</summary>
    public void ShowMessage(UiBannerKind kind, string text, string? title = null)
    {
        // Off the UI thread the call is queued with BeginInvoke and returns at once, so the banner
        // updates later on the UI thread.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => ShowMessage(kind, text, title)));
            return;
        }
        _kind = kind;
        _title = title;
        // Setting Text raises OnTextChanged only when the text actually changes, so RecalcHeight
        // also runs explicitly, covering a new title or kind with unchanged text.
        Text = text;
        Visible = true;
        RecalcHeight();
    }

    #region Drawing and measuring

    /// <summary>Semantic accent per tone.</summary>
    public static Color ColorOf(UiBannerKind kind) => kind switch
    {
        UiBannerKind.Success => Theme.Success,
        UiBannerKind.Warning => Theme.Warning,
        UiBannerKind.Error => Theme.Danger,
        _ => Theme.Primary
    };

    /// <summary>
    /// Metrics are expression-bodied and evaluated on every read, so they follow whatever Px
    /// returns at that moment.
    /// </summary>
    int Pad => Px(12);
    int IconSize => Px(20);
    int IconGap => Px(10);
    /// <summary>
    /// A bold copy of Font, derived once with bold: true and cached.
    /// </summary>
    Font TitleFont => _titleFont ??= Theme.DeriveFont(Font, 1f, bold: true);

    /// <summary>
    /// The text column is the width minus both paddings, the icon and its gap, but never under
    /// Px(40), so measuring always gets a positive width even on a very narrow banner.
    /// </summary>
    int TextWidthFor(int width) => Math.Max(Px(40), width - 2 * Pad - IconSize - IconGap);

    (int TitleH, int MsgH) Measure(int width)
    {
        // Each part is measured at the column width with unbounded height, giving its wrapped
        // height; an empty part measures 0.
        int tw = TextWidthFor(width);
        int th = string.IsNullOrEmpty(_title)
            ? 0
            : Win.TextRenderer.MeasureText(_title!, TitleFont, new Size(tw, int.MaxValue), WrapFlags).Height;
        int mh = string.IsNullOrEmpty(Text)
            ? 0
            : Win.TextRenderer.MeasureText(Text, Font, new Size(tw, int.MaxValue), WrapFlags).Height;
        return (th, mh);
    }

    int PreferredHeightFor(int width)
    {
        var (th, mh) = Measure(width);
        // The Px(2) gap exists only when both title and message are present, matching the y
        // advance in OnPaint.
        int gap = th > 0 && mh > 0 ? Px(2) : 0;
        // Content is at least one icon tall. Taking Px(n) as n: title 17 and message 34 give 17 +
        // 2 + 34 = 53, plus 24 padding = 77; with no text, 20 + 24 = 44.
        int content = Math.Max(IconSize, th + gap + mh);
        return content + 2 * Pad;
    }

    /// <summary>
    /// The proposed size is ignored: the width stays as it is and the height follows from it.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize) => new(Width, PreferredHeightFor(Width));

    protected override void SetBoundsCore(int x, int y, int width, int height, Win.BoundsSpecified specified)
        => base.SetBoundsCore(x, y, width, PreferredHeightFor(width), specified);

    void RecalcHeight()
    {
        int want = PreferredHeightFor(Width);
        if (Height != want)
        {
            Height = want;
        }
        // The parent's layout runs even when the height is unchanged, and Invalidate repaints text
        // changes that keep the same height.
        Parent?.PerformLayout(this, nameof(Height));
        Invalidate();
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); RecalcHeight(); }
    /// <summary>
    /// Dropping the cached title font before measuring makes RecalcHeight use a bold version of the
    /// new font.
    /// </summary>
    protected override void OnFontChanged(EventArgs e) { _titleFont?.Dispose(); _titleFont = null; base.OnFontChanged(e); RecalcHeight(); }
    protected override void OnDpiChangedAfterParent(EventArgs e) { base.OnDpiChangedAfterParent(e); RecalcHeight(); }
    #endregion

    protected override void OnPaint(Win.PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.HighQuality(g);
        Color accent = ColorOf(_kind);
        Color backdrop = Theme.EffectiveBackColor(Parent);
        Color fill = Theme.Blend(Theme.Surface, accent, 0.07f);
        // When the parent's effective color is not the standard surface, the tint is mixed from
        // that color with factor 0.08 instead; the border always mixes from Surface.
        if (backdrop != Theme.Surface) fill = Theme.Blend(backdrop, accent, 0.08f);
        Color border = Theme.Blend(Theme.Surface, accent, 0.3f);
        // The half-pixel inset puts the one-pixel border on pixel centers, inside the client area.
        using (var card = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), PxF(10)))
        {
            using (var b = new SolidBrush(fill)) g.FillPath(b, card);
            using (var pen = new Pen(border, Math.Max(1f, PxF(1)))) g.DrawPath(pen, card);
        }
        var (th, mh) = Measure(Width);
        // One line's height in the first line's font. With IconSize 20, lineH 16 gives (16 − 20) /
        // 2 = −2, clamped to 0, so the icon top stays at Pad, while lineH 26 moves it down by 3.
        int lineH = Win.TextRenderer.MeasureText("Ag", string.IsNullOrEmpty(_title) ? Font : TitleFont,
            Size.Empty, Win.TextFormatFlags.NoPadding).Height;
        // Icon vertical center tracks the first text line.
        int iconY = Pad + Math.Max(0, (lineH - IconSize) / 2);
        DrawIcon(g, new RectangleF(Pad, iconY, IconSize, IconSize), _kind, accent);
        int tx = Pad + IconSize + IconGap;
        int tw = TextWidthFor(Width);
        int y = Pad;
        Color textColor = Theme.TextPrimary;
        if (th > 0)
        {
            // Title tinted toward the accent so it reads as the heading.
            Win.TextRenderer.DrawText(g, _title, TitleFont, new Rectangle(tx, y, tw, th),
                Theme.Blend(accent, Theme.TextPrimary, 0.35f), WrapFlags);
            // Same Px(2) gap as PreferredHeightFor adds between title and message.
            y += th + Px(2);
        }
        if (mh > 0) Win.TextRenderer.DrawText(g, Text, Font, new Rectangle(tx, y, tw, mh), textColor, WrapFlags);
    }

    /// <summary>White mark inside an accent disc; exclamation is triangular.</summary>
    internal static void DrawIcon(Graphics g, RectangleF r, UiBannerKind kind, Color c)
    {
        // Stroke width is 11% of the icon side, at least 1.5; at 20 px that is 2.2. Round caps and
        // joins soften the glyph ends.
        using var white = new Pen(Color.White, Math.Max(1.5f, r.Width * 0.11f)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
        using var fill = new SolidBrush(c);
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, d = r.Width;
        if (kind == UiBannerKind.Warning)
        {
            float inset = d * 0.1f;
            using var tri = new System.Drawing.Drawing2D.GraphicsPath();
            tri.AddPolygon(new[] { new PointF(cx, r.Y + inset * 1.2f), new PointF(r.Right - inset, r.Bottom - inset), new PointF(r.X + inset, r.Bottom - inset) });
            // The accent pen of width 2·inset is stroked before the fill, growing the triangle by
            // about inset on each side toward r's edges and rounding its corners.
            using (var outline = new Pen(c, inset * 2) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round }) g.DrawPath(outline, tri);
            g.FillPath(fill, tri);
            g.DrawLine(white, cx, cy - d * 0.12f, cx, cy + d * 0.12f);
            using var dot = new SolidBrush(Color.White);
            // The exclamation dot's diameter is 1.05 times the stroke width, set 0.27·d below
            // center.
            float dd = white.Width * 1.05f;
            g.FillEllipse(dot, cx - dd / 2, cy + d * 0.27f - dd / 2, dd, dd);
            return;
        }
        // Every tone except Warning draws on a full accent disc.
        g.FillEllipse(fill, r);
        switch (kind)
        {
            case UiBannerKind.Success:
                // The check runs from the left arm down to its low point just left of center, then
                // up to the upper right.
                g.DrawLines(white, new[] { new PointF(cx - d * 0.21f, cy + d * 0.01f), new PointF(cx - d * 0.05f, cy + d * 0.17f), new PointF(cx + d * 0.22f, cy - d * 0.14f) });
                break;
            case UiBannerKind.Error:
                g.DrawLine(white, cx - d * 0.16f, cy - d * 0.16f, cx + d * 0.16f, cy + d * 0.16f);
                g.DrawLine(white, cx + d * 0.16f, cy - d * 0.16f, cx - d * 0.16f, cy + d * 0.16f);
                break;
            default: // Info
                // The info stem sits below center with its dot 0.22·d above, the reverse of the
                // warning's bar-then-dot layout.
                g.DrawLine(white, cx, cy - d * 0.04f, cx, cy + d * 0.22f);
                using (var dot = new SolidBrush(Color.White))
                {
                    float dd = white.Width * 1.05f;
                    g.FillEllipse(dot, cx - dd / 2, cy - d * 0.22f - dd / 2, dd, dd);
                }
                break;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The cached title font belongs to this control, so it is disposed here.
        if (disposing) { _titleFont?.Dispose(); _titleFont = null; }
        base.Dispose(disposing);
    }
}
