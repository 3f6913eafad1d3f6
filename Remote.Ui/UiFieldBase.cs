/*
 * The shared text field under UiIdInput and UiTextBox: a self-painted rounded field hosting a
 * borderless TextBox, Box, inset by the field padding, with an optional trailing area on the right
 * that subclasses lay out and paint. The control's Text is Box's text, and every change in the box
 * runs the control's OnTextChanged, so subclasses react there. Box's key events go through
 * OnBoxKeyDown and OnBoxKeyPress, and Enter ends in OnEnterPressed. Paddings are logical units
 * designed for DesignFontSize and grow or shrink with the actual font.
 */
using System.ComponentModel;

namespace Remote.Ui;

/// <summary>Rounded single-line text field with a placeholder, an error state and a trailing slot.</summary>
public abstract class UiFieldBase : UiControlBase
{
    private const int WM_PAINT = 0x000F;

    /// <summary>
    /// Created by its initializer, before the base constructor runs, so the Text override never
    /// meets a missing box.
    /// </summary>
    protected readonly TextBox Box = new FieldBox { BorderStyle = BorderStyle.None, BackColor = Theme.Surface };
    private string _placeholder = "";
    private bool _hasError;

    protected UiFieldBase()
    {
        Font = Theme.Body;
        Cursor = Cursors.IBeam;
        // Only the box is a tab stop, so Shift+Tab out of it never lands on the field and bounces back.
        TabStop = false;
        Box.TextChanged += (_, _) => OnTextChanged(EventArgs.Empty);
        Box.KeyDown += (_, e) => OnBoxKeyDown(e);
        Box.KeyPress += (_, e) => OnBoxKeyPress(e);
        // The border follows the box's focus, since the box, not the field, takes it.
        Box.GotFocus += (_, _) => Invalidate();
        Box.LostFocus += (_, _) => Invalidate();
        Controls.Add(Box);
        Width = 240;
        RecalcHeight();
    }

    [Category("Action")]
    public event EventHandler? EnterPressed;

    [Category("Appearance"), DefaultValue("")]
    public string Placeholder
    {
        get => _placeholder;
        set { _placeholder = value ?? ""; Box.Invalidate(); }
    }

    /// <summary>Marks the content as invalid: the border turns red until it is cleared.</summary>
    [Category("Appearance"), DefaultValue(false)]
    public bool HasError
    {
        get => _hasError;
        set { _hasError = value; Invalidate(); }
    }

    public override string Text
    {
        get => Box.Text;
        set => Box.Text = value;
    }

    /// <summary>Typing only repaints; the field keeps its size.</summary>
    protected override bool TextAffectsLayout => false;

    /// <summary>The point size the paddings below are designed for.</summary>
    protected virtual float DesignFontSize => Theme.Body.SizeInPoints;
    protected virtual int FieldPaddingX => 10;
    protected virtual int FieldPaddingY => 8;
    protected virtual int FieldRadius => 8;
    /// <summary>Pixel width kept free right of the box for the subclass's trailing content.</summary>
    protected virtual int TrailingWidth => 0;

    private float FontScale => Font.SizeInPoints / DesignFontSize;
    private int PaddingX => Px(FieldPaddingX * FontScale);
    private int PaddingY => Px(FieldPaddingY * FontScale);
    private Rectangle TrailingArea => new(Width - PaddingX - TrailingWidth, 0, TrailingWidth, Height);

    protected virtual void LayoutTrailing(Rectangle area) { }
    protected virtual void PaintTrailing(Graphics g, Rectangle area) { }

    /// <summary>Fits the height to one line of text plus the vertical padding on both sides.</summary>
    protected void RecalcHeight() => Height = Box.PreferredHeight + 2 * PaddingY;

    protected virtual void OnBoxKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        // Suppressing the key press keeps the box from beeping at a newline it cannot hold.
        e.Handled = e.SuppressKeyPress = true;
        OnEnterPressed(EventArgs.Empty);
    }

    protected virtual void OnBoxKeyPress(KeyPressEventArgs e) { }

    protected virtual void OnEnterPressed(EventArgs e) => EnterPressed?.Invoke(this, e);

    protected override void OnFontChanged(EventArgs e)
    {
        // The box takes the font through ambient inheritance in the base call, before the refit.
        base.OnFontChanged(e);
        RecalcHeight();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Box.BackColor = FillColor;
        base.OnEnabledChanged(e);
    }

    /// <summary>Focus given to the field, by code or by the form, goes on to the box.</summary>
    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Box.Focus();
    }

    /// <summary>A click on the padding puts the caret into the box.</summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Box.Focus();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        var area = TrailingArea;
        Box.SetBounds(PaddingX, (Height - Box.Height) / 2, Math.Max(0, area.X - PaddingX), Box.Height);
        LayoutTrailing(area);
    }

    private Color FillColor => Enabled ? Theme.Surface : Color.FromArgb(243, 245, 248);

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Theme.HighQuality(g);
        // Disabled wins over an error, and an error over focus.
        Color border = !Enabled ? Theme.Border : _hasError ? Theme.Danger : Box.Focused ? Theme.Primary : Theme.Border;
        float stroke = Enabled && (_hasError || Box.Focused) ? PxF(2f) : Math.Max(1f, PxF(1f));
        // Inset by half the stroke so the whole border stays inside the client area.
        var r = RectangleF.Inflate(new RectangleF(0, 0, Width, Height), -stroke / 2f, -stroke / 2f);
        using (var path = Theme.RoundedRect(r, PxF(FieldRadius)))
        {
            using (var fill = new SolidBrush(FillColor)) g.FillPath(fill, path);
            using (var pen = new Pen(border, stroke)) g.DrawPath(pen, path);
        }
        if (TrailingWidth > 0) PaintTrailing(g, TrailingArea);
    }

    /// <summary>
    /// Paints the placeholder over its own empty content after each paint, since Mono's TextBox
    /// has no cue banner.
    /// </summary>
    private sealed class FieldBox : TextBox
    {
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != WM_PAINT || TextLength > 0 || Parent is not UiFieldBase { _placeholder.Length: > 0 } owner) return;
            var align = TextAlign switch
            {
                HorizontalAlignment.Center => TextFormatFlags.HorizontalCenter,
                HorizontalAlignment.Right => TextFormatFlags.Right,
                _ => TextFormatFlags.Left
            };
            using var g = CreateGraphics();
            TextRenderer.DrawText(g, owner._placeholder, Font, ClientRectangle, Theme.TextDisabled,
                align | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        }
    }
}
