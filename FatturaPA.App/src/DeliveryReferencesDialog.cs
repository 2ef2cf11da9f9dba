/*
 * Checks an invoice's delivery-note, service-evidence and work-progress references and lets the
 * user edit them in a two-tab dialog. DeliveryReferenceRules.Validate first hands shape checks to
 * the two ledgers. It then checks each reference's identifier and dates and rejects duplicates.
 * For one document type it also requires support dates on or before the invoice date. The dialog
 * loads the invoice's lists into grids, and its update button parses the grids and the phase box
 * into the dialog's own properties. Prepare reads those properties, and update writes to the
 * invoice only once PreparedDeferredDate is set, so the invoice changes only on an update after
 * forward has run.
 */
using System.Globalization;
using FatturaPA.Core;

namespace FatturaPA.App;

public static class DeliveryReferenceRules
{
    /// <summary>
    /// Throws UserActionException at the first broken rule, so the user sees one message at a time.
    /// requireDeferredSupport governs only the empty-dates check; the future-date check for that
    /// document type runs either way.
    /// </summary>
    public static void Validate(FatturaData invoice, bool requireDeferredSupport = true)
    {
        DeliveryBillingLedger.ValidateShape(invoice);
        WorkProgressLedger.ValidateShape(invoice);
        foreach (var reference in invoice.DeliveryNotes)
        {
            ValidateIdentifier(reference.Number, StringTable.aph(624560182));
            // default(DateTime) marks a date that was never set.
            if (reference.Date == default) throw new UserActionException(StringTable.aph(624560722));
            // Except for the document type handled at the end, a delivery note cannot postdate the
            // invoice; only calendar days are compared, so a later hour on the invoice day passes.
            if (invoice.Documento.TipoDocumento != StringTable.aph(624564498) && reference.Date.Date > invoice.Documento.Data.Date) throw new UserActionException(StringTable.aph(624560692));
            // Line numbers must be positive and unique within one note, and an empty list passes
            // both tests. Example: 1,2,2 gives 2 distinct values against a count of 3 and fails.
            if (reference.LineNumbers.Distinct().Count() != reference.LineNumbers.Count || reference.LineNumbers.Any(number => number <= 0)) throw new UserActionException(StringTable.aph(624561102));
        }
        // A duplicate is the same number on the same date; the same number on different dates is
        // allowed.
        if (invoice.DeliveryNotes.GroupBy(reference => (reference.Number, reference.Date)).Any(group => group.Count() > 1)) throw new UserActionException(StringTable.aph(624561007));
        if (invoice.WorkProgressPhases.Any(phase => phase <= 0) || invoice.WorkProgressPhases.Distinct().Count() != invoice.WorkProgressPhases.Count) throw new UserActionException(StringTable.aph(624560917));
        // Service evidence takes the same identifier rule and needs both of its dates set.
        foreach (var reference in invoice.ServiceEvidence)
        {
            ValidateIdentifier(reference.Number, StringTable.aph(624559307));
            if (reference.OperationDate == default || reference.DocumentDate == default) throw new UserActionException(StringTable.aph(624559272));
        }
        // Duplicates are keyed on number and document date; the operation date plays no part.
        if (invoice.ServiceEvidence.GroupBy(reference => (reference.Number, reference.DocumentDate)).Any(group => group.Count() > 1)) throw new UserActionException(StringTable.aph(624559175));
        if (invoice.Documento.TipoDocumento == StringTable.aph(624564498))
        {
            // Support dates are delivery dates plus operation dates; service document dates are
            // not included.
            var dates = invoice.DeliveryNotes.Select(reference => reference.Date).Concat(invoice.ServiceEvidence.Select(reference => reference.OperationDate)).ToList();
            if (requireDeferredSupport && dates.Count == 0) throw new UserActionException(StringTable.aph(624559120));
            // Here the whole value is compared with midnight of the invoice day, so a support date
            // on that day that carries a time of day would fail.
            if (dates.Any(date => date > invoice.Documento.Data.Date)) throw new UserActionException(StringTable.aph(624559551));
        }
    }

    private static void ValidateIdentifier(string value, string label)
    {
        // Identifiers must be non-blank, at most 20 characters and free of control characters; a
        // 21-character number fails. The label is prefixed to the shared error text.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 20 || value.Any(char.IsControl)) throw new UserActionException($"{label}{StringTable.aph(624559363)}");
    }
}

public sealed partial class DeliveryReferencesDialog : Form
{
    /// <summary>
    /// These hold what the last update click parsed; they start empty and are not filled from the
    /// invoice, so Prepare finds no dates until update has run.
    /// </summary>
    public List<DeliveryNoteReference> DeliveryNotes { get; private set; } = [];
    public List<ServiceEvidenceReference> ServiceEvidence { get; private set; } = [];
    public List<int> Phases { get; private set; } = [];
    /// <summary>
    /// Set only by Prepare; while null, update leaves the invoice untouched.
    /// </summary>
    public DateTime? PreparedDeferredDate { get; private set; }

    public DeliveryReferencesDialog(FatturaData invoice, bool allowPrepare = true)
    {
        Text = StringTable.aph(624559694); Size = new Size(1000, 650); MinimumSize = new Size(850, 570); StartPosition = FormStartPosition.CenterParent; Font = new Font(StringTable.aph(624615774), 10);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 5 };
        // Fixed heights of 76, 48, 64 and 48 go to the intro, phases, summary and buttons; the
        // zero entry marks the tab row, which takes the remaining 100 percent.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); foreach (var height in new[] { 76, 0, 48, 64, 48 }) layout.RowStyles.Add(new RowStyle(height == 0 ? SizeType.Percent : SizeType.Absolute, height == 0 ? 100 : height));
        Controls.Add(layout);
        layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = StringTable.aph(624559665) }, 0, 0);
        var tabs = new TabControl { Dock = DockStyle.Fill };
        var deliveryPage = new TabPage(StringTable.aph(624559913));
        var evidencePage = new TabPage(StringTable.aph(624559884));
        tabs.TabPages.Add(deliveryPage); tabs.TabPages.Add(evidencePage); layout.Controls.Add(tabs, 0, 1);
        // Each tuple gives a column's name, header and fill weight, in the order the rows below
        // are filled.
        var deliveryGrid = CreateGrid(StringTable.aph(624558312), (StringTable.aph(624599969), StringTable.aph(624560182), 140), (StringTable.aph(624568156), StringTable.aph(624558325), 100), (StringTable.aph(624559808), StringTable.aph(624558276), 160));
        deliveryPage.Controls.Add(deliveryGrid);
        var evidenceGrid = CreateGrid(StringTable.aph(624558249), (StringTable.aph(624599969), StringTable.aph(624558211), 140), (StringTable.aph(624568156), StringTable.aph(624558234), 100), (StringTable.aph(624559856), StringTable.aph(624558191), 150));
        var evidenceLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        evidenceLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64)); evidenceLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        evidenceLayout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = StringTable.aph(624558161) }, 0, 0);
        evidenceLayout.Controls.Add(evidenceGrid, 0, 1);
        evidencePage.Controls.Add(evidenceLayout);
        // New rows start with a default number, today's date in the display format and line number
        // 1.
        deliveryGrid.DefaultValuesNeeded += (_, args) => { args.Row.Cells[0].Value = StringTable.aph(624559277); args.Row.Cells[1].Value = DateTime.Now.Date.ToString(StringTable.aph(624608723)); args.Row.Cells[2].Value = "1"; };
        evidenceGrid.DefaultValuesNeeded += (_, args) => { args.Row.Cells[0].Value = StringTable.aph(624559296); args.Row.Cells[1].Value = DateTime.Now.Date.ToString(StringTable.aph(624608723)); args.Row.Cells[2].Value = DateTime.Now.Date.ToString(StringTable.aph(624608723)); };
        // Dates are written in a format ParseDate accepts back, so unedited rows parse on update.
        foreach (var reference in invoice.DeliveryNotes) deliveryGrid.Rows.Add(reference.Number, reference.Date.ToString(StringTable.aph(624608723)), string.Join(StringTable.aph(624583548), reference.LineNumbers));
        foreach (var reference in invoice.ServiceEvidence) evidenceGrid.Rows.Add(reference.Number, reference.DocumentDate.ToString(StringTable.aph(624608723)), reference.OperationDate.ToString(StringTable.aph(624608723)));
        var phasePanel = new FlowLayoutPanel { Dock = DockStyle.Fill };
        phasePanel.Controls.Add(new Label { Text = StringTable.aph(624558412), AutoSize = true });
        var phaseBox = new TextBox { Name = StringTable.aph(624558365), Width = 330, Text = string.Join(StringTable.aph(624583548), invoice.WorkProgressPhases) };
        phasePanel.Controls.Add(phaseBox);
        layout.Controls.Add(phasePanel, 0, 2);
        var summary = new Label { Name = StringTable.aph(624558830), Dock = DockStyle.Fill, Text = StringTable.aph(624558784) + invoice.Documento.TipoDocumento + StringTable.aph(624558805) }; layout.Controls.Add(summary, 0, 3);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
        var prepare = new Button { Name = StringTable.aph(624558602), Text = StringTable.aph(624558622), AutoSize = true };
        // Update is disabled when allowPrepare is false or the invoice has either of two document
        // types.
        var update = new Button { Name = StringTable.aph(624559096), Text = StringTable.aph(624559053), AutoSize = true, Enabled = allowPrepare && invoice.Documento.TipoDocumento != StringTable.aph(624597883) && invoice.Documento.TipoDocumento != StringTable.aph(624595934) }; var forward = new Button { Text = StringTable.aph(624559008), AutoSize = true }; var cancel = new Button { Text = StringTable.aph(624609029), AutoSize = true, DialogResult = DialogResult.Cancel }; foreach (var button in new[] { prepare, update, forward, cancel }) buttons.Controls.Add(button); layout.Controls.Add(buttons, 0, 4); CancelButton = cancel;
        // Forward takes the deferred date from delivery notes when update is enabled and from
        // service evidence when that tab is enabled, then shows the evidence tab if it is enabled.
        forward.Click += (_, _) => { if (update.Enabled) Prepare("DDT"); if (evidencePage.Enabled) Prepare("Prospetto"); tabs.SelectedTab = evidencePage.Enabled ? evidencePage : deliveryPage; };
        // An empty kind makes Prepare close the dialog with OK and do nothing else.
        prepare.Click += (_, _) => Prepare("");
        update.Click += (_, _) =>
        {
            try
            {
                // The grid's new-row placeholder is skipped. Line numbers are split on commas and
                // blanks are dropped, so " 3, ,5" gives [3, 5]. A bad number makes int.Parse throw
                // FormatException or OverflowException, which is caught below.
                DeliveryNotes = [.. deliveryGrid.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow).Select(row => new DeliveryNoteReference { Number = Cell(StringTable.aph(624560182), ref row), Date = ParseDate(Cell(StringTable.aph(624559269), ref row)), LineNumbers = Cell(StringTable.aph(624559253), ref row).Split(',').Select(value => value.Trim()).Where(value => value.Length > 0).Select(int.Parse).ToList() })];
                ServiceEvidence = [.. evidenceGrid.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow).Select(row => new ServiceEvidenceReference { Number = Cell(StringTable.aph(624559307), ref row), DocumentDate = ParseDate(Cell(StringTable.aph(624559261), ref row)), OperationDate = ParseDate(Cell(StringTable.aph(624559234), ref row)) })];
                var phaseValues = phaseBox.Text.Split(',').Select(value => value.Trim()).Where(value => value.Length > 0).ToArray();
                // NumberStyles.None rejects signs, so "-2" is reported here rather than reaching
                // int.Parse.
                if (phaseValues.Any(value => !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out _))) throw new UserActionException(StringTable.aph(624559198));
                // Only when a deferred date has been prepared are the invoice's lists replaced in
                // place by the parsed ones and the invoice date moved.
                Phases = phaseValues.Select(int.Parse).ToList(); if (PreparedDeferredDate.HasValue) { invoice.DeliveryNotes.Clear(); invoice.DeliveryNotes.AddRange(DeliveryNotes); invoice.ServiceEvidence.Clear(); invoice.ServiceEvidence.AddRange(ServiceEvidence); invoice.WorkProgressPhases.Clear(); invoice.WorkProgressPhases.AddRange(Phases); invoice.Documento.Data = PreparedDeferredDate.Value; }
                summary.Text = StringTable.aph(624559155) + invoice.Documento.Data.ToString(StringTable.aph(624608723));
            }
            catch (UserActionException exception) { MessageBox.Show(this, exception.Message, Text); }
            catch (Exception exception) when (exception is FormatException or OverflowException) { MessageBox.Show(this, exception.Message, Text); }
        };
    }

    internal static DataGridView CreateGrid(string name, params (string Name, string Header, int Weight)[] columns)
    {
        // AllowUserToAddRows adds the trailing new row that update filters out through IsNewRow.
        var grid = new DataGridView { Name = name, Dock = DockStyle.Fill, BackgroundColor = Color.White, AllowUserToAddRows = true, AllowUserToDeleteRows = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        foreach (var column in columns) grid.Columns.Add(new DataGridViewTextBoxColumn { Name = column.Name, HeaderText = column.Header, FillWeight = column.Weight });
        return grid;
    }

    internal static DateTime ParseDate(string value)
    {
        // A value must match one of three exact formats in the invariant culture; a mismatch
        // becomes a UserActionException rather than a FormatException.
        if (!DateTime.TryParseExact(value, [StringTable.aph(624559034), StringTable.aph(624608723), StringTable.aph(624622154)], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) throw new UserActionException(StringTable.aph(624558985));
        return parsed;
    }
    /// <summary>
    /// A null cell value becomes an empty string, and every value is trimmed.
    /// </summary>
    private static string Cell(string column, ref DataGridViewRow row) { return (Convert.ToString(row.Cells[column].Value) ?? string.Empty).Trim(); }

    /// <summary>
    /// An empty kind confirms the dialog. "DDT" and "Prospetto" date the deferred invoice at the
    /// end of the month of the latest delivery or operation date read by the last update, but not
    /// after today.
    /// </summary>
    private void Prepare(string kind)
    {
        if (kind.Length == 0) { DialogResult = DialogResult.OK; return; }
        var dates = kind == "DDT" ? DeliveryNotes.Select(reference => reference.Date).ToList() : ServiceEvidence.Select(reference => reference.OperationDate).ToList();
        // With no dates, any date prepared earlier stays as it was.
        if (dates.Count == 0) return;
        var last = dates.Max();
        // The last day of that date's month; a latest date in a 30-day month gives day 30.
        var end = new DateTime(last.Year, last.Month, DateTime.DaysInMonth(last.Year, last.Month));
        if (end > DateTime.Today) end = DateTime.Today;
        // The prepared date only moves later, so running DDT then Prospetto keeps the later of the
        // two month ends.
        if (PreparedDeferredDate is null || end > PreparedDeferredDate) PreparedDeferredDate = end;
    }
}
