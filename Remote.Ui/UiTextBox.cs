/*
 * Extends the shared field with a trailing eye button that exists in both modes but is shown only
 * in `PasswordMode`. Turning `PasswordMode` on or off masks or unmasks the box and resets the eye
 * to its unrevealed state. Clicking or keyboard-activating the eye flips `PasswordVisible`, which
 * toggles masking and the eye's slashed drawing together. `TrailingWidth` reserves room only in
 * password mode, and `LayoutTrailing` centers the square eye in that area.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Remote.Ui;

/// <summary>Text field with an optional password reveal toggle.</summary>
public class UiTextBox : UiFieldBase
{
    private bool _password;
    private readonly EyeToggle _eye;

    public UiTextBox()
    {
        _eye = new EyeToggle
        {
            Visible = false,
            TabStop = true
        };
        // Each click flips visibility; the setter ignores it outside password mode.
        _eye.Click += (_, _) => PasswordVisible = !PasswordVisible;
        Controls.Add(_eye);
    }

    [Category("Behavior"), DefaultValue(false)]
    public bool PasswordMode
    {
        get => _password;
        set
        {
            // Without this guard a repeated assignment would reset `Revealed` and mask text the
            // user had revealed.
            if (_password == value) return;
            _password = value;
            _eye.Visible = value;
            _eye.Revealed = false;
            Box.UseSystemPasswordChar = value;
            // `TrailingWidth` depends on `_password`, so the layout must be redone.
            PerformLayout();
            Invalidate();
        }
    }

    /// <summary>Show the typed password in clear text while the eye is engaged.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool PasswordVisible
    {
        // Derived from the box's masking rather than stored, so it is always false outside
        // password mode.
        get => _password && !Box.UseSystemPasswordChar;
        set
        {
            // Ignored outside password mode so a plain field can never become masked.
            if (!_password) return;
            Box.UseSystemPasswordChar = !value;
            _eye.Revealed = value;
        }
    }

    [Category("Behavior"), DefaultValue(32767)]
    public int MaxLength { get => Box.MaxLength; set => Box.MaxLength = value; }

    protected override int TrailingWidth => _password ? Px(36) : 0;

    protected override void LayoutTrailing(Rectangle area)
    {
        if (!_password) return;
        // The eye is square: the smaller of the area width and the height minus 8 px, so a 36 × 40
        // area gives 32.
        int size = Math.Min(area.Width, area.Height - Px(8));
        _eye.SetBounds(area.X + (area.Width - size) / 2, area.Y + (area.Height - size) / 2,
            size, size);
    }

    /// <summary>The password visibility toggle. It is OUTSIDE the text box surface, is
    /// focusable and activatable by keyboard (Enter/Space) and reports itself as a
    /// push button to assistive technology.</summary>
    private sealed class EyeToggle : UiControlBase
    {
        private bool _revealed, _hover;

        public EyeToggle()
        {
            SetStyle(ControlStyles.Selectable, true);
            Cursor = Cursors.Hand;
            UpdateAccessibility();
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool Revealed
        {
            get => _revealed;
            set { _revealed = value; UpdateAccessibility(); Invalidate(); }
        }

        private void UpdateAccessibility()
        {
            AccessibleRole = AccessibleRole.PushButton;
            AccessibleName = _revealed ? "Passwort verbergen" : "Passwort anzeigen";
        }

        /// <summary>
        /// Marks Enter and Space as input keys so they reach `OnKeyDown` here rather than being
        /// treated as dialog keys by the form.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
            => keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode is Keys.Enter or Keys.Space)
            {
                e.Handled = true;
                // Suppressing the key press keeps Space from producing a character event after the
                // click.
                e.SuppressKeyPress = true;
                // A REAL click, so Click subscribers also run.
                OnClick(EventArgs.Empty);
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.HighQuality(g);

            // The half-pixel inset keeps the hover fill and focus ring within the control bounds.
            var r = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            if (_hover && Enabled)
            {
                using var fill = new SolidBrush(Theme.PrimaryLight);
                using var path = Theme.RoundedRect(r, PxF(6));
                g.FillPath(fill, path);
            }
            // The focus ring appears only when Windows shows keyboard cues, not after mouse
            // clicks.
            if (Focused && ShowFocusCues)
                Theme.DrawFocusRing(g, r, PxF(6), Math.Max(2f, PxF(2f)));

            Color color = !Enabled ? Theme.TextDisabled : _hover ? Theme.Primary : Theme.TextSecondary;
            DrawEye(g, new RectangleF(0, 0, Width, Height), color, PxF(1.5f), _revealed);
        }

        private static void DrawEye(Graphics g, RectangleF bounds, Color color, float stroke, bool slashed)
        {
            // The eye is 62% of the shorter side wide and 62% of that tall.
            float d = Math.Min(bounds.Width, bounds.Height) * 0.62f;
            float h = d * 0.62f;
            float cx = bounds.X + bounds.Width / 2f, cy = bounds.Y + bounds.Height / 2f;
            using var pen = new Pen(color, stroke)
            {
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            };
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                // Two Bézier curves form the upper and lower lids, meeting at the corners, with
                // control points at 0.75 of the height.
                path.AddBezier(cx - d / 2f, cy, cx - d / 4f, cy - h * 0.75f, cx + d / 4f, cy - h * 0.75f, cx + d / 2f, cy);
                path.AddBezier(cx + d / 2f, cy, cx + d / 4f, cy + h * 0.75f, cx - d / 4f, cy + h * 0.75f, cx - d / 2f, cy);
                path.CloseFigure();
                g.DrawPath(pen, path);
                // Pupil radius is 30% of the eye height.
                float p = h * 0.30f;
                using (var fill = new SolidBrush(color))
                    g.FillEllipse(fill, cx - p, cy - p, 2 * p, 2 * p);
                if (slashed)
                    g.DrawLine(pen, cx - d * 0.42f, cy + h * 0.62f, cx + d * 0.42f, cy - h * 0.62f);
            }
        }

    }
}
