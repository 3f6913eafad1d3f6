/*
 * Keeps the partner code as at most nine digits shown in groups of three, whatever is typed,
 * pasted or assigned. Every text change is reformatted in place, with `_formatting` guarding
 * against the nested change event, and `DigitsChanged` fires only when the digit string itself
 * differs. Key handlers filter input before it reaches the box: non-digits are swallowed, a tenth
 * digit is refused and Backspace/Delete step over group spaces. Enter raises `Submitted` only for
 * a complete code, and the trailing area then paints a check disc.
 */
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Remote.Ui;

/// <summary>
/// Exactly nine digits — the heart of the remote control: you read a code
/// aloud and want it to land correctly. The text is Format(Digits) while typing and
/// pasting, so the partner code stays readable in groups of three.
/// </summary>
[DefaultEvent("Submitted")]
public class UiIdInput : UiFieldBase
{
    public const int IdLength = 9;

    /// <summary>
    /// Set only while `Reformat` writes `Box.Text`, so the nested `OnTextChanged` returns at once
    /// instead of reformatting again.
    /// </summary>
    private bool _formatting;
    /// <summary>
    /// Last digit string reported; compared so `DigitsChanged` fires once per real change, not for
    /// spacing-only rewrites.
    /// </summary>
    private string _lastDigits = "";

    public UiIdInput()
    {
        Font = Theme.IdInput;
        Box.TextAlign = HorizontalAlignment.Center;
        Box.ShortcutsEnabled = true;
        Placeholder = "000 000 000";
        Box.AccessibleName = "Partner-ID";
        RecalcHeight();
    }

    [Category("Data"), DefaultValue("")]
    public string Digits
    {
        get => ExtractDigits(Box.Text);
        // Assigned text is stripped and regrouped, so "123-456-7890" is stored as "123 456 789";
        // null becomes empty.
        set => Box.Text = Format(ExtractDigits(value ?? ""));
    }

    [Browsable(false)]
    public bool IsComplete => Digits.Length == IdLength;

    [Category("Action")]
    public event EventHandler? Submitted;

    [Category("Property Changed")]
    public event EventHandler? DigitsChanged;

    /// <summary>
    /// Inserts a space before every third digit after the first: "1234567" gives "123 456 7". It
    /// neither filters nor truncates, so callers pass `ExtractDigits` output.
    /// </summary>
    public static string Format(string digits)
    {
        var sb = new StringBuilder(digits.Length + 2);
        for (int i = 0; i < digits.Length; i++)
        {
            if (i > 0 && i % 3 == 0) sb.Append(' ');
            sb.Append(digits[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keeps only ASCII 0-9 in order, stopping at nine; text with no digits yields an empty string.
    /// </summary>
    public static string ExtractDigits(string text)
    {
        var sb = new StringBuilder(IdLength);
        foreach (char c in text)
            if (c is >= '0' and <= '9')
            {
                sb.Append(c);
                if (sb.Length == IdLength) break;
            }
        return sb.ToString();
    }

    protected override float DesignFontSize => 20f;
    protected override int FieldPaddingY => 12;
    protected override int FieldPaddingX => 14;
    protected override int FieldRadius => 10;
    protected override int TrailingWidth => Px(30);

    protected override void OnTextChanged(EventArgs e)
    {
        if (_formatting) return;
        Reformat();
        // Runs after `Reformat`, so `TextChanged` subscribers already see the grouped text.
        base.OnTextChanged(e);
        string d = Digits;
        if (d != _lastDigits)
        {
            _lastDigits = d;
            DigitsChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();                     // the check marker may appear/disappear
        }
    }

    /// <summary>Reformat the display so that it always stays groups of three, even when
    /// inserting/deleting in the middle or pasting in unformatted chunks; the caret
    /// stays right after the same number of digits as before.</summary>
    private void Reformat()
    {
        string before = Box.Text;
        int caret = Math.Min(Box.SelectionStart, before.Length);
        // Counts digits rather than characters, because inserted or removed spaces shift
        // positions; for "123 4|56" the caret is 5 and 4 digits precede it.
        int digitsBeforeCaret = 0;
        for (int i = 0; i < caret; i++)
            if (before[i] is >= '0' and <= '9') digitsBeforeCaret++;

        string formatted = Format(ExtractDigits(before));
        // Leaving already formatted text untouched avoids another `TextChanged` and keeps the
        // caret where the box put it.
        if (formatted == before) return;
        _formatting = true;
        try
        {
            Box.Text = formatted;
            // Example: typing 7 at the end of "123 456" gives "123 4567" with 7 digits before the
            // caret; that becomes "123 456 7" with the caret at 9.
            Box.SelectionStart = CaretAfterDigits(formatted, Math.Min(digitsBeforeCaret, IdLength));
        }
        finally { _formatting = false; }
    }

    /// <summary>
    /// Returns the index just after the n-th digit, skipping spaces; n of 0 gives 0, and an n
    /// beyond the available digits gives the end.
    /// </summary>
    private static int CaretAfterDigits(string formatted, int n)
    {
        if (n <= 0) return 0;
        int seen = 0;
        for (int i = 0; i < formatted.Length; i++)
        {
            if (formatted[i] == ' ') continue;
            if (++seen == n) return i + 1;
        }
        return formatted.Length;
    }

    protected override void OnBoxKeyDown(KeyEventArgs e)
    {
        // Without this step, Backspace just after a group space would remove only the space,
        // `Reformat` would restore it, and the key would seem dead.
        if (e.KeyCode == Keys.Back && Box.SelectionLength == 0 && Box.SelectionStart > 0
            && Box.Text[Box.SelectionStart - 1] == ' ')
            Box.SelectionStart--;                 // skip the group space going backwards
        else if (e.KeyCode == Keys.Delete && Box.SelectionLength == 0
            && Box.SelectionStart < Box.TextLength && Box.Text[Box.SelectionStart] == ' ')
            Box.SelectionStart++;                 // skip the group space forwards
        base.OnBoxKeyDown(e);
    }

    protected override void OnBoxKeyPress(KeyPressEventArgs e)
    {
        // Control characters pass through; their edits are regrouped afterwards by
        // `OnTextChanged`.
        if (char.IsControl(e.KeyChar)) return;    // backspace etc. through the Reformat
        if (e.KeyChar is >= '0' and <= '9')
        {
            // With a selection, the digit replaces selected text, so it is allowed; pasted text
            // skips this check and is trimmed to nine by `ExtractDigits`.
            if (Digits.Length >= IdLength && Box.SelectionLength == 0)
                e.Handled = true;                 // block after the ninth digit (no selection to replace)
            return;
        }
        e.Handled = true;                         // letters, punctuation: do not type at all
    }

    protected override void OnEnterPressed(EventArgs e)
    {
        base.OnEnterPressed(e);                   // still raise the plain EnterPressed
        if (IsComplete) Submitted?.Invoke(this, EventArgs.Empty);
    }

    protected override void PaintTrailing(Graphics g, Rectangle area)
    {
        if (!IsComplete || HasError) return;
        // Success mark: a filled disc with a small checkmark.
        float d = Math.Min(area.Width, area.Height) * 0.62f;
        float cx = area.X + area.Width / 2f, cy = area.Y + area.Height / 2f;
        var disc = new RectangleF(cx - d / 2, cy - d / 2, d, d);
        using (var bg = new SolidBrush(Enabled ? Theme.Success : Theme.TextDisabled))
            g.FillEllipse(bg, disc);
        using var tick = new Pen(Color.White, Math.Max(1.5f, d * 0.11f))
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        };
        // The three points form the tick, scaled by the disc size so it grows with DPI.
        g.DrawLines(tick, [
            new PointF(cx - d * 0.22f, cy + d * 0.01f),
            new PointF(cx - d * 0.05f, cy + d * 0.18f),
            new PointF(cx + d * 0.24f, cy - d * 0.15f)
        ]);
    }
}
