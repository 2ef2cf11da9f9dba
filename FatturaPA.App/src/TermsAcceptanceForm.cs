/*
 * Builds the dialog that shows every current legal document in tabs and, when a store is given,
 * collects the required checkboxes and writes the receipt through TermsAcceptanceStore.Confirm.
 * The missing list is read once at construction. It drives the tab labels, the selected tab, which
 * checkboxes are visible, whether the confirm button is enabled, and the set passed to Confirm.
 * Without a store, nothing is missing and the form stays read-only.
 */
namespace FatturaPA.App;

/// <summary>Mostra i documenti legali e raccoglie la conferma di quelli obbligatori</summary>
internal sealed class TermsAcceptanceForm : Form
{
    internal TermsAcceptanceForm(TermsAcceptanceStore? store = null)
    {
        const int margin = 14;
        Text = "FatturaPEC — conferma contratti"; Name = "TermsAcceptanceForm"; Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10); ClientSize = new Size(900, 710); MinimumSize = new Size(620, 480); StartPosition = FormStartPosition.CenterScreen;
        LegalDocument[] documents = LegalDocuments.Current();
        LegalDocument[] missing = store?.Missing() ?? [];
        // Five rows: title, tabs filling the remaining height, consent boxes, error text and
        // buttons.
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, Padding = new Padding(margin), ColumnCount = 1, RowCount = 5 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        for (int row = 0; row < 3; row++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        Label title = new() { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(0, 0, 0, 10), Text = store == null ? "Atto archiviato." : "Leggi e accetta i documenti obbligatori prima del primo invio PEC." };
        layout.Controls.Add(title, 0, 0);
        TabControl tabs = new() { Name = "LegalTabs", Dock = DockStyle.Fill, Padding = new Point(16, 8) };
        foreach (LegalDocument document in documents)
        {
            bool required = missing.Any(item => item.Id == document.Id);
            TabPage page = new(document.Title + (required ? " — obbligatorio" : string.Empty)) { Name = document.Id };
            page.Controls.Add(new RichTextBox { Name = "text" + document.Id, ReadOnly = true, Dock = DockStyle.Fill, Text = document.Text, DetectUrls = false, Font = Font });
            tabs.TabPages.Add(page);
        }
        if (missing.Length != 0)
        {
            // Opens on the first tab that still needs confirmation.
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(page => missing.Any(document => document.Id == page.Name));
        }

        layout.Controls.Add(tabs, 0, 1);
        FlowLayoutPanel consent = new() { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        CheckBox termsBox = new() { Name = "TermsConsent", AutoSize = true, Text = "Confermo di agire nel mio pieno interesse come imprenditore", Visible = missing.Any(document => document.RequiresTermsConsent) }, privacyBox = new() { Name = "PrivacyConsent", AutoSize = true, Text = "Confermo i trasferimenti dati necessari all'invio", Visible = missing.Any(document => document.RequiresPrivacyConsent) };
        consent.Controls.AddRange([termsBox, privacyBox]);
        layout.Controls.Add(consent, 0, 2);
        void FitConsent()
        {
            // Limits the checkbox width to the client area minus both margins, never below 200, so
            // long labels wrap. Height 0 leaves the height unlimited.
            Size limit = new(Math.Max(200, ClientSize.Width - 2 * margin), 0);
            termsBox.MaximumSize = limit;
            privacyBox.MaximumSize = limit;
        }
        SizeChanged += (_, _) => FitConsent(); FitConsent();
        Label errors = new() { Name = "LegalError", AutoSize = true, ForeColor = Color.Firebrick, Dock = DockStyle.Fill }; layout.Controls.Add(errors, 0, 3);
        FlowLayoutPanel actions = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        // Exceptions from link actions go to the error label instead of escaping the click
        // handler.
        void AddLink(string name, string text, Action action)
        {
            Button link = new() { Name = name, Text = text, AutoSize = true };
            link.Click += (_, _) =>
            {
                try
                {
                    action();
                }
                catch (Exception error)
                {
                    errors.Text = error.Message;
                }
            };
            actions.Controls.Add(link);
        }
        AddLink("PdfButton", "Scarica e apri PDF", LegalDocuments.OpenPdf); AddLink("ManagerButton", "Apri gestione contratti", ReportForm.OpenManager);
        Button confirm = new() { Name = "ConfirmButton", Text = "Conferma documenti obbligatori", AutoSize = true, Enabled = false };
        // Enabled only when each consent that the missing documents require is checked. For
        // example, if only privacy is required, the terms box is hidden and ignored.
        void RefreshAction() => confirm.Enabled = (!missing.Any(document => document.RequiresTermsConsent) || termsBox.Checked) && (!missing.Any(document => document.RequiresPrivacyConsent) || privacyBox.Checked);
        if (store != null)
        {
            actions.Controls.Add(confirm); termsBox.CheckedChanged += (_, _) => RefreshAction(); privacyBox.CheckedChanged += (_, _) => RefreshAction(); RefreshAction();
            confirm.Click += (_, _) =>
            {
                try
                {
                    // Setting DialogResult closes the modal dialog with OK. On failure the form
                    // stays open and shows the message.
                    store.Confirm(termsBox.Checked, privacyBox.Checked, missing);
                    errors.Text = string.Empty;
                    DialogResult = DialogResult.OK;
                }
                catch (Exception error)
                {
                    errors.Text = error.Message;
                }
            };
        }
        // With DialogResult Cancel and CancelButton set, both this button and Esc close the form
        // without confirming.
        Button close = new() { Name = "CloseButton", Text = store == null ? "Chiudi" : "Annulla", AutoSize = true, DialogResult = DialogResult.Cancel };
        actions.Controls.Add(close);
        layout.Controls.Add(actions, 0, 4);
        Controls.Add(layout);
        CancelButton = close;
    }
}
