/*
 * A self-painted push button that sizes itself from measured text and icon, tracks mouse, keyboard
 * and focus state in flags, and paints from a colour triple chosen by style and state. Mouse enter
 * and leave retarget a Tween that a FrameTimer steps on each tick, so hover colours fade over 120
 * ms. Every way of activating it (mouse click, Enter, Space release, access key, accessibility
 * default action and PerformClick) ends in OnClick, which hands a non-None DialogResult to the
 * owning form first. Setters that change content size call the base OnPreferredSizeChanged so
 * AutoSize refits; purely visual setters only invalidate.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Remote.Ui;

/// <summary>
/// Self-painted, modern button with a Fluent-like state model: normal, hover, pressed, focused,
/// keyboard pressed and disabled — visually distinct states, no platform-default Win98 look.
/// Primary / Danger are true solid buttons; Secondary is a clearly bordered surface; Toolbar
/// buttons are quiet (ghost at rest) and fade in a soft tint on hover. Cancel / AcceptButton /
/// DialogResult are fully honoured (even by ShowDialog), as are access keys, keyboard activation
/// and alignment.
/// </summary>
[DefaultEvent(nameof(Click))]
[DefaultProperty(nameof(Text))]
public class UiButton : UiControlBase, IButtonControl
{
    private UiButtonStyle _style = UiButtonStyle.Primary;
    private int _cornerRadius = 10;
    /// <summary>
    /// Drawn only when no raster image is set and an icon font family is available.
    /// </summary>
    private string _iconGlyph;
    /// <summary>
    /// Measured alongside Text, and the larger width and height win, so the button never shrinks
    /// below this text when its label changes.
    /// </summary>
    private string _sizingText;
    private Image _iconImage;
    /// <summary>
    /// Target of the hover tween; true between mouse enter and leave.
    /// </summary>
    private bool _hovered;
    private bool _pressed;
    /// <summary>
    /// Set between a Space key down and its key up; either press flag selects the pressed colours.
    /// </summary>
    private bool _keyPressed;
    /// <summary>
    /// Set through NotifyDefault; a change only triggers a repaint.
    /// </summary>
    private bool _isDefault;
    private bool _compact;
    private Size _minimumContentSize;
    /// <summary>
    /// Created on the first animated hover, then reused, and disposed with the button.
    /// </summary>
    private FrameTimer _timer;
    /// <summary>
    /// Hover progress from 0 at rest to 1 fully hovered, used as the blend factor in Colors.
    /// </summary>
    private readonly Tween _hover = new(120);
    /// <summary>
    /// Cached font at 1.1 times the text size, created and freed by the button; it stays null while
    /// no icon font can be made, and the control's own Font stands in uncached.
    /// </summary>
    private Font _iconFont;

    public UiButton()
    {
        // StandardClick lets the base raise Click on mouse up; Selectable lets the button take
        // focus.
        SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
        // Rapid clicks count as separate clicks rather than a double click.
        SetStyle(ControlStyles.StandardDoubleClick, false);
        Font = Theme.BodyStrong;
        Cursor = Cursors.Hand;
        TabStop = true;
        AutoSize = true;
    }

    /// <summary>
    /// Re-exposed to the designer with true as its default to match the constructor, so designer
    /// code doesn't write it for every button.
    /// </summary>
    [Browsable(true)]
    [EditorBrowsable(EditorBrowsableState.Always)]
    [DefaultValue(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public override bool AutoSize
    {
        get => base.AutoSize;
        set => base.AutoSize = value;
    }

    /// <summary>
    /// Only colours depend on style, so a change repaints without a refit.
    /// </summary>
    [Category("Appearance"), DefaultValue(UiButtonStyle.Primary)]
    public UiButtonStyle Style
    {
        get => _style;
        set
        {
            if (_style != value)
            {
                _style = value;
                Invalidate();
            }
        }
    }

    /// <summary>
    /// Optional Segoe Fluent icon character displayed left of the text, e.g. "\uE8C8" (Copy).
    /// Reads the system icon fonts only — no bundled assets.
    /// </summary>
    [Category("Appearance"), DefaultValue(null)]
    public string IconGlyph
    {
        get => _iconGlyph;
        set
        {
            if (_iconGlyph != value)
            {
                _iconGlyph = value;
                OnPreferredSizeChanged();
            }
        }
    }

    /// <summary>
    /// Optional raster icon (Image/PNG) displayed left of the text. Takes precedence over
    /// <see cref="IconGlyph"/>. Ignored when null.
    /// </summary>
    [Category("Appearance"), DefaultValue(null)]
    public Image IconImage
    {
        get => _iconImage;
        set
        {
            // Every assignment refits, even for the same image; the button never disposes the
            // image.
            _iconImage = value;
            OnPreferredSizeChanged();
        }
    }

    [Category("Appearance"), DefaultValue(10)]
    public int CornerRadius
    {
        get => _cornerRadius;
        set
        {
            // Negative values clamp to 0 for square corners; the value is logical and scaled at
            // paint time.
            _cornerRadius = Math.Max(0, value);
            Invalidate();
        }
    }

    [Category("Layout"), DefaultValue(null)]
    public string SizingText
    {
        get => _sizingText;
        set
        {
            _sizingText = value;
            OnPreferredSizeChanged();
        }
    }

    [Category("Layout"), DefaultValue(false)]
    public bool Compact
    {
        get => _compact;
        set
        {
            // Compact uses the smaller padding and a 28-unit minimum height instead of 36.
            if (_compact != value) { _compact = value; OnPreferredSizeChanged(); }
        }
    }

    [Category("Layout"), DefaultValue(typeof(Size), "0, 0")]
    public Size MinimumContentSize
    {
        get => _minimumContentSize;
        // Logical units, scaled by Px in GetPreferredSize; a zero component adds no minimum beyond
        // the padded content size.
        set { _minimumContentSize = value; OnPreferredSizeChanged(); }
    }

    // --- IButtonControl -----------------------------------------------------------------------

    /// <summary>
    /// When a modal dialog is closed by this button, the owning form adopts this result.
    /// DialogResult is both a button property and a form property; the form's value wins.
    /// </summary>
    [Category("Behavior"), DefaultValue(DialogResult.None)]
    public DialogResult DialogResult { get; set; }

    /// <summary>
    /// Called by the form when this button becomes or stops being its default button; only a real
    /// change repaints.
    /// </summary>
    public void NotifyDefault(bool value)
    {
        if (_isDefault != value)
        {
            _isDefault = value;
            Invalidate();
        }
    }

    /// <summary>
    /// Used for Enter, Space, access keys and the accessible default action; OnClick still refuses
    /// a disabled button, whichever branch passes here.
    /// </summary>
    public void PerformClick()
    {
        if (CanSelect || (Enabled && Visible))
            OnClick(EventArgs.Empty);
    }

    protected override void OnClick(EventArgs e)
    {
        if (!Enabled) return;
        // The form's DialogResult is set before Click handlers run, so a handler can read or
        // change the value a modal dialog closes with.
        if (DialogResult != DialogResult.None)
        {
            var form = FindForm();
            if (form != null) form.DialogResult = DialogResult;
        }
        base.OnClick(e);
    }

    // --- sizing -------------------------------------------------------------------------------

    private Size IconSize()
    {
        // A raster image always takes 16 by 16 logical units; a glyph is measured in the icon font
        // but gets at least 16 units of width. With no image, no glyph or no icon font family the
        // size is empty, which also drops the icon gap.
        if (_iconImage != null) return new Size(Px(16), Px(16));
        if (!string.IsNullOrEmpty(_iconGlyph) && Theme.IconFontFamily != null)
        {
            var f = GetIconFont();
            var s = MeasureText(_iconGlyph, f);
            return new Size(Math.Max(s.Width, Px(16)), s.Height);
        }
        return Size.Empty;
    }

    private Font GetIconFont()
    {
        // Rebuilds the cached font only when the wanted size moves by more than 0.01 pt, e.g. a 9
        // pt text font asks for 9.9 pt; a null from CreateIconFont falls back to the text font,
        // which is never cached, so the shared font is never disposed here.
        float wanted = Font.SizeInPoints * 1.1f;
        if (_iconFont == null || Math.Abs(_iconFont.SizeInPoints - wanted) > 0.01f)
        {
            _iconFont?.Dispose();
            _iconFont = Theme.CreateIconFont(wanted);
        }
        return _iconFont ?? Font;
    }

    /// <summary>
    /// With Px returning its input: text 60 by 17 plus a 16-wide glyph gives gap 8, content 84
    /// wide, width 84 + 36 = 120, height 17 + 16 = 33 raised to the 36 minimum. Icon-only gives
    /// side padding 10, so 16 + 20 = 36 by 36, a square. The proposed size is ignored.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        // MeasureText measures empty text as a space, so even an icon-only button gets a full
        // text-line height.
        var textSize = MeasureText(Text, Font);
        if (!string.IsNullOrEmpty(_sizingText))
        {
            var stable = MeasureText(_sizingText, Font);
            textSize = new Size(Math.Max(textSize.Width, stable.Width),
                                Math.Max(textSize.Height, stable.Height));
        }
        var icon = IconSize();
        bool hasText = !string.IsNullOrEmpty(Text);
        int gap = icon.IsEmpty || !hasText ? 0 : Px(8);
        int contentW = (hasText ? textSize.Width : 0) + icon.Width + gap;
        int contentH = Math.Max(textSize.Height, icon.Height);
        var pad = ScaledPadding();
        // Icon-only buttons take their side padding from the top padding plus 2, making them
        // near-square instead of wide.
        if (!hasText && !icon.IsEmpty)
            pad = new Padding(pad.Top + Px(2), pad.Top, pad.Top + Px(2), pad.Bottom);
        int w = contentW + pad.Horizontal;
        int h = contentH + pad.Vertical;
        int minW = Math.Max(w, Px(_minimumContentSize.Width));
        // The height never drops below 28 (compact) or 36 logical units, nor below
        // MinimumContentSize.Height.
        h = Math.Max(h, Math.Max(Px(_minimumContentSize.Height), Px(_compact ? 28 : 36)));
        return new Size(minW, h);
    }

    private Padding ScaledPadding() => _compact
        ? new Padding(Px(10), Px(5), Px(10), Px(5))
        : new Padding(Px(18), Px(8), Px(18), Px(8));

    /// <summary>
    /// Claiming Enter and Space keeps them from the form's dialog-key handling, so Enter on a
    /// focused button clicks this button rather than the form's AcceptButton.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
    {
        if (keyData == Keys.Enter || keyData == Keys.Space)
            return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Space only shows the pressed look here; the click comes on key up. Alt and Ctrl
        // combinations are left alone.
        if (e.KeyCode == Keys.Space && !e.Alt && !e.Control)
        {
            _keyPressed = true;
            Invalidate();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Enter && !e.Alt && !e.Control)
        {
            e.Handled = true;
            PerformClick();
        }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // Clicks only when the Space press began on this button, so a Space released here after
        // being pressed elsewhere does nothing.
        if (e.KeyCode == Keys.Space && _keyPressed)
        {
            _keyPressed = false;
            Invalidate();
            PerformClick();
            e.Handled = true;
        }
    }

    protected override void OnLostFocus(EventArgs e)
    {
        // Losing focus mid-press cancels the pending Space click.
        _keyPressed = false;
        base.OnLostFocus(e);
    }

    // --- mouse / animation --------------------------------------------------------------------

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hovered = true;
        AnimateHover();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hovered = false;
        // Leaving also drops the pressed look; whether Click fires is still decided by the base
        // StandardClick handling.
        _pressed = false;
        AnimateHover();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only the left button shows the pressed state.
        if (e.Button == MouseButtons.Left)
        {
            _pressed = true;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_pressed)
        {
            _pressed = false;
            Invalidate();
        }
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        // Disabling clears all transient state and snaps hover to 0 without animation, so
        // re-enabling never shows a stale hover.
        _hovered = _pressed = _keyPressed = false;
        _hover.SetTarget(0f, false);
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        base.OnEnabledChanged(e);
    }

    private void AnimateHover()
    {
        // Animates only on a live, visible control outside the designer; otherwise the tween jumps
        // to its target. Start does nothing if the timer already runs, so quick enter and leave
        // just retarget the running tween from its current value.
        bool animate = !IsInDesigner && IsHandleCreated && Visible;
        _hover.SetTarget(_hovered && Enabled ? 1f : 0f, animate);
        if (animate)
        {
            _timer ??= new FrameTimer(15, () =>
            {
                // Each 15 ms tick steps the tween and repaints; the timer stops itself once Step
                // reports the animation finished, after one last repaint.
                if (!_hover.Step()) _timer?.Stop();
                Invalidate();
            });
            _timer.Start();
        }
        Invalidate();
    }

    // --- painting -----------------------------------------------------------------------------

    private (Color back, Color border, Color text) Colors()
    {
        // Disabled overrides everything; otherwise colours mix rest and hover values by h, and a
        // press replaces the mixed fill.
        float h = _hover.Value;
        bool pressed = _pressed || _keyPressed;
        // Toolbar buttons blend the hover tint against the parent instead of a fixed surface.
        Color shell = Theme.EffectiveBackColor(Parent);
        if (!Enabled)
        {
            return _style switch
            {
                // Solid buttons become a flat soft slate fill when disabled: clearly readable
                // (not white-on-white) but unmistakably inactive.
                UiButtonStyle.Primary or UiButtonStyle.Danger =>
                    (Color.FromArgb(217, 223, 232), Color.FromArgb(217, 223, 232), Theme.TextDisabled),
                UiButtonStyle.Secondary =>
                    (Theme.Surface, Color.FromArgb(227, 231, 238), Theme.TextDisabled),
                _ => (Color.Transparent, Color.Transparent, Theme.TextDisabled),
            };
        }
        switch (_style)
        {
            case UiButtonStyle.Primary:
            {
                // Fill and border share one colour, so OnPaint draws no separate outline for solid
                // styles.
                var back = Theme.Blend(Theme.Primary, Color.FromArgb(24, 74, 184), h);
                if (pressed) back = Theme.PrimaryDark;
                // Fluent-style: a true solid button (Microsoft-blue + white text is its
                // signature). Its own fill also paints the border, so it reads as ONE clean
                // surface — no hairline inside or outside.
                return (back, back, Theme.TextOnPrimary);
            }
            case UiButtonStyle.Danger:
            {
                var back = Theme.Blend(Theme.Danger, Color.FromArgb(168, 31, 31), h);
                if (pressed) back = Color.FromArgb(138, 26, 26);
                return (back, back, Theme.TextOnPrimary);
            }
            case UiButtonStyle.Secondary:
            {
                // Secondary keeps a distinct border that blends toward a light blue with h.
                var back = Theme.Blend(Theme.Surface, Theme.PrimaryLight, h);
                if (pressed) back = Color.FromArgb(214, 228, 252);
                var border = Theme.Blend(Theme.Border, Color.FromArgb(169, 193, 240), h);
                return (back, border, Theme.PrimaryDark);
            }
            default: // Toolbar — ghost at rest; hover fades in a soft primary tint, pressed
                     // deepens it. No border.
            {
                var tint = Theme.Blend(shell, Theme.Primary, 0.08f);
                // The tint's alpha follows h, e.g. h = 0.5 gives alpha 127, so the ghost button
                // fades in over the parent.
                var back = h > 0f ? Theme.WithAlpha(tint, (int)(255 * h)) : Color.Transparent;
                // Pressed is an opaque, stronger 16 % tint instead of the 8 % hover tint.
                if (pressed) back = Theme.Blend(shell, Theme.Primary, 0.16f);
                return (back, Color.Transparent, Theme.Primary);
            }
        }
    }

    /// <summary>
    /// Paints in order: rounded fill, border, focus cue, then icon and text centred as one group.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.HighQuality(g);
        var (back, border, fore) = Colors();
        float r = PxF(_cornerRadius);
        // The half-pixel inset with size minus 1 keeps a 1-pixel stroke inside the client area.
        var fillRect = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
        using (var path = Theme.RoundedRect(fillRect, r))
        {
            if (back.A > 0)
                using (var b = new SolidBrush(back)) g.FillPath(b, path);
            // Skipped when the border is transparent or equals the fill, as in the solid styles.
            if (border.A > 0 && border != back)
                using (var p = new Pen(border, Math.Max(1f, PxF(1f)))) g.DrawPath(p, path);
        }

        // ShowFocusCues hides the ring after mouse-only focus until keyboard navigation is used.
        if (Focused && ShowFocusCues && Enabled)
        {
            float gap = Math.Max(2f, PxF(2f));
            // Solid styles add a white outline inset by 1.5 gaps, e.g. gap 2 gives inset 3 and
            // radius 10 - 3 = 7, so the cue stays visible on the coloured fill.
            if (_style == UiButtonStyle.Primary || _style == UiButtonStyle.Danger)
            {
                Theme.DrawFocusRing(g, fillRect, r, gap);
                // inner light separator + the focus ring keep it obvious on the solid fill
                using (var inner = Theme.RoundedRect(RectangleF.Inflate(fillRect, -gap * 1.5f, -gap * 1.5f),
                       Math.Max(0, r - gap * 1.5f)))
                using (var p = new Pen(Color.White, Math.Max(1f, PxF(1f))))
                    g.DrawPath(p, inner);
            }
            else Theme.DrawFocusRing(g, fillRect, r, gap);
        }

        // content: icon + text
        var textSize = string.IsNullOrEmpty(Text) ? Size.Empty : MeasureText(Text, Font);
        var icon = IconSize();
        // Unlike GetPreferredSize, empty text gives an empty size here, so an icon-only button
        // centres the icon alone.
        int iconGap = icon.IsEmpty || textSize.IsEmpty ? 0 : Px(8);
        int total = textSize.Width + icon.Width + iconGap;
        // Centres the icon-gap-text group, e.g. width 120 and total 84 give x = 18; a group wider
        // than the button gives a negative x and the text ends in an ellipsis.
        int x = (Width - total) / 2;
        int cy = Height / 2;

        if (_iconImage != null)
        {
            var ir = new Rectangle(x, cy - icon.Height / 2, icon.Width, icon.Height);
            // A disabled image is drawn through ControlPaint's disabled rendering.
            if (Enabled) g.DrawImage(_iconImage, ir);
            else ControlPaint.DrawImageDisabled(g, _iconImage, ir.X, ir.Y, Color.Transparent);
        }
        else if (!icon.IsEmpty)
        {
            var ir = new Rectangle(x, cy - icon.Height / 2, icon.Width, icon.Height);
            TextRenderer.DrawText(g, _iconGlyph, GetIconFont(), ir, fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        if (!textSize.IsEmpty)
        {
            // The text rectangle runs to the right edge instead of the measured width, so the
            // ellipsis appears only when the button is too narrow.
            var tr = new Rectangle(x + icon.Width + iconGap, 0,
                Math.Max(0, Width - (x + icon.Width + iconGap)), Height);
            var tf = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                     TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            // HidePrefix still treats & as the access-key marker but hides its underline until
            // keyboard cues are on.
            if (!ShowKeyboardCues) tf |= TextFormatFlags.HidePrefix;
            TextRenderer.DrawText(g, Text, Font, tr, fore, tf);
        }
    }

    protected override bool ProcessMnemonic(char charCode)
    {
        // CanSelect rules out disabled or hidden buttons; the key is matched against the & letter
        // in Text.
        if (CanSelect && IsMnemonic(charCode, Text))
        {
            Focus();
            PerformClick();
            return true;
        }
        return base.ProcessMnemonic(charCode);
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new ButtonAccessible(this);

    /// <summary>
    /// Reports a push-button role to assistive tools and routes their default action to
    /// PerformClick.
    /// </summary>
    private sealed class ButtonAccessible(UiButton button) : ControlAccessibleObject(button)
    {
        public override AccessibleRole Role => AccessibleRole.PushButton;
        public override string DefaultAction => "Drücken";
        public override void DoDefaultAction() => button.PerformClick();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer?.Dispose();
            _timer = null;
            // GetIconFont stores only fonts it created, never the control's Font.
            _iconFont?.Dispose();
            _iconFont = null;
        }
        base.Dispose(disposing);
    }
}
