/*
 * Shows a dialog where the user enters a license code or refreshes the license status, and shows
 * the outcome in a status label. Both buttons go through one run routine, which marks the form
 * busy, calls the entitlement object, then shows its Status or an error message. A shared busy
 * flag, captured by the local functions and the FormClosing handler, stops the window from closing
 * and disables the buttons while a check is in flight. The license link and the about button
 * appear only when their callbacks are passed.
 */
namespace FatturaPA.App;
internal record LicenseClaims(string Code, DateTimeOffset Expires);
internal sealed class LicenseActivationForm : Form
{
   internal LicenseActivationForm(ProductLicense entitlement, Action? showLicense = null, Action? showAbout = null)
   {
      Text = "Attiva invoicer";
      Size = new Size(620, 430);
      MinimumSize = Size;
      StartPosition = FormStartPosition.CenterParent;
      Font = new Font("Microsoft Sans Serif", 10F);
      BackColor = Color.FromArgb(243, 246, 251);
      // From top to bottom, the rows hold the intro text, the status, the code box, the stretching
      // details area and the button strip.
      var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 5 };
      panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
      panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
      panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
      panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
      panel.Controls.Add(new Label { Text = "Serve un codice valido per usare fatturaPerte.", Dock = DockStyle.Fill }, 0, 0);
      Label status = new() { Text = entitlement.Status, Dock = DockStyle.Fill, ForeColor = Color.DarkBlue };
      panel.Controls.Add(status, 0, 1);
      // Input is uppercased as it is typed and capped at 20 characters, which covers the
      // 19-character XXXX-XXXX-XXXX-XXXX pattern.
      TextBox value = new() { Name = "license-code", AccessibleDescription = "XXXX-XXXX-XXXX-XXXX", Dock = DockStyle.Fill, MaxLength = 20, CharacterCasing = CharacterCasing.Upper };
      panel.Controls.Add(value, 0, 2);
      // The hint text fills the free space; row 1 takes the optional license link and row 2 the
      // optional about button.
      var details = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
      details.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      details.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
      details.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
      details.Controls.Add(new Label()
      {
        Text = "Il codice è nel messaggio con cui ti è stato rilasciato. Durante la prova non serve.",
        Dock = DockStyle.Fill
      });
      panel.Controls.Add(details, 0, 3);
      FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill };
      Button activate = new() { Text = "Attiva", Width = 110, Height = 34 };
      Button update = new() { Text = "Aggiorna stato", Width = 145, Height = 34 };
      Button cancel = new() { Text = "Chiudi", Width = 95, Height = 34, DialogResult = DialogResult.Cancel };
      buttons.Controls.AddRange(new[] { activate, update, cancel });
      panel.Controls.Add(buttons, 0, 4);
      Controls.Add(panel);
      CancelButton = cancel;
      bool busy = false;
      // Blocks closing by any route while a check runs, including the title-bar close button.
      FormClosing += (_, args) => { if (busy) args.Cancel = true; };
      // Only turning busy on rewrites the status; turning it off keeps whatever message run wrote.
      void setBusy(bool value)
      {
         busy = value;
         buttons.Enabled = !value;
         if (value) status.Text = "Controllo in corso…";
      }
      if (showLicense is not null)
      {
         LinkLabel licenseLink = new()
         {
            Text = LegalTerms.Link,
            AutoSize = true,
            Dock = DockStyle.Bottom
         };
         licenseLink.LinkClicked += (_, _) => showLicense();
         details.Controls.Add(licenseLink, 0, 1);
      }
      if (showAbout is not null)
      {
         Button about = new() { Name = "about-button", Text = "Informazioni su fatturaPerte", Dock = DockStyle.Fill };
         about.Click += (_, _) => showAbout();
         details.Controls.Add(about, 0, 2);
      }
      // These are async void event handlers, and run catches every exception inside, so none reach
      // the UI thread.
      activate.Click += async (_, _) => await run(true);
      update.Click += async (_, _) => await run(false);
      // Runs activation with the typed text when activateMode is true, otherwise a status refresh;
      // the finally block re-enables the buttons and allows closing again even after a failure.
      async Task run(bool activateMode)
      {
         setBusy(true);
         try
         {
            if (activateMode) await entitlement.ActivateAsync(value.Text);
            else await entitlement.RefreshAsync();
            // An InvalidOperationException thrown here or by the calls above has its message shown
            // in the status label; any other exception gets a generic retry message.
            entitlement.CanOperate();
            status.Text = entitlement.Status;
         }
         catch (InvalidOperationException ex) { status.Text = ex.Message; }
         catch { status.Text = "Aggiornamento non riuscito. Riprova tra poco."; }
         finally { setBusy(false); }
      }
   }
}
