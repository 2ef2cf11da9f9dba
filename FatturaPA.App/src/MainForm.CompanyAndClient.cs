/*
 * Handles the main form's company context and the client and delivery-document work around the
 * current invoice. The company bar and company switching depend on the requiresCompanyCheck flag
 * that CreateCompanyPanel sets, and switching first refuses while any job, save, send, archive
 * load or cancellable operation is in progress. Client data moves between the client page's text
 * fields and Client objects: FillClientFields writes them and ClientFromPage reads them back, and
 * the client directory and the validators sit on either side of that. Delivery allocations are
 * kept on grid cell tags, and hasDeliveryAllocations controls whether they are collected back into
 * FatturaData. Other handlers reset, preview, open or delete invoices and wrap tooltip text to a
 * pixel width.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

public partial class MainForm : Form
{
    /// <summary>
    /// Holds the company id picked in SwitchCompany; only this class sets it, and other code in the
    /// assembly can read it once the form has closed.
    /// </summary>
    internal string? RequestedCompanyId
    {
        get => requestedCompanyId;
        private set => requestedCompanyId = value;
    }

    private Control CreateCompanyPanel(bool showAccountMenu)
    {
        // The flag set here also controls RefreshCompanyLabel and SwitchCompany, so without the
        // account menu the bar shows a fixed title and switching does nothing.
        requiresCompanyCheck = showAccountMenu;
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(224, 235, 252), Padding = new Padding(22, 8, 22, 8) };
        var accountButton = new Button
        {
            Name = "btnAccount", Text = "Account", Dock = DockStyle.Right, Width = 205,
            FlatStyle = FlatStyle.Flat
        };
        accountButton.Click += OnAccountClick;
        panel.Controls.Add(companyLabel);
        panel.Controls.Add(accountButton);
        // Fills the label as soon as the panel is built, so the bar never appears blank.
        RefreshCompanyLabel();
        return panel;
    }

    private void RefreshCompanyLabel()
    {
        // Without company checks the stored company is not read at all.
        if (!requiresCompanyCheck) { companyLabel.Text = "Applicazione FatturaPA"; return; }
        var company = appStorage.LoadCompany();
        var name = string.IsNullOrWhiteSpace(company.Denominazione) ? "azienda non impostata" : company.Denominazione;
        var vat = string.IsNullOrWhiteSpace(company.PartitaIva) ? string.Empty : " · P.IVA " + company.PartitaIva;
        // Example: Denominazione "Alfa Srl" and PartitaIva "123" give "Azienda: Alfa Srl · P.IVA
        // 123" and the window title "FatturaPA · Alfa Srl"; a blank VAT number drops the whole " ·
        // P.IVA" part.
        companyLabel.Text = "Azienda: " + name + vat;
        Text = "FatturaPA · " + name;
    }

    private void SwitchCompany()
    {
        if (!requiresCompanyCheck) return;
        // Cambiare azienda reinizializza l'istanza: è vietato mentre un'operazione è in corso.
        if (isPurchaseJobRunning || isSavingOrSending || isArchiveLoading || cancellationSource != null)
        {
            throw new UserActionException("Completa o annulla l'operazione in corso prima di cambiare azienda.");
        }
        using var picker = new CompanyPicker(CompanyProfiles.Default, Paths.ActiveCompanyId);
        // Cancelling the picker or choosing the company that is already active changes nothing.
        if (picker.ShowDialog(this) != DialogResult.OK || picker.SelectedId == Paths.ActiveCompanyId) return;
        RequestedCompanyId = picker.SelectedId;
        // The requested id is set before Close so that code reading it after the form closes sees
        // the new company.
        Close();
        // If the form has not been disposed after Close, the request is cleared, so a stale id is
        // not picked up by a later close.
        if (!IsDisposed) RequestedCompanyId = null;
    }

    internal static void RequireInvoiceCompany(string xmlPath, Company company)
    {
        // DTDs are rejected, no external resolver is used, and documents larger than 20,000,000
        // characters fail to load.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 20000000L
        };
        using var reader = XmlReader.Create(xmlPath, settings);
        var doc = XDocument.Load(reader);
        // Only the first matching element anywhere in the document counts, whatever its namespace;
        // a missing element becomes an empty string.
        var versione = doc.Descendants().FirstOrDefault(element => element.Name.LocalName == "FormatoTrasmissione")?.Value ?? string.Empty;
        var tipo = doc.Descendants().FirstOrDefault(element => element.Name.LocalName == "TipoDocumento")?.Value ?? string.Empty;
        var isEstera = versione == "FPA12" || ForeignIntegration.Supported(tipo);
        // For FPA12 and for the self-invoice document types that ForeignIntegration supports, the
        // active company is matched as the CessionarioCommittente; for all others it is matched
        // as the CedentePrestatore.
        var cedente = doc.Descendants().FirstOrDefault(element => element.Name.LocalName == (isEstera ? "CessionarioCommittente" : "CedentePrestatore"));
        // Takes the IdPaese of the first IdFiscaleIVA under the chosen party, or null when the
        // party or the element is missing.
        var idFiscale = cedente?.Descendants().FirstOrDefault(element => element.Name.LocalName == "IdFiscaleIVA")
            ?.Elements().FirstOrDefault(element => element.Name.LocalName == "IdPaese")?.Value;
        // The country check applies only on the CessionarioCommittente path, and a null IdPaese
        // fails it as well.
        if (isEstera && idFiscale != "IT")
            throw new UserActionException("FPR/FSM armata: IdTrasmittente deve essere IT. Annullato.");
        var fiscale = cedente?.Descendants().FirstOrDefault(element => element.Name.LocalName == "IdFiscaleIVA")
            ?.Elements().FirstOrDefault(element => element.Name.LocalName == "IdCodice")?.Value;
        // An empty company VAT number always fails. Otherwise the comparison trims both sides and
        // ignores case, so "abc123 " in the XML matches "ABC123", and a missing IdCodice (null)
        // never matches.
        if (string.IsNullOrWhiteSpace(company.PartitaIva) ||
            !string.Equals(fiscale?.Trim(), company.PartitaIva.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new UserActionException("Il cedente XML non corrisponde all'azienda attiva. Annullato.");
    }

    /// <summary>
    /// The LicenseManager check covers the designer while the constructor is running, and
    /// Site.DesignMode covers a form that is already sited in a designer.
    /// </summary>
    private bool IsInDesignMode() => LicenseManager.UsageMode == LicenseUsageMode.Designtime || (Site?.DesignMode == true);

    private void OpenClientSearch()
    {
        using var searchForm = new ClientSearchForm();
        var result = searchForm.ShowDialog(this);
        // DataChanged is handled even when the dialog is cancelled, because edits to clients
        // inside it have already been made.
        if (searchForm.DataChanged)
        {
            MarkInvoiceModified(updateInternalHash: false);
            SafeRefreshState();
        }

        // The chosen client is applied only on OK; both branches may run, refreshing state twice.
        if (result == DialogResult.OK && searchForm.SelectedClient != null)
        {
            FillClientFields(searchForm.SelectedClient);
            SafeRefreshState();
        }
    }

    // Sostituisce tutti i gestori accumulati in precedenza sullo stesso comando.
    private static void WireClickHandler(Control? control, EventHandler handler)
    {
        if (control == null) return;
        // Reads Control's private static EventClick key and Component's protected Events list by
        // reflection, so that the existing Click delegates can be found.
        var clickEventKey = typeof(Control).GetField("EventClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null);
        var eventsProperty = typeof(Component).GetProperty("Events", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        // If either member cannot be found, the handler is simply added, and handlers registered
        // earlier stay attached alongside it.
        if (clickEventKey == null || eventsProperty == null)
        {
            control.Click += handler;
            return;
        }
        var events = eventsProperty.GetValue(control) as EventHandlerList;
        var currentHandler = events?[clickEventKey];
        // Each delegate in the invocation list is removed on its own, so any number of earlier
        // subscriptions is cleared before the single new one is added.
        if (currentHandler is not null)
            foreach (Delegate invocation in currentHandler.GetInvocationList())
                events!.RemoveHandler(clickEventKey, invocation);
        control.Click += handler;
    }

    private void ValidateAndPreviewInvoice()
    {
        var fatturaData = BuildFatturaData();
        var businessErrors = new FatturaValidator().Validate(fatturaData);
        // Business rules are checked first, and XML is generated and checked against the schema
        // only when they all pass.
        if (businessErrors.Count > 0)
        {
            MessageBox.Show("Dati fattura non ancora corretti:\n\n" + string.Join("\n", businessErrors));
            return;
        }
        var previewDoc = XmlGenerator.CreateFatturaPA12(fatturaData, null, true, true, true, true);
        var xsdResult = InvoiceXmlValidator.Validate(previewDoc, true, null, null);
        ShowValidationReport(xsdResult);
    }

    private decimal ParseCellDecimal(DataGridViewRow row, string columnName)
    {
        // A null cell gives an empty string and fails to parse, as does text that is not valid in
        // the current culture; both yield 0.
        if (!decimal.TryParse(Convert.ToString(row.Cells[columnName].Value), out var value))
            return 0m;
        return value;
    }

    private void FillClientFields(FatturaPA.Core.Client client)
    {
        // The flag stays raised while the fields change and is lowered in finally, even if a
        // setter throws.
        isFillingClientFields = true;
        try
        {
            publicAdministrationCheck.Checked = client.IsPublicAdministration;
            SetTextValue("txtDenominazioneCessionario", client.Denominazione);
            SetTextValue("txtNome", client.Nome);
            SetTextValue("txtCognome", client.Cognome);
            SetTextValue("txtCFCessionario", client.EffectiveCodiceFiscale);
            SetTextValue("txtPIVACessionario", client.PartitaIva);
            SetTextValue("txtIndirizzoCessionario", client.Indirizzo);
            SetTextValue("txtCAPCessionario", client.CAP);
            SetTextValue("txtComuneCessionario", client.Comune);
            SetTextValue("txtProvinciaCessionario", client.Provincia);
            // Blank values fall back to "IT" for the country and "0000000" for the recipient code,
            // the same defaults that ClientFromPage applies when reading back.
            SetTextValue("txtNazioneCessionario", string.IsNullOrWhiteSpace(client.Nazione) ? "IT" : client.Nazione);
            SetTextValue("txtTelefono", client.Telefono ?? string.Empty);
            SetTextValue("txtPECCessionario", client.Pec ?? string.Empty);
            SetTextValue("txtIBANCessionario", client.Iban ?? string.Empty);
            SetTextValue("txtCodiceDestinatario", string.IsNullOrWhiteSpace(client.CodiceDestinatario) ? "0000000" : client.CodiceDestinatario);
        }
        finally { isFillingClientFields = false; }
        // The summary is refreshed once, after every field is set, instead of once per field.
        RefreshClientSummary();
    }

    /// <summary>The client as the client page's fields give it.</summary>
    private FatturaPA.Core.Client ClientFromPage() => new FatturaPA.Core.Client
    {
        Denominazione = GetTextValue("txtDenominazioneCessionario"),
        IsPublicAdministration = publicAdministrationCheck.Checked,
        Nome = GetTextValue("txtNome"),
        Cognome = GetTextValue("txtCognome"),
        CodiceFiscale = GetTextValue("txtCFCessionario").ToUpperInvariant(),
        PartitaIva = GetTextValue("txtPIVACessionario").ToUpperInvariant(),
        Indirizzo = GetTextValue("txtIndirizzoCessionario"),
        CAP = GetTextValue("txtCAPCessionario"),
        Comune = GetTextValue("txtComuneCessionario"),
        Provincia = GetTextValue("txtProvinciaCessionario"),
        Nazione = string.IsNullOrWhiteSpace(GetTextValue("txtNazioneCessionario")) ? "IT" : GetTextValue("txtNazioneCessionario"),
        Telefono = string.IsNullOrWhiteSpace(GetTextValue("txtTelefono")) ? null : GetTextValue("txtTelefono"),
        Pec = string.IsNullOrWhiteSpace(GetTextValue("txtPECCessionario")) ? null : GetTextValue("txtPECCessionario"),
        Iban = string.IsNullOrWhiteSpace(GetTextValue("txtIBANCessionario")) ? null : GetTextValue("txtIBANCessionario"),
        CodiceDestinatario = string.IsNullOrWhiteSpace(GetTextValue("txtCodiceDestinatario")) ? "0000000" : GetTextValue("txtCodiceDestinatario")
    };

    private void SaveClient()
    {
        // Refreshes the change tracker before the page is read, so that what it tracks matches the
        // fields being saved.
        changeTracker?.Refresh();
        var client = ClientFromPage();

        var validator = new ClientValidator();
        var errors = validator.Validate(client);
        if (errors.Count > 0)
        {
            MessageBox.Show("Dati cliente non validi:\n\n" + string.Join("\n", errors));
            return;
        }

        try
        {
            // The directory is loaded fresh for each save, and the client is stored keyed on its
            // tax identity.
            var clients = new ClientDirectory(null);
            clients.Load();
            clients.SaveByTaxIdentity(client);
        }
        catch (Exception ex)
        {
            // A failed save shows the message and returns before any refresh or change marking.
            MessageBox.Show(ex.Message, "Cliente non salvato", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        SafeRefreshState();
        // The internal hash is left unchanged; the confirmation message states that the invoice
        // being edited was not changed.
        MarkInvoiceModified(updateInternalHash: false);
        MessageBox.Show("Cliente " + client.DisplayName + " salvato in anagrafica.\n" + client.FiscalSummary + ". La fattura in lavorazione non è stata modificata.");
    }

    private void CommitInvoiceNumber()
    {
        // A missing number box passes null to the commit call.
        InvoiceNumberManager.TryCommitFromString(invoiceNumberBox?.Text);
    }

    private void OpenGeneratedFile()
    {
        if (string.IsNullOrWhiteSpace(generatedPdfPath) || !File.Exists(generatedPdfPath))
        {
            MessageBox.Show("Genera prima la fattura, poi usa il pulsante Apri.");
            return;
        }

        try
        {
            // UseShellExecute makes the system open the PDF with its associated application
            // instead of running it as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = generatedPdfPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Impossibile aprire il file: " + ex.Message);
        }
    }

    private void ShowSdiConfig()
    {
        using var dlg = new ConfigSdiForm();
        dlg.ShowDialog(this);
    }

    private void SearchClients()
    {
        OpenClientSearch();
    }

    private void OpenInvoiceXml()
    {
        var path = generatedXmlPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            // With no generated file on record, the expected path is worked out from the number
            // and date in the current form.
            var fatturaData = BuildFatturaData();
            path = appStorage.GetXmlOutputPath(fatturaData.Documento.Numero, fatturaData.Documento.Data);
        }

        // Opens only a file that actually exists, whether it is the recorded one or the worked-out
        // one.
        if (File.Exists(path))
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return;
        }

        MessageBox.Show("Prima genera la fattura PA e poi potrai aprire l'XML versionato.");
    }

    private void StartNewInvoice()
    {
        try
        {
            // Counts only real rows (not the new-row placeholder) that have non-blank text in the
            // column named by StringDecoder; the question is asked only when such a row exists.
            bool hasUsefulContent = linesGrid.Rows.Cast<DataGridViewRow>().Any(r => !r.IsNewRow && !string.IsNullOrWhiteSpace(Convert.ToString(r.Cells[StringDecoder.Get(624474632)].Value)));
            // The default button is No, so pressing Enter keeps the current invoice.
            if (hasUsefulContent && MessageBox.Show(this, "Pulire la fattura corrente?", "Nuova fattura", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            EnterInvoiceMode();
            ClearInvoiceFields();
            ClearSelection();
            ShowPage(StringDecoder.Get(624474070));
            if (issueDatePicker != null)
            {
                issueDatePicker.Value = DateTime.Today;
            }

            // The number preview follows the date set to today just above.
            RefreshInvoiceNumberPreview(DateTime.Today);
        }
        catch
        {
            // Pulizia campi non critica.
        }
    }

    private void OnDeliveryDateChanged(object? sender, EventArgs e)
    {
        ClearInvoiceFields();
        // The preview uses the issue date picker's date, not the sender of the event.
        RefreshInvoiceNumberPreview(issueDatePicker.Value.Date);
    }

    private void DeleteUnsentInvoice()
    {
        if (isSavingOrSending || isArchiveLoading)
        {
            throw new UserActionException("Salva o annulla le modifiche in corso prima di eliminare una fattura.");
        }

        // The confirmation text below uses the number, date and customer of this selected entry.
        var selected = SelectedInvoice ?? throw new UserActionException("Seleziona prima una fattura dell'archivio.");
        var removedFolder = Path.Combine(Paths.BaseDir, "xml");
        // Prepare runs before the prompt, and the XmlHash it returns is passed to Delete
        // afterwards.
        var plan = UnsentInvoiceDeletion.Prepare(archive, selected.Id, removedFolder);
        var prompt = $"Eliminare la fattura n. {selected.Number} del {selected.Date:dd/MM/yyyy} intestata a {selected.Customer}?\n\nLa fattura non risulta trasmessa allo SDI: il file XML viene tolto dall'archivio e ne resta una copia nella cartella delle fatture eliminate.";
        if (MessageBox.Show(this, prompt, "Elimina fattura non inviata", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        var removedCopy = UnsentInvoiceDeletion.Delete(archive, selected.Id, removedFolder, plan.XmlHash);
        // If the deleted invoice is the one open for editing, its fields are cleared; otherwise,
        // if it is the last generated file, only the selection is cleared.
        if (editableInvoice != null && InvoiceArchive.Identity(editableInvoice.Path) == selected.Id)
        {
            ClearInvoiceFields();
        }
        else if (generatedXmlPath != null && InvoiceArchive.Identity(generatedXmlPath) == selected.Id)
        {
            ClearSelection();
        }

        // The archive list is reloaded after deletion so the removed entry no longer appears.
        archivedInvoices = archive.Load(false);
        ReloadInvoices();
        DetailBox.Text = "Fattura eliminata. Copia conservata in: " + removedCopy + ".";
    }

    private void RemoveSelectedRow()
    {
        var row = linesGrid.CurrentRow;
        if (row == null || row.IsNewRow)
        {
            return;
        }

        // Cancels a pending cell edit before removal, so a half-typed value is never committed
        // into a row that is about to go.
        linesGrid.CancelEdit();
        // Checks again after CancelEdit that the row still belongs to this grid and is not the
        // placeholder before removing it.
        if (row.DataGridView == linesGrid && !row.IsNewRow)
        {
            linesGrid.Rows.Remove(row);
        }

        // Clears the pending-edit flag because the edit was cancelled rather than committed, then
        // recomputes totals.
        isCellEditPending = false;
        UpdateTotals();
        ClearSelection();
    }

    private void LoadDeliveryDocument()
    {
        if (isSavingOrSending || isArchiveLoading || isPurchaseJobRunning)
        {
            throw new UserActionException("Completa o annulla la modifica in corso prima di caricare un documento di consegna.");
        }

        // The dialog gets the archive, the stored company and clients, and the EnsureLicensed
        // callback.
        using var dialog = new DeliveryDocumentsForm(archive, appStorage.LoadCompany(), appStorage.LoadClients(), EnsureLicensed);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var prepared = dialog.Prepared;
        if (prepared == null)
        {
            return;
        }

        // The replacement question is asked only when the grid already has real rows; the default
        // is No.
        if (linesGrid.Rows.Cast<DataGridViewRow>().Any(row => !row.IsNewRow) &&
            MessageBox.Show(this, "Sostituire le righe della fattura corrente con quelle del documento di consegna?", "Documenti di consegna", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        LoadDeliveryDraft(prepared);
    }

    private void ApplyDeliveryAllocations(FatturaData data)
    {
        // A null or empty allocation list sets the flag to false, so CollectDeliveryAllocations
        // then does nothing.
        hasDeliveryAllocations = data.DeliveryAllocations?.Count > 0;
        if (!hasDeliveryAllocations)
        {
            return;
        }

        foreach (var allocation in data.DeliveryAllocations!)
        {
            var row = linesGrid.Rows[allocation.InvoiceLine - 1];
            // Each row keeps its own copy of the allocation in the tag, locks two cells against
            // editing and is highlighted so it can be recognised.
            row.Cells[StringDecoder.Get(624474632)].Tag = allocation.Copy();
            row.Cells[StringDecoder.Get(624467084)].ReadOnly = true;
            row.Cells[StringDecoder.Get(624467097)].ReadOnly = true;
            row.Cells[StringDecoder.Get(624474632)].Style.BackColor = Color.LightYellow;
        }
    }

    private void CollectDeliveryAllocations(FatturaData data, DataGridView grid)
    {
        if (!hasDeliveryAllocations)
        {
            return;
        }

        // Row positions here line up with data.Linee, which is why the quantity below can be read
        // by the same index.
        var rows = grid.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow).ToList();
        data.DeliveryAllocations = new List<DeliveryAllocation>();
        for (var index = 0; index < rows.Count; index++)
        {
            // A row without an allocation tag, such as one added by hand, stops the build.
            if (rows[index].Cells[StringDecoder.Get(624474632)].Tag is not DeliveryAllocation source)
            {
                throw new UserActionException("Ogni riga deve restare collegata al proprio documento di consegna.");
            }

            var allocation = source.Copy();
            allocation.InvoiceLine = index + 1;
            allocation.Quantity = data.Linee[index].Quantita;
            data.DeliveryAllocations.Add(allocation);
        }

        // A grid with no real rows yields an empty list, which is rejected here.
        if (data.DeliveryAllocations.Count == 0)
        {
            throw new UserActionException("Nessuna riga collegata ai documenti di consegna.");
        }

        // References are brought in line with the rebuilt allocations only after all of them are
        // collected.
        DeliveryBillingLedger.SyncReferences(data);
    }

    private void EditDeliveryReferences()
    {
        // Manual references are refused whenever lines are tied to work or delivery allocations.
        if (hasWorkAllocations)
        {
            throw new UserActionException("Riferimenti non modificabili: la fattura ha righe collegate a lavorazioni.");
        }

        if (hasDeliveryAllocations)
        {
            throw new UserActionException("Riferimenti non modificabili: la fattura ha righe collegate a documenti di consegna.");
        }

        // The second argument is true when no existing invoice is open for editing.
        using var dialog = new DeliveryReferencesDialog(BuildFatturaData(), editableInvoice == null);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Each list is replaced with a copy of the dialog's result, not a live reference to it.
        deliveryNoteReferences = dialog.DeliveryNotes.ToList();
        serviceEvidenceReferences = dialog.ServiceEvidence.ToList();
        phases = dialog.Phases.ToList();
        if (dialog.PreparedDeferredDate is DateTime deferredDate)
        {
            // Selects the first document type whose text starts with "TD24"; First throws if there
            // is none. The issue date then becomes the prepared date.
            documentTypePicker.SelectedItem = documentTypePicker.Items.Cast<object>().First(item => Convert.ToString(item)?.StartsWith("TD24", StringComparison.Ordinal) == true);
            issueDatePicker.Value = deferredDate;
        }

        UpdateTotals();
        ClearSelection();
    }

    private void WireGridEvents()
    {
        linesGrid.CellDoubleClick += OnDescriptionCellClick;
        // The price cell carries the line's discounts and surcharges: a double-click edits them.
        linesGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == linesGrid.Columns[StringDecoder.Get(624467045)].Index && !linesGrid.Rows[e.RowIndex].IsNewRow) RunSafely(() => EditPriceAdjustments(false)); };
        linesGrid.CellValueChanged += OnDescriptionCellEnter;
        linesGrid.RowsAdded += OnRowsAddedTooltips;
        // RowsAdded covers only rows added from now on, so tooltips for rows already in the grid
        // are built here.
        for (var i = 0; i < linesGrid.Rows.Count; i++)
        {
            RefreshDescriptionTooltip(i);
        }
    }

    /// <summary>
    /// Greedy word wrap by measured pixel width: words are joined with single spaces until the next
    /// one would overflow, then a new line starts. Each source line is wrapped on its own, and a
    /// blank source line stays blank.
    /// </summary>
    internal static string WrapDescriptionTooltip(string text, Font font, int width)
    {
        var output = new System.Text.StringBuilder();
        foreach (var line in text.Replace("\r\n", "\\n  •  ").Replace('\r', '\n').Split('\n'))
        {
            if (output.Length > 0) output.AppendLine();
            var current = new System.Text.StringBuilder();
            // Splitting with an empty separator array splits on any whitespace, and empty entries
            // are dropped, so runs of spaces collapse.
            foreach (var word in line.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries))
            {
                if (current.Length > 0)
                {
                    if (MeasureTextWidth(current + " " + word, font) > width) { output.AppendLine(current.ToString()); current.Clear(); }
                    else current.Append(' ');
                }
                // A word wider than the limit is broken character by character; a single character
                // is always placed, even when it alone is wider than the limit.
                foreach (var further in word)
                {
                    if (current.Length > 0 && MeasureTextWidth(current.ToString() + further, font) > width) { output.AppendLine(current.ToString()); current.Clear(); }
                    current.Append(further);
                }
            }
            output.Append(current);
        }
        return output.ToString();
    }

    protected override void Dispose(bool disposing)
    {
        // Only on an explicit dispose are designer components released; the base class then
        // disposes the form itself.
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }
}
