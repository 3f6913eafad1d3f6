/*
 * One window with every Remote.Ui control in a card. Entering a complete partner code (Enter in
 * the field or the Verbinden button) shows it in the banner and sets the pill to Busy.
 */
using Remote.Ui;

Application.EnableVisualStyles();
var id = new UiIdInput { Width = 300 };
var password = new UiTextBox { Width = 300, PasswordMode = true, Placeholder = "Passwort" };
var pill = new UiStatusPill { Text = "Bereit" };
var banner = new UiBanner { Width = 300, Text = "Geben Sie die ID Ihres Partners ein." };
// The ampersand makes V the access key, and the UiButton tests show that Alt+V then clicks the
// button.
var connect = new UiButton { Text = "&Verbinden" };
var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
buttons.Controls.AddRange([
    connect,
    new UiButton { Text = "Kopieren", Style = UiButtonStyle.Secondary, IconGlyph = "\uE8C8" },
    new UiButton { Text = "Trennen", Style = UiButtonStyle.Danger },
    new UiButton { Text = "Hilfe", Style = UiButtonStyle.Toolbar }]);
var status = new FlowLayoutPanel { AutoSize = true };
status.Controls.AddRange([pill, new UiSpinner()]);
var column = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
column.Controls.AddRange([
    new PictureBox { Image = BrandLogo.CreateWordmark(40, darkText: true), SizeMode = PictureBoxSizeMode.AutoSize },
    id, password, buttons, status, banner]);
var card = new UiCard { Title = "Partner verbinden", Dock = DockStyle.Fill };
card.Controls.Add(column);
var form = new Form { Text = "Remote.Ui", ClientSize = new Size(520, 480), BackColor = Color.FromArgb(243, 245, 248) };
form.Controls.Add(card);

// Both triggers below share this. An incomplete code only marks the field as erroneous and
// returns, leaving the banner and pill as they were. A complete code clears the error first so
// that an earlier error state does not linger.
void Submit()
{
    if (!id.IsComplete) { id.HasError = true; return; }
    id.HasError = false;
    banner.ShowMessage(UiBannerKind.Info, $"Verbindung zu {UiIdInput.Format(id.Digits)} wird aufgebaut …", "Partner-ID");
    pill.Set(UiStatus.Busy, "Verbinde …");
}
// Submitted is raised only for a complete code, so the IsComplete check in Submit is what guards
// the button path.
id.Submitted += (_, _) => Submit();
connect.Click += (_, _) => Submit();
// Runs the form's message loop until the form closes, and the handlers above run on this thread.
Application.Run(form);
