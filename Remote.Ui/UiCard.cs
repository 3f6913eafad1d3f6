/*
 * A panel that paints a rounded card body with optional shadow and outline over a backdrop in the
 * parent's colour, and keeps its real Padding equal to computed insets so docked and anchored
 * children stay inside the body and below the title. UpdateChrome recomputes those insets from
 * shadow margin, content padding and title height; it runs on construction, handle creation,
 * layout, DPI changes and the setters that move insets. OnPaintBackground draws backdrop, shadow,
 * body and outline, then OnPaint adds the title in the top inset.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Remote.Ui;

/// <summary>
/// A surface container that owns its shape and shadow: real body + frame rounded edges and a
/// soft, multi-layer drop shadow on a consistent Light Gray base. Content hosted in the card is
/// inset by <see cref="ContentPadding"/> (16px by default) so it never touches the rounded edge,
/// and the content keeps a clear gap from the shadow/rim.
/// </summary>
public class UiCard : Panel
{
    private string _title;
    private int _contentPadding = 16;
    private int _cornerRadius = 14;
    private bool _shadow = true;
    private bool _border = true;
    /// <summary>
    /// Compared by reference in ShouldSerializeTitleFont, so only an assigned other font is written
    /// by the designer.
    /// </summary>
    private Font _titleFont = Theme.Heading;

    public UiCard()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
        ForeColor = Theme.TextPrimary;
        UpdateChrome();
    }

    [Category("Appearance"), DefaultValue(null)]
    public string Title
    {
        get => _title;
        set
        {
            if (_title != value)
            {
                _title = value;
                UpdateChrome();
                Invalidate();
            }
        }
    }

    /// <summary>
    /// Font of the card's title strip (drawn in the top inset). Defaults to Heading.
    /// </summary>
    [Category("Appearance")]
    public Font TitleFont
    {
        get => _titleFont;
        set
        {
            // Null resets to the theme heading font rather than leaving the title without a font.
            _titleFont = value ?? Theme.Heading;
            UpdateChrome();
            Invalidate();
        }
    }

    private bool ShouldSerializeTitleFont() => _titleFont != Theme.Heading;
    private void ResetTitleFont() => TitleFont = Theme.Heading;

    [Category("Layout"), DefaultValue(16)]
    public int ContentPadding
    {
        get => _contentPadding;
        // Negative values clamp to 0; changing it moves the padding, which relays out the
        // children.
        set { _contentPadding = Math.Max(0, value); UpdateChrome(); }
    }

    [Category("Appearance"), DefaultValue(14)]
    public int CornerRadius
    {
        get => _cornerRadius;
        // The radius only affects painting, so no padding update is needed.
        set { _cornerRadius = Math.Max(0, value); Invalidate(); }
    }

    [Category("Appearance"), DefaultValue(true)]
    public bool ShadowVisible
    {
        get => _shadow;
        // The shadow owns the margin around the body, so toggling it changes the insets as well as
        // the picture.
        set { _shadow = value; UpdateChrome(); Invalidate(); }
    }

    [Category("Appearance"), DefaultValue(true)]
    public bool BorderVisible
    {
        get => _border;
        set { _border = value; Invalidate(); }
    }

    [Browsable(false), EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public new Padding Padding { get => base.Padding; set { } }

    /// <summary>The visible card body (excluding the shadow margin).</summary>
    [Browsable(false)]
    public Rectangle CardBounds
    {
        get
        {
            // The top gap is 2 units smaller than the sides while the height still subtracts two
            // margins, so more shadow shows below: width 300 and margin 8 give X 8, Y 6, width
            // 284, and a 10-unit gap under the body.
            int m = ShadowMargin;
            return new Rectangle(m, Math.Max(0, m - Px(2)), Math.Max(0, Width - 2 * m), Math.Max(0, Height - 2 * m));
        }
    }

    private int ShadowMargin => _shadow ? Px(8) : 0;
    private int Px(float v) => Theme.Scale(this, v);
    /// <summary>
    /// Measured title height plus 10 logical units of spacing; zero without a title.
    /// </summary>
    private int TitleHeight => string.IsNullOrEmpty(_title)
        ? 0 : TextRenderer.MeasureText(_title, _titleFont, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height + Px(10);

    /// <summary>
    /// Worked with margin 8, padding 16 and no title: left 24, top 6 + 16 = 22, right 24, bottom 8
    /// + 16 + 2 = 26, which puts content exactly 16 units inside every edge of the body.
    /// </summary>
    private Padding ComputePadding()
    {
        int m = ShadowMargin;
        // CardBounds.Y = max(0, m - 2px): the top inset measures from the card edge.
        int contentInset = Px(_contentPadding);
        int top = Math.Max(0, m - Px(2)) + contentInset + TitleHeight;
        return new Padding(m + contentInset, top, m + contentInset, m + contentInset + Px(2));
    }

    private void UpdateChrome()
    {
        var p = ComputePadding();
        // Assigning only on change avoids needless relayouts, since OnLayout itself calls back
        // here.
        if (base.Padding != p) base.Padding = p;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        // Insets are refreshed before the base layout positions docked and anchored children.
        UpdateChrome();
        base.OnLayout(levent);
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        UpdateChrome();
        Invalidate();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        UpdateChrome();
    }

    protected override void OnParentBackColorChanged(EventArgs e)
    {
        base.OnParentBackColorChanged(e);
        // The backdrop is painted in the parent's colour, so a parent colour change needs a
        // repaint.
        Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Fill the whole backdrop in the effective parent color first. This explicit, per-paint
        // fill is what wipes away whatever the window erase left behind at the corners (on
        // Win11 DWM / VM adapters that leaves the grey backdrop background color).
        using (var backdrop = new SolidBrush(Theme.EffectiveBackColor(Parent)))
            g.FillRectangle(backdrop, ClientRectangle);

        var body = CardBounds;
        // A card too small to have a body keeps only the backdrop.
        if (body.Width <= 0 || body.Height <= 0) return;
        float radius = Theme.ScaleF(this, _cornerRadius);
        Theme.HighQuality(g);
        // The shadow is drawn before the body so the body fill covers its inner part.
        if (_shadow) Theme.DrawShadow(g, body, radius, ShadowMargin, 16);
        using (var path = Theme.RoundedRect(new RectangleF(body.X + 0.5f, body.Y + 0.5f,
                   body.Width - 1f, body.Height - 1f), radius))
        {
            using (var fill = new SolidBrush(BackColor))
                g.FillPath(fill, path);
            if (_border)
            {
                // Faint 1px light-gray outline.
                using var border = new Pen(Color.FromArgb(226, 231, 239), Math.Max(1f, Theme.ScaleF(this, 1f)));
                g.DrawPath(border, path);
            }
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (string.IsNullOrEmpty(_title)) return;
        var r = CardBounds;
        int inset = Px(_contentPadding);
        // The title sits at the body's inset corner with the height counted into the top padding,
        // so content begins just below it.
        var titleRect = new Rectangle(r.X + inset, r.Y + inset,
            Math.Max(0, r.Width - 2 * inset), TitleHeight);
        TextRenderer.DrawText(e.Graphics, _title, _titleFont, titleRect,
            Enabled ? Theme.TextPrimary : Theme.TextDisabled,
            TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }
}
