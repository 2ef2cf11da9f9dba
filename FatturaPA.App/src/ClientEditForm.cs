/*
 * Builds a modal dialog that edits a Client through fourteen text boxes, each tied by reflection
 * to the Client property named by its key in boxes. The constructor fills the boxes from the
 * client, or from defaults for a new one. Save later writes every box back onto a copy of the
 * client and passes it to the caller's save action. AutofillAsync and the panel from
 * ClientLookupActions both let the user pick values in a ClientImportForm, which then land in the
 * same boxes.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>Form for inserting or editing a client in the database.</summary>
public sealed partial class ClientEditForm : Form
{
    private readonly TextBoxHighlighter validation;
    /// <summary>
    /// Keyed by Client property name, not label; the lookup get delegate reads a name missing from
    /// fields as empty, and set indexes it directly.
    /// </summary>
    private readonly Dictionary<string, TextBox> boxes = new();

    /// <summary>Creates the client editing form.</summary>
    public ClientEditForm(Client? client, Action<Client> save)
    {
        Text = client is null ? "Nuovo cliente" : "Modifica cliente";
        Font = new Font("Segoe UI", 10);
        BackColor = Color.FromArgb(243, 246, 250);
        ForeColor = Color.FromArgb(27, 42, 65);
        Size = new Size(760, 740); MinimumSize = new Size(650, 720); StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false; MinimizeBox = false;
        // Nine rows: row 0 holds the title, rows 1 to 7 the fourteen field panels two per row, and
        // row 8 the button panel.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2, RowCount = 9 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        root.Controls.Add(new Label { Text = "Dati cliente", Font = new Font("Segoe UI", 18, FontStyle.Bold), Dock = DockStyle.Fill }, 0, 0);
        // The title was just added at (0,0), so the lookup finds it and spans it over both
        // columns; the fallback label only keeps null away from the call.
        root.SetColumnSpan(root.GetControlFromPosition(0,0) ?? new Label(), 2);
        // The box text is read and written by reflection on Client; a name that is not a Client
        // property starts blank and is not saved.
        var fields = new (string Property, string Label)[] {
            ("NomeCognome","NomeCognome"),("Indirizzo","Indirizzo"),("Denominazione","Ragione sociale"),
            ("Pec","E-mail PEC"),("CodiceFiscale","Codice fiscale"),("PartitaIva","Partita IVA"),
            ("Telefono","TelefonoFisso"),("CellulareAziendale","CellulareAziendale"),("Email","Email"),("Comune","Comune"),
            ("NomeFile","NomeFile"),("CodiceDestinatario","Codice destinatario"),("CodiceCatastale","CodiceCatastale"),("AliasCliente","Alias cliente")};
        for (int i = 0; i < 7; i++) root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        for (int i = 0; i < fields.Length; i++)
        {
            var (name, text) = fields[i];
            var panel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0,0,16,6) };
            panel.Controls.Add(new Label { Text = text, Dock = DockStyle.Top, Height = 24 });
            var box = new TextBox { Name = "txt" + name, Dock = DockStyle.Bottom, Text = client is null ? "" : Convert.ToString(typeof(Client).GetProperty(name)?.GetValue(client)) ?? "" };
            // For an existing client the codice fiscale box shows EffectiveCodiceFiscale rather
            // than the raw property, so Save writes that value back unless the user changes it.
            if (client is not null && name == nameof(Client.CodiceFiscale)) box.Text = client.EffectiveCodiceFiscale;
            boxes[name] = box;
            // For Pec and NomeFile the panel receives the control returned by LookupTable.WithCopy
            // or DialogCaptures.With, while boxes keeps the TextBox itself, so every read and
            // write still goes through the box.
            Control control = name == nameof(Client.Pec) ? LookupTable.WithCopy(box) : name == "NomeFile" ? DialogCaptures.With(box) : box;
            control.Dock = DockStyle.Bottom; panel.Controls.Add(control);
            // Fields fill left to right: i = 5 (PartitaIva) goes to column 1, row 3.
            root.Controls.Add(panel, i % 2, i / 2 + 1);
        }
        // Defaults for a new client are set after the loop, since the boxes exist only once it has
        // run.
        if (client is null) { boxes["NomeFile"].Text = "dati-cliente.xlsx"; boxes[nameof(Client.Pec)].Text = "cliente@pec.example"; }
        validation = new TextBoxHighlighter(this, boxes[nameof(Client.CodiceFiscale)], boxes[nameof(Client.PartitaIva)], boxes["NomeFile"]);
        var autofillPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight };
        CheckBox pa = new() { Name = "chkPA", Text = "Pubblica Amministrazione", AutoSize = true, Checked = client?.IsPublicAdministration == true };
        autofillPanel.Controls.Add(pa);
        Button search = ClientSearchForm.CreateButton("Cerca online", true), paLookup = ClientSearchForm.CreateButton("Cerca PA", false), cancel = ClientSearchForm.CreateButton("Annulla", false);
        search.Name = "btnAutofill";
        cancel.DialogResult = DialogResult.Cancel;
        search.Click += async (_, _) => await AutofillAsync();
        paLookup.Name = "btnPaLookup";
        paLookup.Click += async (_, _) => await PaLookupAsync();
        Button saveButton = ClientSearchForm.CreateButton("Salva", false); saveButton.Name = "btnSaveClient";
        // pa.Checked is read at click time, and the constructor's client is passed as the original
        // for Save to copy.
        saveButton.Click += (_, _) => Save(client, pa.Checked, save);
        autofillPanel.Controls.Add(search); autofillPanel.Controls.Add(paLookup); autofillPanel.Controls.Add(saveButton); autofillPanel.Controls.Add(cancel);
        ClientLookupActions.Add(autofillPanel, this, n => boxes.TryGetValue(n, out var box) ? box.Text : string.Empty, (n, v) => boxes[n].Text = v);
        root.Controls.Add(autofillPanel, 0, 8); root.SetColumnSpan(autofillPanel, 2);
        // Enter triggers the online search, not Save; Escape closes the form through the Annulla
        // button's Cancel result.
        Controls.Add(root); AcceptButton = search; CancelButton = cancel;
    }

    /// <summary>Copies the boxes onto a copy of the client and hands it to save; the form closes only if save succeeds.</summary>
    private void Save(Client? original, bool publicAdministration, Action<Client> save)
    {
        // Save works on a copy made by a JSON round trip, so a failing save leaves the caller's
        // client object unchanged; only properties System.Text.Json serializes carry over.
        var client = original is null ? new Client() : System.Text.Json.JsonSerializer.Deserialize<Client>(System.Text.Json.JsonSerializer.Serialize(original))!;
        // Every box whose key names a writable Client property is written trimmed, including empty
        // text; other keys are skipped.
        foreach (var item in boxes) if (typeof(Client).GetProperty(item.Key) is { CanWrite: true } property) property.SetValue(client, item.Value.Text.Trim());
        client.IsPublicAdministration = publicAdministration;
        // DialogResult closes the modal form only after save returns; if save throws, the message
        // is shown and the form stays open with the user's edits.
        try { save(client); DialogResult = DialogResult.OK; }
        catch (Exception error) { MessageBox.Show(this, error.Message, "Cliente non salvato", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>Looks the VAT number up online and fills the fields chosen in the import form.</summary>
    private async Task AutofillAsync()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            // The lookup gets 25 seconds and uses the NomeFile and partita IVA text as entered.
            var result = await ClientDataSources.LookupAsync(boxes["NomeFile"].Text, boxes[nameof(Client.PartitaIva)].Text, timeout.Token);
            // The form may have closed during the await; stop before opening a dialog on it.
            if (IsDisposed) return;
            using var dialog = new ClientImportForm(result, name => boxes.TryGetValue(name, out var box) ? box.Text : string.Empty);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Only chosen fields matching a box key are copied; any others are ignored.
            foreach (var item in dialog.SelectedFields) if (boxes.TryGetValue(item.Key, out var box)) box.Text = item.Value;
        }
        catch (Exception error) when (!IsDisposed) { ClientModuleOperation.Fail(this, new[] { "Verifica la connessione internet." }, error); }
    }

    /// <summary>Opens the public index of the public administrations (IPA), where their office codes are listed.</summary>
    private Task PaLookupAsync()
    {
        // Runs synchronously and returns a completed task so it fits the async Click handler.
        try { ClientSearchForm.Open("https://www.indicepa.gov.it/"); }
        catch (Exception error) { ClientModuleOperation.Fail(this, new[] { "Verifica la connessione internet." }, error); }
        return Task.CompletedTask;
    }
}
