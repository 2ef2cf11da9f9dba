/*
 * Builds the invoice totals shown under the line grid and creates credit or debit notes
 * (TD16/TD17) from archived invoices, along with several modal dialogs. UpdateTotals puts together
 * a throwaway FatturaData from the editor's fields and grid rows, then writes the resulting
 * figures into totalsLabel and resizes the layout row that holds the label. StartVariation checks
 * the selected archive entry and either hands it to the allocation-note editor or, after the user
 * confirms, passes it to CreateVariation. CreateVariation refills the editor's shared fields
 * (stamp, VAT payment, references, withholdings, contributions, rounding, lines) from the source
 * and then calls UpdateTotals, as ShowVatPaymentDialog also does after changing vatPayment.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FatturaPA.Core;

namespace FatturaPA.App;

public partial class MainForm : Form
{
    /// <summary>
    /// Recomputes every figure from the current form state on each call, so it can run after any
    /// edit; only InvalidOperationException, OverflowException and ArgumentException are turned
    /// into a red message, and any other exception reaches the caller.
    /// </summary>
    private void UpdateTotals()
    {
        try
        {
            // When an invoice is being edited, its saved company is used; otherwise a bare Company
            // carries only the regime picked in the combo. The document type is the text before
            // the first space of the picker item, so "TD01 Fattura" gives "TD01", and "TD01" is
            // used when nothing is selected.
            var data = new FatturaData
            {
                Cedente = editableInvoice?.Data.Cedente ?? new Company { RegimeFiscale = Convert.ToString(regimeCombo.SelectedItem) ?? "RF01" },
                Cessionario = new Client
                {
                    Nazione = GetTextValue("txtNazioneCessionario")
                },
                Documento = new DatiDocumento { Data = issueDatePicker.Value.Date, TipoDocumento = (documentTypePicker.SelectedItem?.ToString() ?? "TD01").Split(' ')[0] },
                InvoicedAdvances = invoicedAdvances,
                DocumentAdjustments = documentAdjustments,
                DocumentRounding = documentRounding,
                Stamp = stampDuty,
                VatPayment = vatPayment,
                Withholdings = withholdings,
                Contributions = pensionContributions
            };
            // Skips the grid's new-row placeholder and any row whose key cell is blank, so
            // half-typed rows don't count; a row counts as subject to withholding only when its
            // Tag is a boxed true.
            foreach (DataGridViewRow row in linesGrid.Rows)
            {
                if (row.IsNewRow || string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[StringDecoder.Get(624474632)].Value))) continue;
                data.Linee.Add(new Linea
                {
                    Withholding = row.Tag is true,
                    Adjustments = GetRowAdjustments(row),
                    Quantita = ParseCellDecimal(row, StringDecoder.Get(624467084)),
                    PrezzoUnitario = ParseCellDecimal(row, StringDecoder.Get(624467045)),
                    AliquotaIva = ParseCellDecimal(row, StringDecoder.Get(624467061)),
                    Natura = Convert.ToString(row.Cells[StringDecoder.Get(624467010)].Value)
                });
            }
            // The rounding difference is added only to this local data's DocumentRounding; it
            // doesn't change the documentRounding field.
            data.DocumentRounding += ComputeRoundingDifference(data);
            totalsLabel.ForeColor = SystemColors.ControlText;
            // Each amount uses the "#,##0.00" pattern, which puts in group separators and always
            // shows two decimals, so 1234.5 comes out as 1,234.50 under the current culture's
            // separators.
            totalsLabel.Text = $"Totale righe {data.TotaleImponibile:#,##0.00} EUR - IVA {data.TotaleIva:#,##0.00} EUR - Totale documento {data.Totale:#,##0.00} EUR";
            // The contributions, withholdings and net part is appended only when one of these
            // settings can make the net payable differ from the plain total.
            if (data.DocumentAdjustments.Count > 0 || data.Linee.Any(line => line.Adjustments.Count > 0)
                || data.EffectiveRounding != decimal.Zero || data.Withholdings.Count > 0 || data.Contributions.Count > 0
                || data.HasStamp || data.IsSmallBusinessExempt || data.VatPayment.Code != VatPayment.Immediate)
                totalsLabel.Text += $" - Cassa {data.TotalContributions:#,##0.00} EUR - Ritenute {data.TotalWithholding:#,##0.00} EUR - Netto {data.NetPayable:#,##0.00} EUR";
            if (data.DocumentAdjustments.Count > 0)
                totalsLabel.Text += " - Adeguamenti prezzo: " + string.Join(", ", data.DocumentAdjustments.Select(item => item.Description));
            if (data.EffectiveRounding != decimal.Zero) totalsLabel.Text += $" - Arrotondamento {data.EffectiveRounding:#,##0.00}";
            if (data.InvoicedAdvances.Count > 0)
                totalsLabel.Text += $" - Acconti {data.AdvancesNet:#,##0.00}/{data.AdvancesTax:#,##0.00} da detrarre - Netto {data.NetPayable:#,##0.00}";
            if (data.VatPayment.Code == VatPayment.Split)
                totalsLabel.Text += $" - Split {data.SplitVat:#,##0.00}";
            if (data.VatPayment.Code == VatPayment.Deferred)
                totalsLabel.Text += " - IVA differita";
            if (data.HasStamp)
                totalsLabel.Text += $" - Bollo {data.StampAmount:#,##0.00} ({(data.Stamp.ChargeCustomer ? "a carico cessionario" : "a carico cedente")})";
            // For a payment on account, no advanceAmount gives a hint that the rounding is manual;
            // otherwise the advance and the remainder are shown, so a net of 1000.00 with an
            // advance of 300.00 reads "300.00 su 700.00".
            if (paymentConditionsComboBox.SelectedValue as string == InvoiceDocumentType.PaymentOnAccount)
                totalsLabel.Text += !advanceAmount.HasValue ? " - Arrotondamento acconto manuale" : $" - Arrotondamento disponibile {advanceAmount.Value:#,##0.00} su {data.NetPayable - advanceAmount.Value:#,##0.00}";

            // Grows the label's row in its TableLayoutPanel to 22 pixels per text line plus 38,
            // with a floor of 100: one line gives 60, so 100 is used, and three lines give 104.
            var panel = totalsLabel.Parent;
            if (panel?.Parent is TableLayoutPanel containerPanel)
            {
                int row = containerPanel.GetRow(panel);
                if (row >= 0 && row < containerPanel.RowStyles.Count)
                    containerPanel.RowStyles[row].Height = Math.Max(100, totalsLabel.Text.Split('\n').Length * 22 + 38);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or OverflowException or ArgumentException)
        {
            totalsLabel.ForeColor = Color.Firebrick;
            totalsLabel.Text = "Totali non disponibili: " + exception.Message;
        }
    }

    /// <summary>
    /// Adds the report button to parent and positions it once at once; the 2-second timer calls
    /// Place again on each tick but only starts when startTimer is true. The form's Disposed event
    /// and the button's Click are both routed to the shared context object.
    /// </summary>
    private void AddMessageToast(Control parent, bool startTimer)
    {
        var context = new BusyIndicatorContext { isBusy = startTimer, owner = this };
        context.button = new Button
        {
            Name = "ReportButton", Text = "Segnala bug e idea", Width = 152, Height = 58, FlatStyle = FlatStyle.Flat,
            BackColor = Color.White, ForeColor = InactiveNavColor,
            Margin = new Padding(0, 28, 0, 0)
        };
        parent.Controls.Add(context.button);
        context.Place();
        context.timer = new System.Windows.Forms.Timer { Interval = 2000 };
        context.timer.Tick += context.Place;
        if (context.isBusy) context.timer.Start();
        Disposed += context.OnOwnerDisposed;
        context.button.Click += context.OnButtonClick;
    }

    /// <summary>
    /// The using declaration disposes the dialog once the modal ShowDialog returns.
    /// </summary>
    private void ShowSupportReport() { using var form = CreateSupportReportForm(); form.ShowDialog(this); }

    /// <summary>
    /// Returns an unshown dialog that the caller must dispose. The controls are added fill first,
    /// then top, then bottom; WinForms docks in reverse z-order, so the button panel and the label
    /// take their edges and the text box fills what remains.
    /// </summary>
    private Form CreateSupportReportForm()
    {
        var context = new PecTestDialogContext { Owner = this };
        context.dialog = new Form { Text = "Aiuto e segnalazioni", Size = new Size(780, 580), MinimumSize = new Size(620, 440), StartPosition = FormStartPosition.CenterParent, Font = Font };
        // The read-only text box holds the report text built by SupportReport.Default, without
        // wrapping, so the user can copy it.
        context.addressBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Text = SupportReport.Default.BuildText() };
        context.statusLabel = new Label { Dock = DockStyle.Top, Height = 75, Padding = new Padding(10), Text = "Per assistenza o proposte, copia i dati tecnici necessari. Non inserire password o dati riservati, e allega solo export o backup fidati." };
        context.buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55, Padding = new Padding(8) };
        context.isSending = false;
        context.isBusy = false;
        context.dialog.FormClosing += context.OnDialogClosing;
        context.closeButton = new Button { Text = "Apri segnalazione", AutoSize = true, Height = 38 };
        context.buttonPanel.Controls.Add(context.closeButton);
        context.closeButton.Click += context.OnOpenReportClick;
        context.buttonPanel.Controls.Add(CreateActionButton("Copia dati", context.CopyReport, true));
        context.buttonPanel.Controls.Add(CreateActionButton("Invia email", DelegateCache.Instance.OpenSupportMail, false));
        context.buttonPanel.Controls.Add(CreateActionButton("Chiudi", context.dialog.Close, false));
        context.dialog.Controls.Add(context.addressBox);
        context.dialog.Controls.Add(context.statusLabel);
        context.dialog.Controls.Add(context.buttonPanel);
        return context.dialog;
    }

    /// <summary>
    /// Refuses to run while an allocation note is attached; this check throws before any Form
    /// exists, so there is nothing to dispose at that point.
    /// </summary>
    private void ShowDateCorrectionDialog()
    {
        var context = new DateCorrectionDialog { Owner = this };
        if (allocationNote != null) throw new UserActionException("Scollega l'allegato bonus prima di importare un PDF attestazioni.");
        context.Dialog = new Form { Text = "Allegato bonus attestazioni", Size = new Size(490, 260), StartPosition = FormStartPosition.CenterParent, Font = Font };
        try
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 3 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Prefills from the current invoice reference when one exists, limits the number to 20
            // characters and falls back to the issue date for the date.
            context.InputBox = new TextBox { Text = invoiceReference?.Number ?? string.Empty, Dock = DockStyle.Fill, MaxLength = 20 };
            context.DatePicker = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = invoiceReference?.Date ?? issueDatePicker.Value.Date, Dock = DockStyle.Fill };
            layout.Controls.Add(new Label { Text = "Numero fattura collegata", AutoSize = true }, 0, 0);
            layout.Controls.Add(context.InputBox, 1, 0);
            layout.Controls.Add(new Label { Text = "Data fattura collegata", AutoSize = true }, 0, 1);
            layout.Controls.Add(context.DatePicker, 1, 1);

            var createButton = new Button { Text = "Crea allegato vuoto", AutoSize = true };
            createButton.Click += context.OnCreateClick;
            layout.Controls.Add(createButton, 1, 2);

            context.Dialog.Controls.Add(layout);
            // The finally block disposes the dialog even when building the layout throws before
            // ShowDialog.
            context.Dialog.ShowDialog(this);
        }
        finally { context.Dialog?.Dispose(); }
    }

    /// <summary>
    /// The selected archive entry must be a real invoice: it counts as a simulation when either the
    /// flag is set or its status ends in "_SIM" (compared ordinally).
    /// </summary>
    private void StartVariation(string variationType)
    {
        ArchivedInvoice selected = SelectedInvoice ?? throw new UserActionException("Seleziona una fattura salvata in archivio.");
        if (selected.IsSimulation || selected.Status.EndsWith("_SIM", StringComparison.Ordinal))
            throw new UserActionException("Il bonus si collega solo a una fattura reale con identificativo SdI.");
        if (requiresCompanyCheck) RequireInvoiceCompany(selected.XmlPath, appStorage.LoadCompany());
        var archived = EditableInvoice.ReadForVariation(selected.XmlPath);
        // Autoreverse types, meaning TD19 or any type ForeignIntegration supports, are rejected
        // before anything else is looked at.
        if (archived.Documento.TipoDocumento == "TD19" || ForeignIntegration.Supported(archived.Documento.TipoDocumento))
            throw new UserActionException("L'attestazione non si associa a un autoreverse.");
        // A null WorkAllocations list makes the comparison false, so only a non-empty list, or a
        // TD26/TD27 document, marks works as selected.
        var worksSelected = archived.WorkAllocations?.Count > 0
            || archived.Documento.TipoDocumento is "TD26" or "TD27";
        if (worksSelected || archived.AllocationNote != null)
        {
            // TD16 maps to "TD04" and any other variation type to "TD05" before the
            // allocation-note editor opens; the variation itself isn't created on this path.
            EditAllocationNote(selected, variationType == "TD16" ? "TD04" : "TD05");
            return;
        }
        if (archived.Documento.TipoDocumento is "TD16" or "TD17")
            throw new UserActionException("Le autofatture inversione contabile non collegano Stato avanzamento lavori o bonus.");
        string confirmation =
            $"Vuoi comunque {(variationType == "TD16" ? "allegare" : "collegare")} il documento alla fattura {archived.Documento.Numero}? Nessun dato stato avanzamento o bonus risulta collegato in archivio.";
        // The default button is No, and any answer other than Yes stops without changing the
        // editor.
        if (MessageBox.Show(this, confirmation, "Allegato bonus", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        CreateVariation(archived, variationType);
    }

    /// <summary>
    /// Repeats the autoreverse check so that callers other than StartVariation are covered too; a
    /// variation type other than TD16/TD17 raises ArgumentException rather than a user message.
    /// </summary>
    private void CreateVariation(FatturaData source, string variationType)
    {
        var context = new DocumentTypeContext { Text = variationType };
        if (source.Documento.TipoDocumento == "TD19" || ForeignIntegration.Supported(source.Documento.TipoDocumento))
            throw new UserActionException("La variazione non si applica a un autoreverse.");
        if (!(context.Text is "TD16" or "TD17"))
            throw new ArgumentException("Tipo variazione non valido.");
        if (!new[] { "TD01", "TD26", "TD27", "TD02", "TD03", "TD06", "TD24" }.Contains(source.Documento.TipoDocumento))
            throw new UserActionException("Il tipo documento della fattura non ammette questa variazione.");
        BeginNewInvoice(source.Cessionario);
        // Selects the first picker item that the context matches; First throws
        // InvalidOperationException when no item matches.
        documentTypePicker.SelectedItem = documentTypePicker.Items.Cast<object>().First(context.MatchesType);
        invoiceReference = new InvoiceReference(source.Documento.Numero, source.Documento.Data);
        stampDuty = source.Stamp.Copy();
        // A stamp copied in Apply mode is switched to Automatic for the new document; other modes
        // are kept as they are.
        if (stampDuty.Mode == StampMode.Apply) stampDuty.Mode = StampMode.Automatic;
        vatPayment = source.VatPayment.Copy();
        documentReferences = source.DocumentReferences.Select(item => item.Copy()).ToList();
        deliveryNoteReferences = source.DeliveryNotes.Select(item => item.Copy()).ToList();
        serviceEvidenceReferences = source.ServiceEvidence.Select(item => item.Copy()).ToList();
        // ToList makes a new list, but the phase objects in it are the same instances as in the
        // source, unlike the collections above, which go through Copy().
        phases = source.WorkProgressPhases.ToList();
        withholdings = source.Withholdings.Select(item => item.Copy()).ToList();
        pensionContributions = source.Contributions.Select(item => item.Copy()).ToList();
        // When the source has invoiced advances, PartialVariation.Create is called with 100m, and
        // its rounding, withholdings, contributions and lines replace the ones copied above;
        // otherwise the source's adjustments, rounding and lines are used as they are.
        if (source.InvoicedAdvances.Count > 0)
        {
            FatturaData partial = PartialVariation.Create(source, 100m, context.Text, issueDatePicker.Value.Date, invoiceNumberBox.Text);
            documentRounding = partial.DocumentRounding;
            withholdings = partial.Withholdings.Select(item => item.Copy()).ToList();
            pensionContributions = partial.Contributions.Select(item => item.Copy()).ToList();
            foreach (Linea line in partial.Linee) AddInvoiceLine(line);
        }
        else
        {
            documentAdjustments = source.DocumentAdjustments.Select(item => item.Copy()).ToList();
            documentRounding = source.DocumentRounding;
            foreach (Linea line in source.Linee) AddInvoiceLine(line);
        }
        UpdateTotals();
        ClearSelection();
        statusLabel2.Text = $"{(context.Text == "TD16" ? "Nota di credito" : "Nota di debito")} per la fattura {source.Documento.Numero} del {source.Documento.Data:dd/MM/yyyy} pronta.";
    }

    /// <summary>
    /// The dialog starts from the current invoice data, and vatPayment changes only when the user
    /// confirms with OK.
    /// </summary>
    private void ShowVatPaymentDialog()
    {
        using var dialog = new VatPaymentDialog(CollectInvoiceData());
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        vatPayment = dialog.Result.Copy();
        UpdateTotals();
        ClearSelection();
    }

    /// <summary>
    /// The guard throws before the form is built, so nothing needs disposing when the request is
    /// refused.
    /// </summary>
    private void OpenWorkContracts()
    {
        // Opening contracts is refused while an invoice is being saved or sent, the archive is
        // loading or a purchase job runs.
        if (isSavingOrSending || isArchiveLoading || isPurchaseJobRunning)
            throw new UserActionException("Salva o annulla la fattura corrente prima di aprire i contratti lavori.");
        using var form = new WorkContractsForm(archive, appStorage.LoadCompany(), appStorage.LoadClients(), EnsureLicensed);
        // Stops when the form is cancelled or Prepared isn't a FatturaData; replacing existing
        // rows needs a Yes, with No as the default button.
        if (form.ShowDialog(this) != DialogResult.OK || form.Prepared is not FatturaData prepared) return;
        if (linesGrid.Rows.Cast<DataGridViewRow>().Any(row => !row.IsNewRow)
            && MessageBox.Show(this, "Le righe presenti saranno sostituite. Continuare?", "Contratti lavori", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        LoadWorkDraft(prepared);
    }

    private void MarkWorkAllocationRows(FatturaData data)
    {
        hasWorkAllocations = data.WorkAllocations?.Count > 0;
        if (!hasWorkAllocations) return;
        foreach (WorkAllocation allocation in data.WorkAllocations!)
        {
            DataGridViewRow row = linesGrid.Rows[allocation.InvoiceLine - 1];
            // Stores the allocation's copy on the cell's Tag and locks the allocated cells, so the
            // allocation can't drift from what the user edits.
            row.Cells[StringDecoder.Get(624467084)].Tag = allocation.Copy();
            row.Cells[StringDecoder.Get(624467084)].ReadOnly = true;
            row.Cells[StringDecoder.Get(624474632)].ReadOnly = true;
            row.Cells[StringDecoder.Get(624467097)].ReadOnly = true;
            row.Cells[StringDecoder.Get(624467045)].Style.BackColor = Color.LightYellow;
        }
    }
}
