/*
 * Drives the Remote.Ui controls on the shared UI test thread with synthetic key, character and
 * click messages from UiThread. UiIdInput is reached through its inner edit box to check digit
 * filtering, grouping in threes, the nine-digit cap and Enter handling. Further tests cover button
 * activation, focus order, password reveal, cross-thread status updates, banner sizing and card
 * padding. The BrandLogo tests need no form and check bitmap sizes, transparency and the ICO
 * layout.
 */
using System.Reflection;
using Remote.Ui;

namespace Remote.Tests;

public class UiIdInputTests
{
    private static (UiIdInput Input, Control Box) Host(Form form)
    {
        var input = new UiIdInput();
        form.Controls.Add(input);
        // The inner box, not the composite, takes focus and keystrokes.
        var box = input.Controls[0];
        box.Focus();
        return (input, box);
    }

    [Fact]
    public void EnterSubmitsOnlyACompleteCode()
    {
        UiThread.Run(form =>
        {
            var (input, box) = Host(form);
            int entered = 0, submitted = 0;
            input.EnterPressed += (_, _) => entered++;
            input.Submitted += (_, _) => submitted++;

            UiThread.Type(box, "12345678");
            UiThread.Key(box, Keys.Enter, '\r');
            // Eight digits are incomplete, so Enter raises EnterPressed but not Submitted.
            Assert.Equal((1, 0), (entered, submitted));

            UiThread.Type(box, "9");
            Assert.Equal("123 456 789", input.Text);
            UiThread.Key(box, Keys.Enter, '\r');
            Assert.Equal((2, 1), (entered, submitted));
            Assert.Equal("123 456 789", input.Text);
        });
    }

    [Fact]
    public void TypedPastedAndAssignedTextIsGroupedAndCappedAtNineDigits()
    {
        UiThread.Run(form =>
        {
            var (input, box) = Host(form);
            // Non-digits are dropped as typed, and the spaces come from the control's own
            // grouping.
            UiThread.Type(box, "12a3-4 56");
            Assert.Equal("123 456", input.Text);
            UiThread.Type(box, "7890");
            Assert.Equal("123 456 789", input.Text);

            Clipboard.SetText("98-76 54x3210");
            ((TextBox)box).SelectAll();
            ((TextBox)box).Paste();
            Assert.Equal("987 654 321", input.Text);

            // Setting Digits also filters and caps. Setting Text to 12345 stores the raw digits,
            // while the display shows them as 123 45.
            input.Digits = "123-456-7890";
            Assert.Equal("123 456 789", input.Text);
            input.Text = "12345";
            Assert.Equal(("12345", "123 45"), (input.Digits, input.Text));
        });
    }

    [Fact]
    public void BackspaceAndDeleteStepOverTheGroupSpace()
    {
        UiThread.Run(form =>
        {
            var (input, box) = Host(form);
            var text = (TextBox)box;
            input.Digits = "123456789";

            text.Select(4, 0);                  // "123 |456 789"
            // Backspace at caret 4, just after the group space, deletes the 3 before it, and
            // 12456789 regroups as 124 567 89.
            UiThread.Key(box, Keys.Back, '\b');
            Assert.Equal("124 567 89", input.Text);

            text.Select(3, 0);                  // "124| 567 89"
            // Delete at caret 3, just before the space, removes the following 5, leaving 1246789
            // shown as 124 678 9.
            UiThread.Key(box, Keys.Delete);
            Assert.Equal("124 678 9", input.Text);
        });
    }

    [Fact]
    public void DigitsChangedOnlyForADifferentDigitString()
    {
        UiThread.Run(form =>
        {
            var (input, box) = Host(form);
            int changes = 0;
            input.DigitsChanged += (_, _) => changes++;

            // Only this first assignment changes the digit string. The regrouped text, the
            // rejected x and the repeated Digits raise no event, while the added 7 does.
            input.Digits = "123456";
            input.Text = "12 34 56";
            UiThread.Type(box, "x");
            input.Digits = "123456";
            Assert.Equal(1, changes);
            UiThread.Type(box, "7");
            Assert.Equal(2, changes);
        });
    }
}

public class UiButtonTests
{
    [Fact]
    public void EveryActivationClicksOnceAndSetsTheFormsDialogResult()
    {
        UiThread.Run(form =>
        {
            var button = new UiButton { Text = "&Verbinden", DialogResult = DialogResult.OK };
            var other = new TextBox { Top = 100 };
            form.Controls.AddRange([button, other]);
            int clicks = 0;
            button.Click += (_, _) => clicks++;

            button.PerformClick();
            // The button's DialogResult reaches the form on click.
            Assert.Equal((1, DialogResult.OK), (clicks, form.DialogResult));

            button.Focus();
            UiThread.Key(button, Keys.Enter);
            Assert.Equal(2, clicks);

            // Space clicks only on key up, as standard Windows buttons do, so the key down adds
            // nothing.
            UiThread.KeyDown(button, Keys.Space);
            Assert.Equal(2, clicks);
            UiThread.KeyUp(button, Keys.Space);
            Assert.Equal(3, clicks);

            other.Focus();
            // WM_SYSCHAR sent to another control finds the button by its &V mark, clicks it and
            // moves focus to it.
            UiThread.AccessKey(other, 'v');
            Assert.Equal(4, clicks);
            Assert.True(button.Focused);
        });
    }

    [Fact]
    public void DisabledButtonIgnoresEveryActivation()
    {
        UiThread.Run(form =>
        {
            var button = new UiButton { Text = "&Trennen", DialogResult = DialogResult.Cancel };
            form.Controls.Add(button);
            button.Focus();
            int clicks = 0;
            button.Click += (_, _) => clicks++;
            // The button is disabled after being focused, so the focused-but-disabled case is
            // covered as well.
            button.Enabled = false;

            button.PerformClick();
            UiThread.Key(button, Keys.Enter);
            UiThread.Key(button, Keys.Space);
            UiThread.AccessKey(form, 't');
            Assert.Equal((0, DialogResult.None), (clicks, form.DialogResult));
        });
    }
}

public class UiTextBoxTests
{
    [Fact]
    public void FocusGoesOnToTheBoxAndTabGoesFromBoxToBox()
    {
        UiThread.Run(form =>
        {
            var id = new UiIdInput();
            var password = new UiTextBox { Top = 60 };
            form.Controls.AddRange([id, password]);
            id.Focus();
            var box = id.Controls[0];
            // Focusing the composite is expected to pass focus to its inner box, possibly through
            // queued messages, hence the pump.
            Assert.True(UiThread.Pump(() => box.Focused));
            UiThread.Type(box, "42");
            Assert.Equal("42", id.Text);

            // Tab moves from the ID box straight to the inner box of the password field.
            UiThread.Key(box, Keys.Tab);
            Assert.True(password.Controls[0].Focused);
            // What the form does for Shift+Tab: the field itself is no stop to bounce back from.
            form.SelectNextControl(password.Controls[0], false, true, true, true);
            Assert.True(UiThread.Pump(() => box.Focused));
        });
    }

    [Fact]
    public void EyeRevealsThePasswordByClickAndByKeyboard()
    {
        UiThread.Run(form =>
        {
            var field = new UiTextBox { PasswordMode = true };
            form.Controls.Add(field);
            var box = (TextBox)field.Controls[0];
            var eye = field.Controls[1];
            UiThread.Type(box, "geheim");
            Assert.Equal("geheim", field.Text);
            Assert.True(box.UseSystemPasswordChar);
            Assert.True(eye.Visible);

            UiThread.Click(eye);
            Assert.True(field.PasswordVisible);
            Assert.False(box.UseSystemPasswordChar);

            eye.Focus();
            // The eye toggles from the keyboard as well, with Space and Enter each flipping the
            // reveal.
            UiThread.Key(eye, Keys.Space);
            Assert.False(field.PasswordVisible);
            UiThread.Key(eye, Keys.Enter);
            Assert.True(field.PasswordVisible);

            // Leaving password mode drops the reveal and the eye; it cannot come back from outside.
            field.PasswordMode = false;
            field.PasswordVisible = true;
            UiThread.Click(eye);
            Assert.False(field.PasswordVisible);
            Assert.False(box.UseSystemPasswordChar);
            Assert.False(eye.Visible);
        });
    }
}

public class UiStatusTests
{
    [Fact]
    public void PillAndBannerTakeUpdatesFromAWorkerThread()
    {
        UiThread.Run(form =>
        {
            var pill = new UiStatusPill { Text = "Bereit" };
            var banner = new UiBanner { Top = 40, Visible = false };
            form.Controls.AddRange([pill, banner]);
            int idle = pill.Width;

            Task.Run(() =>
            {
                pill.Set(UiStatus.Busy, "Verbinde mit dem Partner …");
                banner.ShowMessage(UiBannerKind.Error, "Keine Verbindung.", "Fehler");
            }).Wait();

            Assert.True(UiThread.Pump(() => pill.Status == UiStatus.Busy && banner.Visible));
            Assert.Equal("Verbinde mit dem Partner …", pill.Text);
            Assert.True(pill.Width > idle);
            Assert.Equal((UiBannerKind.Error, "Keine Verbindung.", "Fehler"), (banner.Kind, banner.Text, banner.Title));
        });
    }

    [Fact]
    public void BannerHeightFollowsWrappedTextAndTitle()
    {
        UiThread.Run(form =>
        {
            var banner = new UiBanner { Width = 200 };
            form.Controls.Add(banner);
            banner.ShowMessage(UiBannerKind.Info, "Kurz.");
            // Heights are only compared with each other: one line, then twelve words that must
            // wrap at width 200, then the same text with a title.
            int oneLine = banner.Height;
            banner.ShowMessage(UiBannerKind.Info, string.Join(" ", Enumerable.Repeat("Zeilenumbruch", 12)));
            int wrapped = banner.Height;
            banner.ShowMessage(UiBannerKind.Info, banner.Text, "Titel");

            Assert.True(wrapped > oneLine);
            Assert.True(banner.Height > wrapped);
            // A smaller height is overridden, and the banner keeps the height its content needs.
            banner.Height = 5;
            Assert.True(banner.Height > wrapped);
        });
    }

    [Fact]
    public void SpinnerTimerRunsOnlyWhileShownAndRunning()
    {
        UiThread.Run(form =>
        {
            var spinner = new UiSpinner();
            var timer = typeof(UiSpinner).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance)!;
            bool Ticking() => ((FrameTimer?)timer.GetValue(spinner))?.Running == true;
            Assert.False(Ticking());

            form.Controls.Add(spinner);
            // The timer runs only while the spinner is on a shown form, visible and Running, and
            // each condition is toggled in turn below.
            Assert.True(Ticking());
            spinner.Visible = false;
            Assert.False(Ticking());
            spinner.Visible = true;
            spinner.Running = false;
            Assert.False(Ticking());
            spinner.Running = true;
            Assert.True(Ticking());
        });
    }
}

public class UiCardTests
{
    [Fact]
    public void ContentSitsInsideTheBodyAndBelowTheTitle()
    {
        UiThread.Run(form =>
        {
            var card = new UiCard { Dock = DockStyle.Fill };
            var content = new Panel { Dock = DockStyle.Fill };
            card.Controls.Add(content);
            form.Controls.Add(card);
            UiThread.Pump();

            var body = card.CardBounds;
            Assert.Equal(new Padding(24, 22, 24, 26), card.Padding);
            // Without title, the padding is 24, 22, 24, 26, and the content lies 16 pixels inside
            // CardBounds on every side.
            Assert.Equal(Rectangle.Inflate(body, -16, -16), content.Bounds);

            card.Title = "Partner";
            UiThread.Pump();
            int title = TextRenderer.MeasureText("Partner", card.TitleFont, Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height + 10;
            Assert.Equal(new Padding(24, 22 + title, 24, 26), card.Padding);
            Assert.Equal(body.Top + 16 + title, content.Top);

            card.ShadowVisible = false;
            // Hiding the shadow takes 8 off the sides and bottom and 6 off the top, leaving the
            // title share unchanged.
            Assert.Equal(new Padding(16, 16 + title, 16, 18), card.Padding);
        });
    }
}

public class BrandLogoTests
{
    [Fact]
    public void BitmapsHaveTheirSizeAndAMinimum()
    {
        using var logo = BrandLogo.CreateBitmap(48);
        Assert.Equal(new Size(48, 48), logo.Size);
        // The corner pixel is fully transparent and the centre pixel opaque.
        Assert.Equal(0, logo.GetPixel(0, 0).A);
        Assert.Equal(255, logo.GetPixel(24, 24).A);
        // 8 pixels is the smallest accepted size, and 7 throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => BrandLogo.CreateBitmap(7));
        BrandLogo.CreateBitmap(8).Dispose();

        using var wordmark = BrandLogo.CreateWordmark(40, darkText: true);
        Assert.Equal(40, wordmark.Height);
        // The wordmark keeps the requested height of 40, is wider than three times that height and
        // has a transparent top-right corner.
        Assert.True(wordmark.Width > 3 * 40);
        Assert.Equal(0, wordmark.GetPixel(wordmark.Width - 1, 0).A);
        Assert.Equal(255, wordmark.GetPixel(20, 20).A);
        Assert.Throws<ArgumentOutOfRangeException>(() => BrandLogo.CreateWordmark(15, darkText: false));
    }

    [Fact]
    public void IcoFileHoldsNineFramesWithChainedOffsets()
    {
        // The nested folder does not exist yet, so SaveIcoFile has to create the directories; both
        // levels are deleted afterwards.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "sub", "logo.ico");
        BrandLogo.SaveIcoFile(path);
        var ico = File.ReadAllBytes(path);
        Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(path))!, true);

        // ICO header as little-endian 16-bit values: reserved 0, type 1 for icon, and 9 images.
        Assert.Equal(new byte[] { 0, 0, 1, 0, 9, 0 }, ico.Take(6));
        // Images start after the 6-byte header and nine 16-byte directory entries, each one
        // follows the previous one's length, and the last ends at the end of the file.
        int expectedOffset = 6 + 16 * 9;
        for (int i = 0; i < 9; i++)
        {
            int entry = 6 + 16 * i, size = BrandLogo.IconSizes[i];
            int length = BitConverter.ToInt32(ico, entry + 8), offset = BitConverter.ToInt32(ico, entry + 12);
            Assert.Equal(size == 256 ? 0 : size, ico[entry]);
            Assert.Equal(expectedOffset, offset);
            expectedOffset += length;
            // Frames of 64 pixels and up are PNG. Smaller ones start with a 40-byte
            // BITMAPINFOHEADER whose height is doubled to cover the colour and mask rows.
            if (size >= 64)
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, ico.Skip(offset).Take(4));
            else
                Assert.Equal((40, size, 2 * size), (BitConverter.ToInt32(ico, offset), BitConverter.ToInt32(ico, offset + 4), BitConverter.ToInt32(ico, offset + 8)));
        }
        Assert.Equal(ico.Length, expectedOffset);
    }
}
