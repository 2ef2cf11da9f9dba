/*
 * Builds a modal grid editor for price adjustments, either for the whole invoice or, when a line
 * index is passed, for that one line. Each row holds a type, a percent flag and an amount. Rows
 * are seeded from copies of the stored adjustments, so editing never touches the invoice. Only a
 * successful OK rebuilds Result from the grid and sets Rounding; otherwise the caller reads an
 * empty list and zero.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>
/// Modal editor of the discounts and surcharges of the invoice, or of one of its lines when
/// a line index is given. Rows are added, deleted and moved; closed with OK, the confirmed
/// list is Result and the document rounding is Rounding.
/// </summary>
public sealed class PriceAdjustmentsDialog : Form
{
    /// <summary>
    /// Three columns, in order type, percent and amount; the row reads and the OK check look them
    /// up by these names.
    /// </summary>
    private readonly DataGridView _grid;
    /// <summary>
    /// Used only for the invoice; in line mode its panel is hidden, but its value is still returned
    /// as Rounding.
    /// </summary>
    private readonly NumericUpDown _rounding;

    public PriceAdjustmentsDialog(FatturaData invoice, int? lineIndex = null)
    {
        Result = [];
        _grid = new DataGridView
        {
            Name = "adjustments",
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            RowHeadersVisible = false
        };
        _rounding = new NumericUpDown
        {
            Name = "rounding",
            DecimalPlaces = 2,
            Minimum = -1.0M,
            Maximum = 1.0M,
            Increment = 0.01M,
            Width = 110
        };

        Font = new Font("Segoe UI", 10f);
        BackColor = Color.FromArgb(243, 246, 250);
        _grid.BackgroundColor = Color.White;
        // A missing line index means document mode, which changes the title, the hint, the default
        // type of new rows, the percent rule and the rounding panel.
        bool document = !lineIndex.HasValue;
        var hint = new Label { Name = "hint", Dock = DockStyle.Fill, AutoEllipsis = true };
        var button = new Button { Name = "ok", Text = "OK", AutoSize = true };
        Text = document ? "Aggiunta alla fattura (DatiGeneraliDocumento)" : "Adeguamento del prezzo (DettaglioLinea)";
        Size = new Size(790, 650);
        MinimumSize = new Size(700, 560);
        StartPosition = FormStartPosition.CenterParent;
        // Only rewrites the hint for the current mode, so calling it after any edit, move or
        // failed OK is harmless.
        void update()
        {
            if (document)
            {
                hint.Text = "Sconti, maggiorazioni e spesa accessoria al documento (BT-20, BT-41, BT-44), espressi in ordine con la forma e l'imponibile che li derivano. Una percentuale è un valore e non un sottoinsieme: il suo imponibile è reso in Causale come testo libero, tra i due punti e punto e virgola. BT-39 non è espresso a questo livello, né dal dettaglio linea con DettagliLeneeSConMaggiorazioni attivo (la percentuale della maggiorazione è reso dalla riga allowanceChargesFromLine.rate)";
            }
            else
            {
                hint.Text = "Sconti, maggiorazioni, spese accessorie e metadati di prezzo della linea (BT-136, BT-141 a BT-144), espressi in ordine con la forma e l'imponibile che li derivano. Una percentuale è un valore e non un sottoinsieme: il suo imponibile è reso in Causale* come testo libero, tra i due punti e punto e virgola; Codice, Data, Prezzo e Quantita sono assentiti da DettagliLeneeSConMaggiorazioni e sono la fonte dei campi nativi del prezzo";
            }
        }

        // The type cell takes its value from Code and shows Description.
        var types = new DataGridViewComboBoxColumn
        {
            Name = "type", HeaderText = "Tipo",
            DataSource = new PaymentHelpers.PaymentOption[]
            {
                new() { Code = PriceAdjustment.Discount, Description = "Sconto" },
                new() { Code = "MG", Description = "Maggiorazione" }
            },
            DisplayMember = nameof(PaymentHelpers.PaymentOption.Description),
            ValueMember = nameof(PaymentHelpers.PaymentOption.Code)
        };
        _grid.Columns.Add(types);
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "percent", HeaderText = "Percentuale" });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "amount", HeaderText = "Importo" });

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(18),
            ColumnCount = 1,
            RowCount = 6
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 85));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = document ? "Sconti e maggiorazioni di fattura" : "Adeguamenti di prezzo della linea" }, 0, 0);
        layout.Controls.Add(_grid, 0, 1);
        var moving = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        var add = new Button { Text = "Aggiungi", AutoSize = true };
        // New rows start as a non-percent zero, formatted in the current culture so ReadAmount can
        // parse it back.
        add.Click += (_, _) => _grid.Rows.Add(document ? PriceAdjustment.DocumentDiscount : PriceAdjustment.LineDiscount,
            false, 0M.ToString(System.Globalization.CultureInfo.CurrentCulture));
        var delete = new Button { Text = "Elimina", AutoSize = true };
        delete.Click += (_, _) =>
        {
            if (_grid.CurrentRow is { IsNewRow: false } current)
            {
                // Ends any edit in progress before the row is removed, so the editor is not left
                // on a removed cell.
                CloseEditor();
                _grid.Rows.Remove(current);
                update();
            }
        };
        var up = new Button { Text = "Su", AutoSize = true };
        up.Click += (_, _) => MoveRow(-1);
        var down = new Button { Text = "Giù", AutoSize = true };
        down.Click += (_, _) => MoveRow(1);
        moving.Controls.AddRange([add, delete, up, down]);
        layout.Controls.Add(moving, 0, 2);
        var arrotondamento = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Visible = document };
        arrotondamento.Controls.Add(new Label { Text = "Arrotondamento comune", AutoSize = true, Padding = new Padding(0, 5, 0, 0) });
        arrotondamento.Controls.Add(_rounding);
        // NumericUpDown throws if the stored rounding lies outside -1 to 1.
        _rounding.Value = invoice.DocumentRounding;
        layout.Controls.Add(arrotondamento, 0, 3);

        layout.Controls.Add(hint, 0, 4);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        var cancel = new Button { Text = "Annulla", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange([button, cancel]);
        layout.Controls.Add(buttons, 0, 5);

        Controls.Add(layout);
        CancelButton = cancel;
        // Copies are taken so the grid never holds the invoice's own objects; an invalid line
        // index fails here, before the dialog opens.
        foreach (var row in (document ? invoice.DocumentAdjustments : invoice.Linee[lineIndex!.Value].Adjustments).Select(item => item.Copy()).ToList())
        {
            _grid.Rows.Add(row.Type, row.IsPercent,
                row.Value.ToString(System.Globalization.CultureInfo.CurrentCulture));
        }
        _grid.CellEndEdit += (_, _) => CloseEditor();
        // Commits the checkbox and combo edits at once, so CellValueChanged fires on the click
        // instead of when the cell is left.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty)
            {
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };
        _grid.CellValueChanged += (_, _) => update();
        // Bad cell values, such as a type the combo does not list, are swallowed instead of
        // raising the grid's error dialog.
        _grid.DataError += (_, args) => args.ThrowException = false;
        _rounding.ValueChanged += (_, _) => update();
        button.Click += (_, _) =>
        {
            CloseEditor();
            // Every non-empty row must pass PriceAdjustment.IsValid. In line mode a percent must
            // also be at most 100, and a percent discount below 100: a 100% discount is refused, a
            // 100% surcharge is accepted and 150% is refused. Document percents have no extra
            // limit here.
            bool valid = _grid.Rows.Cast<DataGridViewRow>().All(row =>
            {
                if (row.IsNewRow)
                {
                    return true;
                }
                string type = Convert.ToString(row.Cells["type"].Value, System.Globalization.CultureInfo.InvariantCulture)!;
                bool? percent = ReadPercent(row.Cells["percent"].Value);
                decimal value = ReadAmount(row.Cells["amount"].Value);
                return PriceAdjustment.IsValid(type, percent, value)
                    && (!percent!.Value || (document || value <= 100 && (type != PriceAdjustment.Discount || value < 100)));
            });
            // On failure the dialog stays open, and Result and Rounding keep their earlier values.
            if (!valid)
            {
                _grid.Focus();
                update();
                return;
            }
            // Rows are read in grid order, so the order set with Su and Giù is the order of
            // Result. A missing percent flag counts as false.
            Result = _grid.Rows.Cast<DataGridViewRow>()
                .Where(row => !row.IsNewRow)
                .Select(row => new PriceAdjustment(
                    Convert.ToString(row.Cells["type"].Value, System.Globalization.CultureInfo.InvariantCulture)!,
                    ReadPercent(row.Cells["percent"].Value) ?? false,
                    ReadAmount(row.Cells["amount"].Value)))
                .ToList();
            Rounding = _rounding.Value;
            // Setting DialogResult closes the modal form; there is no AcceptButton, so Enter does
            // not confirm.
            DialogResult = DialogResult.OK;
        };
        Shown += (_, _) => _grid.Focus();

        void CloseEditor()
        {
            if (_grid.IsCurrentCellInEditMode)
            {
                _grid.EndEdit();
            }
        }

        // Offset is -1 for up and +1 for down. The target is computed before removal: the row at
        // index 1 moved down gets target 2, and after removal it lands after its old neighbour.
        // Moves past either end do nothing.
        void MoveRow(int offset)
        {
            if (_grid.CurrentRow is not { IsNewRow: false } row)
            {
                return;
            }
            int target = row.Index + offset;
            if (target < 0 || target >= _grid.Rows.Count)
            {
                return;
            }
            CloseEditor();
            _grid.Rows.Remove(row);
            _grid.Rows.Insert(target, row);
            // Keeps the moved row current, so repeated clicks keep moving the same row.
            _grid.CurrentCell = row.Cells[0];
            update();
        }

        // Anything that is not a boxed bool, including an unset cell, gives null.
        static bool? ReadPercent(object? value) => value as bool?;

        // Parses in the current culture with thousands separators allowed, so "1.234,5" reads
        // 1234.5 under Italian settings. Empty or unparsable text becomes 0, which IsValid then
        // judges.
        static decimal ReadAmount(object? value) =>
            decimal.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture),
                System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out decimal amount)
                ? amount
                : 0M;
    }

    /// <summary>
    /// Empty until OK succeeds, and replaced as a whole on each successful OK.
    /// </summary>
    public List<PriceAdjustment> Result { get; private set; }

    /// <summary>
    /// The document rounding confirmed on close.
    /// </summary>
    public decimal Rounding { get; private set; }
}
