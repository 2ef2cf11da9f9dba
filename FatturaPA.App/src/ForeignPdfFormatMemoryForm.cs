/*
 * Shows the format profiles that a ForeignPdfDrafts store keeps for one owner, and lets the user
 * turn their use on or off, forget a profile or block it. Each action writes straight to
 * store.Formats when it happens, so there is no confirm step and Chiudi only closes the dialog.
 * Selecting an item fills the details box and sets which buttons can be used. After a profile is
 * forgotten or blocked, the local Fill rebuilds the list from the store.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

public sealed class ForeignPdfFormatMemoryForm : Form
{
    public ForeignPdfFormatMemoryForm(ForeignPdfDrafts store)
    {
        Text = "Formati PDF esteri memorizzati";
        Font = new Font("Segoe UI", 10);
        Size = new Size(1020, 700);
        MinimumSize = new Size(780, 570);
        StartPosition = FormStartPosition.CenterParent;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 5 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(layout);
        var owner = new Label { AutoSize = true, Dock = DockStyle.Fill, Text = "Fornitori di " + store.OwnerLabel + ": formato PDF memorizzato"};
        layout.Controls.Add(owner, 0, 0);
        // Keeps the header label wrapping inside the layout: its maximum width follows the panel
        // width minus the 16 px padding on each side, and never drops below 100 px.
        layout.SizeChanged += (_, _) => owner.MaximumSize = new Size(Math.Max(100, layout.ClientSize.Width - 32), 0);
        var enabled = new CheckBox { Name = "ForeignFormatMemory", AutoSize = true, Text = "Applica i formati memorizzati quando il PDF corrisponde", Checked = store.Formats.Enabled };
        layout.Controls.Add(enabled, 0, 1);
        var list = new ListBox { Name = "ForeignFormats", Dock = DockStyle.Fill, DisplayMember = nameof(ForeignPdfFormatProfile.Display) };
        layout.Controls.Add(list, 0, 2);
        var details = new TextBox { Name = "ForeignFormatDetails", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        layout.Controls.Add(details, 0, 3);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        layout.Controls.Add(actions, 0, 4);
        var remove = new Button { Name = "ForeignFormatRemove", Text = "Procedi come nuovo", AutoSize = true, Enabled = false };
        var block = new Button { Name = "ForeignFormatBlock", Text = "Blocca formato", AutoSize = true, Enabled = false };
        var close = new Button { Text = "Chiudi", AutoSize = true, DialogResult = DialogResult.Cancel };
        actions.Controls.AddRange(new Control[] { remove, block, close });
        CancelButton = close;
        // Each click changes the store's setting at once, without waiting for the dialog to close.
        enabled.CheckedChanged += (_, _) => { store.Formats.SetEnabled(enabled.Checked); };
        list.SelectedIndexChanged += (_, _) =>
        {
            var profile = list.SelectedItem as ForeignPdfFormatProfile;
            remove.Enabled = profile != null;
            // A profile that is already blocked cannot be blocked again, and the form has no
            // unblock action, so forgetting it is the only action left.
            block.Enabled = profile != null && !profile.Disabled;
            block.Text = profile is { Disabled: true } ? "Formato bloccato" : "Blocca formato";
            details.Text = profile == null ? "" : Detail(profile);
        };
        remove.Click += (_, _) => { if (list.SelectedItem is ForeignPdfFormatProfile profile) { store.Formats.Forget(profile); Fill(); } };
        block.Click += (_, _) => { if (list.SelectedItem is ForeignPdfFormatProfile profile) { store.Formats.SetDisabled(profile, true); Fill(); } };
        // Builds the read-only summary: one line for each fixed field, the update time converted
        // from UTC to local time, then one "- Field: Pattern" line for each rule.
        string Detail(ForeignPdfFormatProfile profile) => string.Join(Environment.NewLine, new[]
        {
            "Soggetto: " + profile.Name, "Paese: " + profile.Country, "TaxID: " + profile.TaxId, "Tipo documento: " + profile.Kind,
            "Valuta: " + profile.Currency, "Blocco formato: " + (profile.Disabled ? "sì — viene usata la lettura standard" : "no"),
            "Aggiornato: " + profile.UpdatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), "Regole di lettura:"
        }.Concat(profile.Rules.Select(rule => "- " + rule.Field + ": " + rule.Pattern)));

        // Fills the list once at start; the two action buttons stay disabled until an item is
        // selected.
        Fill();

        void Fill()
        {
            // Looks for the list by its Name anywhere in the form's control tree, and does nothing
            // if it is not found.
            if (Controls.Find("ForeignFormats", true).FirstOrDefault() is not ListBox list) return;
            list.Items.Clear();
            // Reloads from the store's Profiles member, read through BusinessPropertyInfos, and
            // keeps only the items that are ForeignPdfFormatProfile.
            foreach (var profile in BusinessPropertyInfos.Items(BusinessPropertyInfos.Privates(store, typeof(ForeignPdfDrafts))["Profiles"]).OfType<ForeignPdfFormatProfile>()) list.Items.Add(profile);
        }
    }
}

/// <summary>
/// Stored description of one supplier's PDF format, serialised to JSON under the property names
/// given; Display only supplies the list text and is left out of JSON, Version starts at 1 and Kind
/// starts at the invoice format.
/// </summary>
public sealed class ForeignPdfFormatProfile
{
    [System.Text.Json.Serialization.JsonPropertyName("Version")] public int Version { get; set; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("OwnerVat")] public string OwnerVat { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("Country")] public string Country { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("TaxId")] public string TaxId { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("Name")] public string Name { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("Currency")] public string Currency { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("Kind")] public string Kind { get; set; } = ForeignPdfDraft.FormatInvoice;
    [System.Text.Json.Serialization.JsonPropertyName("Disabled")] public bool Disabled { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("UpdatedAtUtc")] public DateTime UpdatedAtUtc { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("Rules")] public List<ForeignPdfFieldRule> Rules { get; set; } = new();
    [System.Text.Json.Serialization.JsonIgnore] public string Display => Name + " | " + Country + " | " + TaxId + " | " + Kind + " | " + Currency;
}
