/*
 * Modal dialog for choosing the series prefix used for numbering in a year. The caller supplies
 * the preset value, the known prefixes and a peek callback that returns the next number for a
 * given prefix. Prefix is set, trimmed, only when Continua is clicked. The button stays disabled
 * while the text fails InvoiceArchive.IsValidSeries.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

public sealed class InvoiceSeriesForm : Form
{
    private string _value = "";
    public string Prefix { get => _value; private set => _value = value; }

    public InvoiceSeriesForm(int year, string selected, IReadOnlyList<string> known, Func<string, int> peek)
    {
        Text = "Serie di partenza"; Size = new Size(570, 350); MinimumSize = Size; StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10F); BackColor = Color.FromArgb(243, 246, 250); ShowInTaskbar = false;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 5 };
        // Three fixed rows for the label, combo and link come first. The status row takes the
        // remaining height, and the last fixed row holds the buttons.
        foreach (int height in new[] { 42, 42, 38 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.Controls.Add(new Label { Text = "Prefisso di serie tra quelli già usati per l'anno in corso (o vuoto):", Dock = DockStyle.Fill });
        var seriesBox = new ComboBox { Name = "seriesPrefix", DropDownStyle = ComboBoxStyle.DropDown, MaxLength = 10, Dock = DockStyle.Top, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
        // Known prefixes that fail validation are left out of the list. The preset value is shown
        // even if it is invalid, and the check below then disables Continua.
        seriesBox.Items.AddRange(known.Where(value => InvoiceArchive.IsValidSeries(value)).ToArray()); seriesBox.Text = selected;
        layout.Controls.Add(seriesBox);
        var statusLabel = new Label { Name = "seriesWarning", Dock = DockStyle.Fill };
        var next = new LinkLabel { Name = "nextSeriesNumber", Text = "Calcola il numero successivo", AutoSize = true };
        // peek gets the untrimmed text, and its result is shown in the status label until the next
        // text change revalidates and overwrites it.
        next.LinkClicked += (_, _) => statusLabel.Text = peek(seriesBox.Text).ToString(System.Globalization.CultureInfo.InvariantCulture);
        layout.Controls.Add(next);
        layout.Controls.Add(statusLabel);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
        var searchButton = ClientSearchForm.CreateButton("Continua", true);
        searchButton.Name = "seriesOk";
        var cancel = ClientSearchForm.CreateButton("Annulla", false);
        cancel.DialogResult = DialogResult.Cancel;
        // The numbering belongs to a fiscal year. Block impossible values here too,
        // not only in Archive: otherwise an unreachable invoice could be issued.
        void RevalidateSeries()
        {
            string value = seriesBox.Text.Trim();
            bool valid = InvoiceArchive.IsValidSeries(value);
            // An empty value is reported as required. Any other invalid value is reported with the
            // length limit message.
            statusLabel.Text = valid ? string.Empty : value.Length == 0 ? "Campo obbligatorio." : $"Il prefisso può avere al massimo {InvoiceArchive.MaxSeriesLength} caratteri.";
            searchButton.Enabled = valid;
        }
        seriesBox.TextChanged += (_, _) => RevalidateSeries();
        // Running the check once here sets the button state for the preset text before the user
        // types anything.
        RevalidateSeries();
        searchButton.Click += (_, _) => { Prefix = seriesBox.Text.Trim(); DialogResult = DialogResult.OK; };
        // AcceptButton makes Enter trigger the same Click handler, so it also obeys the disabled
        // state.
        buttons.Controls.Add(searchButton); buttons.Controls.Add(cancel); layout.Controls.Add(buttons); Controls.Add(layout); AcceptButton = searchButton; CancelButton = cancel;
    }
}
