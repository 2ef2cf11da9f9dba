/*
 * Event handlers and helpers for the invoice editor window. The code copies work allocations from
 * grid rows into the invoice data and parses amounts typed in line cells. It builds the XML
 * validation report dialog and asks for confirmation of the professional-work review. It keeps the
 * regime selector and the flat-rate checkbox in step, and sizes the description tooltips. Most
 * grid and control events end in UpdateRowState, ApplyModeState or UpdateTotals. Shared form
 * fields such as isFiltering, activeEditor, confirmedWorkReview and editableInvoice carry state
 * between the handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using FatturaPA.Core;

namespace FatturaPA.App
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Pairs each grid row with data.Linee by position, so data.Linee must list at least as
        /// many lines as there are real rows, in grid order. For example, the third row becomes
        /// InvoiceLine 3 and takes the NetAmount of data.Linee[2].
        /// </summary>
        private void CollectWorkAllocations(FatturaData data, DataGridView grid)
        {
            // When the form has no work allocations, the method returns at once and
            // data.WorkAllocations is left untouched.
            if (!hasWorkAllocations) return;
            data.WorkAllocations = new List<WorkAllocation>();
            // The new-row placeholder is dropped so that index i lines up with the invoice lines.
            var rows = grid.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow).ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                var allocation = rows[i].Cells[StringTable.Get(624467084)].Tag as WorkAllocation;
                // One row without a WorkAllocation in its Tag stops the whole collection with a
                // user-facing error, and the list filled so far stays on data.
                if (allocation is null) throw new UserActionException(StringTable.Get(624442791));
                // The line number and net amount are written to a copy, so the object kept in the
                // cell Tag is not changed.
                var copy = allocation.Copy();
                copy.InvoiceLine = i + 1;
                copy.Net = data.Linee[i].NetAmount;
                data.WorkAllocations.Add(copy);
            }
            // A grid with no real rows also fails here, after the empty list has already been
            // assigned.
            if (data.WorkAllocations.Count == 0) throw new UserActionException(StringTable.Get(624442657));
            // References are synced only once every row has been collected.
            WorkProgressLedger.SyncReferences(data);
        }
        /// <summary>
        /// Uses the current culture and allows only a leading sign and a decimal point, so group
        /// separators, exponents and currency symbols fail. In an Italian culture "-12,50" parses
        /// but "1.234,50" does not. The error names the 1-based row, the column header (or the
        /// column name when the row has no grid) and the expected decimal separator.
        /// </summary>
        private static decimal ParseLineAmount(DataGridViewRow row, string column)
        {
            if (!decimal.TryParse(Convert.ToString(row.Cells[column].Value)?.Trim() ?? string.Empty, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out var value))
                throw new InvalidOperationException($"{StringTable.Get(624562542)}{row.Index + 1}{StringTable.Get(624563624)}{row.DataGridView?.Columns[column].HeaderText ?? column}{StringTable.Get(624442655)}{CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator}{StringTable.Get(624443084)}");
            return value;
        }
        private void PickInvoiceFile()
        {
            // The dialog only accepts files that exist; cancelling returns without validating
            // anything.
            using var open = new OpenFileDialog { Title = "Apri fattura XML", Filter = "Fatture XML (*.xml)|*.xml|Tutti i file (*.*)|*.*", CheckFileExists = true };
            if (open.ShowDialog(this) != DialogResult.OK) return;
            ShowValidationReport(InvoiceXmlValidator.ValidateFile(open.FileName, false, null));
        }
        /// <summary>
        /// The dialog is disposed as soon as its modal loop ends.
        /// </summary>
        private void ShowValidationReport(XmlValidationReport report)
        {
            using var form = BuildValidationForm(report);
            form.ShowDialog(this);
        }
        /// <summary>
        /// The controls go into a ValidationDialogState object, and the Shown handlers and the copy
        /// button are bound to its methods, so they reach the report, text box and close button
        /// through its fields. The layout has three rows: a 48-pixel title, the report text filling
        /// the rest, and a 48-pixel button bar.
        /// </summary>
        private Form BuildValidationForm(XmlValidationReport report)
        {
            var state = new ValidationDialogState { Owner = this, Report = report };
            state.Dialog = new Form { Text = "Apri fattura XML", Size = new Size(960, 650), MinimumSize = new Size(700, 450), StartPosition = FormStartPosition.CenterParent, Font = new Font(StringTable.Get(624615774), 10f), BackColor = Color.FromArgb(243, 246, 250) };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 3 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            // Warnings change the title only when the report is valid. An invalid report always
            // gets the red "non valida" title, whatever its warnings.
            bool hasWarnings = state.Report.Issues.Any(x => x.Severity == XmlIssueSeverity.Warning);
            layout.Controls.Add(new Label { Text = state.Report.IsValid ? hasWarnings ? "Valida con avvisi" : "Fattura valida" : "Fattura non valida", Dock = DockStyle.Fill, Font = new Font(StringTable.Get(624615774), 19f, FontStyle.Bold), ForeColor = state.Report.IsValid ? Color.FromArgb(27, 42, 65) : Color.Firebrick }, 0, 0);
            state.ReportTextBox = new TextBox { Text = state.Report.Describe(), ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, Dock = DockStyle.Fill, BackColor = Color.White };
            layout.Controls.Add(state.ReportTextBox, 0, 1);
            // This handler is added before OnDialogShownFocus, and Shown handlers run in the order
            // they were added.
            state.Dialog.Shown += state.OnReportShown;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
            var copy = ClientSearchForm.CreateButton("Copia", false);
            copy.Click += state.OnPrimaryClick;
            state.CloseButton = ClientSearchForm.CreateButton("OK", false);
            // The OK button returns Cancel and is also the form's CancelButton, so OK and Esc
            // close the dialog the same way. The caller ignores the result.
            state.CloseButton.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(copy);
            buttons.Controls.Add(state.CloseButton);
            layout.Controls.Add(buttons, 0, 2);
            state.Dialog.Controls.Add(layout);
            state.Dialog.CancelButton = state.CloseButton;
            state.Dialog.Shown += state.OnDialogShownFocus;
            return state.Dialog;
        }
        private void OpenReceiptMailbox()
        {
            // Loads the receipt mailbox and the SdI configuration on each call and passes the
            // storage base directory and this window's title to the viewer.
            using var form = new PecViewerForm(ReceiptMailbox.Load(), SdiConfigManager.Load(), FatturaPA.Storage.Paths.BaseDir, Text);
            form.ShowDialog(this);
        }
        /// <summary>
        /// Returns true without a dialog when the rules say no review is needed. It also returns
        /// true, confirming silently, when Fingerprint(data) equals the stored confirmedWorkReview.
        /// Otherwise it shows a modal summary. The confirm button stays disabled until the
        /// acknowledgement box is ticked, and closing or cancelling returns false.
        /// </summary>
        private bool ConfirmProfessionalWork(FatturaData data)
        {
            if (!ProfessionalWorkRules.Needs(data)) return true;
            if (confirmedWorkReview == ProfessionalWorkRules.Fingerprint(data))
            {
                ProfessionalWorkRules.Confirm(data);
                return true;
            }
            using var dialog = new Form();
            var layout = DisplayClosure.CreateDialogLayout(dialog, StringTable.Get(624443388), 1000, 650);
            layout.RowCount = 3;
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Text = ProfessionalWorkRules.Summary(data) });
            var acknowledge = new CheckBox { AutoSize = true, MaximumSize = new Size(900, 0), Text = StringTable.Get(624443311) };
            layout.Controls.Add(acknowledge);
            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            var confirm = new Button { Text = StringTable.Get(624443225), AutoSize = true, Enabled = false, DialogResult = DialogResult.OK };
            acknowledge.CheckedChanged += (_, _) => confirm.Enabled = acknowledge.Checked;
            buttons.Controls.Add(confirm);
            buttons.Controls.Add(new Button { Text = StringTable.Get(624609029), AutoSize = true, DialogResult = DialogResult.Cancel });
            layout.Controls.Add(buttons);
            // The checkbox is checked again after the dialog, so an OK result counts only with the
            // acknowledgement ticked.
            if (dialog.ShowDialog(this) != DialogResult.OK || !acknowledge.Checked) return false;
            ProfessionalWorkRules.Confirm(data);
            // Later calls compare this stored value with Fingerprint(data) to decide whether to
            // skip the dialog.
            confirmedWorkReview = data.WorkFiscalReview;
            return true;
        }
        /// <summary>
        /// Items are added in the order of RegimeFiscaleOptions, as code plus separator plus
        /// description, so a combo index maps straight back to an option. The first option is
        /// preselected.
        /// </summary>
        private void AddRegimeSelector()
        {
            documentTypeLabel = new Label { Name = StringTable.Get(624443195), Text = StringTable.Get(624450604), AutoSize = true, Location = new Point(20, 285) };
            Controls.Add(documentTypeLabel);
            documentTypeComboBox = new ComboBox { Name = StringTable.Get(624443154), DropDownStyle = ComboBoxStyle.DropDownList, Width = 240, Location = new Point(140, 280) };
            foreach (var option in RegimeFiscaleOptions)
                documentTypeComboBox.Items.Add(option.Item1 + StringTable.Get(624608676) + option.Item2);
            documentTypeComboBox.SelectedIndex = 0;
            Controls.Add(documentTypeComboBox);
        }
        /// <summary>
        /// Does nothing before the selector exists. A blank code, or one not found by a
        /// case-insensitive code match, selects the first option.
        /// </summary>
        public void SetSelectedRegimeFiscale(string? code)
        {
            if (documentTypeComboBox == null) return;
            if (string.IsNullOrWhiteSpace(code))
            {
                documentTypeComboBox.SelectedIndex = 0;
                return;
            }
            for (int i = 0; i < RegimeFiscaleOptions.Length; i++)
            {
                if (RegimeFiscaleOptions[i].Item1.Equals(code, StringComparison.OrdinalIgnoreCase))
                {
                    documentTypeComboBox.SelectedIndex = i;
                    return;
                }
            }
            documentTypeComboBox.SelectedIndex = 0;
        }
        public string? GetSelectedRegimeFiscale()
        {
            // Returns null before the selector exists or when nothing is selected; otherwise the
            // index is used as a position in RegimeFiscaleOptions.
            if (documentTypeComboBox == null || documentTypeComboBox.SelectedIndex < 0) return null;
            return RegimeFiscaleOptions[documentTypeComboBox.SelectedIndex].Item1;
        }
        internal static string FindDescendantValue(XContainer container, string name)
        {
            // Matches on local name only, so any namespace is ignored. Takes the first match in
            // document order, and its Value joins the text of all its descendants. Returns an
            // empty string when nothing matches.
            return container.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? string.Empty;
        }
        /// <summary>
        /// Null and whitespace-only values are skipped. Longer values are cut to maxLength after
        /// trimming, so a 200-character entry keeps its first 128 characters. Duplicates collapse
        /// under the set's comparer.
        /// </summary>
        internal static void AddTrimmedEntry(string value, HashSet<string> entries, int maxLength = 128)
        {
            value = (value ?? string.Empty).Trim();
            if (value.Length == 0) return;
            if (value.Length > maxLength) value = value.Substring(0, maxLength);
            entries.Add(value);
        }
        internal static void SetAutoCompleteSource(TextBox textBox, IEnumerable<string> values)
        {
            if (textBox == null) return;
            var suggestions = new AutoCompleteStringCollection();
            // Suggestions are sorted with the default string ordering and capped at the first
            // 2000.
            suggestions.AddRange(values.OrderBy(s => s).Take(2000).ToArray());
            textBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            textBox.AutoCompleteSource = AutoCompleteSource.CustomSource;
            textBox.AutoCompleteCustomSource = suggestions;
        }
        internal static bool EqualsIgnoringSpaces(string a, string b)
        {
            // Only leading and trailing spaces are ignored: "a b" and "ab" differ. Null counts as
            // empty, so null equals "  ". Letter case is ignored by ordinal comparison.
            return string.Equals(a?.Trim() ?? string.Empty, b?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// These handlers only forward to MainForm methods. Some run through RunSafely and some
        /// call their method directly.
        /// </summary>
        private void OnAccountClick(object? sender, EventArgs e) { RunSafely(SwitchCompany); }
        private void OnNewInvoiceClick(object? sender, EventArgs e) { StartNewInvoice(); }
        private void OnSecondaryActionClick(object? sender, EventArgs e) { RunSecondaryAction(); }
        private void OnSaveClientClick(object? sender, EventArgs e) { SaveClient(); }
        private void OnClientSearchClick(object? sender, EventArgs e) { OpenClientSearch(); }
        private void OnExportClick(object? sender, EventArgs e) { ExportInvoices(); }
        private void OnPreviewClick(object? sender, EventArgs e) { RunSafely(PreviewInvoice); }
        private void OnValidateClick(object? sender, EventArgs e) { RunSafely(ValidateAndPreviewInvoice); }
        private void OnOpenXmlClick(object? sender, EventArgs e) { OpenInvoiceXml(); }
        private void OnOpenPdfClick(object? sender, EventArgs e) { OpenGeneratedFile(); }
        private void OnSdiConfigClick(object? sender, EventArgs e) { ShowSdiConfig(); }
        private bool MatchesCurrentArchive(ArchivedInvoice archived)
        {
            // Matches only a simulation entry whose Id equals the archive identity of the invoice
            // being edited.
            return archived.Id == InvoiceArchive.Identity(editableInvoice.Path) && archived.IsSimulation;
        }
        internal static FlowLayoutPanel CreateVerticalFlowPanel()
        {
            // A top-down panel that never wraps and grows or shrinks to fit its children.
            return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
        }
        private void AddActionButton(Button button)
        {
            // Null buttons are ignored; the others get a fixed height of 28 and uniform margins
            // before joining actionPanel.
            if (button == null) return;
            button.Height = 28;
            button.Margin = new Padding(10, 4, 10, 4);
            actionPanel.Controls.Add(button);
            button.Visible = true;
        }
        private void OnDescriptionCellClick(object? sender, DataGridViewCellEventArgs e)
        {
            var closure = new CellClickClosure { Owner = this, CellArgs = e };
            // Ignores header clicks (row -1), clicks in other columns and the new-row placeholder.
            // The closure carries the click arguments into the editor run by RunSafely.
            if (closure.CellArgs.RowIndex < 0 || closure.CellArgs.ColumnIndex != linesGrid.Columns[StringTable.Get(624474632)].Index || linesGrid.Rows[closure.CellArgs.RowIndex].IsNewRow) return;
            RunSafely(closure.OpenDescriptionEditor);
        }
        private void RefreshDescriptionTooltip(int rowIndex)
        {
            // Out-of-range indices are ignored, because the callers pass row numbers straight from
            // grid events.
            if (rowIndex < 0 || rowIndex >= linesGrid.Rows.Count) return;
            var cell = linesGrid.Rows[rowIndex].Cells[StringTable.Get(624474632)];
            string text = Convert.ToString(cell.FormattedValue) ?? string.Empty;
            // Falls back to the grid font when the cell's inherited style has none.
            Font font = cell.InheritedStyle.Font ?? linesGrid.Font;
            // The width is 440 logical pixels scaled by DPI, limited to the screen working width
            // minus 80 but never below 160. At 144 DPI this gives 660; on a 1280-pixel-wide
            // working area the limit is 1200.
            // Control.DeviceDpi is absent from Mono's Windows Forms: the grid's Graphics gives the DPI.
            using var graphics = linesGrid.CreateGraphics();
            int maxWidth = Math.Min((int)(440 * graphics.DpiX / 96f), Math.Max(160, Screen.FromControl(linesGrid).WorkingArea.Width - 80));
            cell.ToolTipText = WrapDescriptionTooltip(text, font, maxWidth);
        }
        private void OnDescriptionCellEnter(object? sender, DataGridViewCellEventArgs e)
        {
            // Rebuilds the tooltip each time the description cell is entered, so it reflects edits
            // made since the last visit.
            if (e.ColumnIndex == linesGrid.Columns[StringTable.Get(624474632)].Index) RefreshDescriptionTooltip(e.RowIndex);
        }
        private void OnRowsAddedTooltips(object? sender, DataGridViewRowsAddedEventArgs e)
        {
            // Each row in the added range gets its tooltip, so new rows show one before anyone
            // enters them.
            for (int i = e.RowIndex; i < e.RowIndex + e.RowCount; i++) RefreshDescriptionTooltip(i);
        }
        private void OnSaveOnLeave(object? sender, EventArgs e)
        {
            // When IsReadyToSave is true, this switches to the same page that ShowInvoicePage
            // opens.
            if (IsReadyToSave()) ShowPage(StringTable.Get(624474070));
        }
        private void OnEditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
        {
            // Moves the TextChanged subscription from the previous editing control to the new one,
            // so only one editor raises OnFlagChanged. Editors that are not text boxes leave
            // activeEditor null.
            if (activeEditor != null) activeEditor.TextChanged -= OnFlagChanged;
            activeEditor = e.Control as TextBox;
            if (activeEditor != null) activeEditor.TextChanged += OnFlagChanged;
        }
        /// <summary>
        /// Leaving a line cell clears the pending-edit flag before the status text is refreshed.
        /// </summary>
        private void OnLineCellLeave(object? sender, DataGridViewCellEventArgs e) { isCellEditPending = false; UpdateStatusText(); }
        private void OnWindowClosing(object? sender, FormClosingEventArgs e)
        {
            // A close already cancelled by another handler is left alone.
            if (e.Cancel) return;
            // Commits any edit in progress first, so the status and IsReadyToSave see the latest
            // cell value.
            linesGrid.EndEdit();
            UpdateStatusText();
            if (!IsReadyToSave()) return;
            // A canContinue delegate, when set, decides alone. Otherwise a Yes/No box defaulting
            // to No is shown, and its middle text depends on whether there is an editable invoice
            // and whether it is being edited.
            var check = canContinue;
            bool proceed = check == null
                ? MessageBox.Show(this, StringTable.Get(624441577) + (editableInvoice != null ? editingInvoice ? StringTable.Get(624457648) : StringTable.Get(624670913) : StringTable.Get(624464571)) + StringTable.Get(624441363), StringTable.Get(624441773), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes
                : check();
            if (!proceed)
            {
                // Declining keeps the window open and brings back the invoice page.
                e.Cancel = true;
                ShowPage(StringTable.Get(624474070));
            }
        }
        private void OnRegimeComboChanged(object? sender, EventArgs e)
        {
            // isFiltering blocks re-entry: setting the checkbox here raises its change event,
            // which then returns at once. The mode, totals and selection refresh only once, after
            // the flag is cleared.
            if (isFiltering) return;
            isFiltering = true;
            flatRateRegimeCheckBox.Checked = Convert.ToString(regimeCombo.SelectedItem) == StringTable.Get(624563786);
            isFiltering = false;
            ApplyModeState();
            UpdateTotals();
            ClearSelection();
        }
        private void OnFlatRateRegimeCheckChanged(object? sender, EventArgs e)
        {
            // Mirror of the combo handler. Ticking selects one fixed regime item, and unticking
            // selects another fixed item rather than the previous selection.
            if (isFiltering) return;
            isFiltering = true;
            regimeCombo.SelectedItem = flatRateRegimeCheckBox.Checked ? StringTable.Get(624563786) : StringTable.Get(624583506);
            isFiltering = false;
            ApplyModeState();
            UpdateTotals();
            ClearSelection();
        }
        private void OnSummaryRefresh(object? sender, EventArgs e) { UpdateTotals(); }
        private void OnSummaryRefreshClick(object? sender, EventArgs e) { UpdateTotals(); }
        private void OnModeAndSummaryChanged(object? sender, EventArgs e) { ApplyModeState(); UpdateTotals(); }
        private void OnLineRowInitialized(object? sender, DataGridViewRowEventArgs e)
        {
            // In the small-business regime, each new row starts with zero in one cell, a fixed
            // value in another, and the default nature in a third.
            if (IsSmallBusinessRegime())
            {
                e.Row.Cells[StringTable.Get(624467061)].Value = decimal.Zero;
                e.Row.Cells[StringTable.Get(624467010)].Value = StringTable.Get(624588978);
                e.Row.Cells[StringTable.Get(624467026)].Value = GetDefaultNature();
            }
        }
        private void OnActivateLicenseClick(object? sender, EventArgs e) { ActivateLicense(); }
        private void OnPurchaseLicenseClick(object? sender, EventArgs e) { PurchaseLicense(); }
        private void OnHintLayoutChanged(object? sender, EventArgs e)
        {
            var parent = hintLabel.Parent;
            // Height 0 leaves the label's height unbounded. The width is the parent's client width
            // minus 8, or 800 without a parent, but never below 250. A 600-pixel parent gives 592
            // and a 200-pixel parent gives 250.
            hintLabel.MaximumSize = new Size(Math.Max(250, (parent == null ? 800 : parent.ClientSize.Width) - 8), 0);
        }
        private void OnRefreshHints(object? sender, EventArgs e) { RefreshLicenseStatus(); }
        /// <summary>
        /// The timer is disposed when its Disposed event fires.
        /// </summary>
        private void OnRefreshTimerDisposed(object? sender, EventArgs e) { refreshTimer.Dispose(); }
        private void OnReloadRequested(object? sender, EventArgs e) { ActivateLicense(); }
        private void ShowTermsDocuments()
        {
            TermsConsent.ShowDocuments(this);
        }
        private void ShowUpdateDialog()
        {
            using var dialog = new ApplicationUpdateDialog();
            dialog.ShowDialog(this);
        }
        /// <summary>
        /// Despite its name, this opens the receipt mailbox view.
        /// </summary>
        private void RefreshLines() { ShowReceiptMailbox(); }
        private void ShowInvoicePage() { ShowPage(StringTable.Get(624474070)); }
        private bool MatchesArchivedSimulation(ArchivedInvoice archived)
        {
            return archived.IsSimulation && archived.Id == InvoiceArchive.Identity(editableInvoice.Path);
        }
        internal static string GetLocalizedLabel(string label)
        {
            // Eleven known labels map to their own strings; any other label, null included, gets
            // the same fallback string.
            if (label == StringTable.Get(624595793)) return StringTable.Get(624441736);
            if (label == StringTable.Get(624595817)) return StringTable.Get(624441758);
            if (label == StringTable.Get(624595836)) return StringTable.Get(624441713);
            if (label == StringTable.Get(624687392)) return StringTable.Get(624441685);
            if (label == StringTable.Get(624687417)) return StringTable.Get(624441649);
            if (label == StringTable.Get(624626929)) return StringTable.Get(624441612);
            if (label == StringTable.Get(624626914)) return StringTable.Get(624442082);
            if (label == StringTable.Get(624565641)) return StringTable.Get(624442110);
            if (label == StringTable.Get(624628542)) return StringTable.Get(624442065);
            if (label == StringTable.Get(624628499)) return StringTable.Get(624442024);
            if (label == StringTable.Get(624626940)) return StringTable.Get(624442047);
            return StringTable.Get(624627205);
        }
        private int PeekNextInvoiceNumber(string series)
        {
            // Peeks using the year of the issue date picker, so moving the date into another year
            // changes which sequence is read.
            return FatturaPA.Storage.InvoiceNumberManager.PeekNext(issueDatePicker.Value.Year, series);
        }
        private void OnAmountCellChanged(object? sender, DataGridViewCellEventArgs e)
        {
            // Only the two amount-related columns trigger a row-state update.
            if (e.ColumnIndex == linesGrid.Columns[StringTable.Get(624467061)].Index || e.ColumnIndex == linesGrid.Columns[StringTable.Get(624467010)].Index)
                UpdateRowState(e.RowIndex);
        }
        private void OnRowsAddedRecalculate(object? sender, DataGridViewRowsAddedEventArgs e)
        {
            for (int i = e.RowIndex; i < e.RowIndex + e.RowCount; i++) UpdateRowState(i);
        }
        private void OnLineCellValidating(object? sender, DataGridViewCellCancelEventArgs e)
        {
            if (e.ColumnIndex == linesGrid.Columns[StringTable.Get(624467010)].Index)
            {
                UpdateRowState(e.RowIndex);
                // After the row state is refreshed, validation is cancelled if the cell has become
                // read-only, which keeps the grid on that cell.
                e.Cancel = linesGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].ReadOnly;
            }
        }
        private void OnLinesCurrentCellDirty(object? sender, EventArgs e)
        {
            // Commits combo-box cells as soon as they turn dirty, so CellValueChanged and the
            // totals follow a selection right away instead of waiting for the cell to be left.
            if (linesGrid.IsCurrentCellDirty && linesGrid.CurrentCell is DataGridViewComboBoxCell)
                linesGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
        /// <summary>
        /// Every structural or value change in the lines grid recomputes the totals.
        /// </summary>
        private void OnLinesCellRefresh(object? sender, DataGridViewCellEventArgs e) { UpdateTotals(); }
        private void OnLinesGridRowsAdded(object? sender, DataGridViewRowsAddedEventArgs e) { UpdateTotals(); }
        private void OnLinesRowsRemoved(object? sender, DataGridViewRowsRemovedEventArgs e) { UpdateTotals(); }
        private void OnLinesCellValueChanged(object? sender, DataGridViewCellEventArgs e) { UpdateTotals(); }
        private void OnLinesBindingComplete(object? sender, DataGridViewBindingCompleteEventArgs e) { UpdateTotals(); }

        private sealed partial class ValidationDialogState
        {
            /// <summary>
            /// BuildValidationForm sets these fields after construction; the null-forgiving
            /// initialisers rely on that assignment happening before any handler runs.
            /// </summary>
            public MainForm Owner = null!;
            public XmlValidationReport Report = null!;
            public Form Dialog = null!;
            public TextBox ReportTextBox = null!;
            public Button CloseButton = null!;
        }
    }
}
