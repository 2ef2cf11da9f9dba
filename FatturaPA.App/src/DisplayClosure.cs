using System.Globalization;

/// <summary>
/// Builds the dialogs of the work, delivery and allocation windows: the form with its one-column
/// layout, grids, labelled fields, command buttons and grid cell reading.
/// </summary>
public static class DisplayClosure
{
    public static TableLayoutPanel Form(Form form, string title, int width, int height) => CreateDialogLayout(form, title, width, height);
    public static TableLayoutPanel Frm(Form form, string title, int width, int height) => CreateDialogLayout(form, title, width, height);
    public static TableLayoutPanel Content(Form form, string title, int width, int height) => CreateDialogLayout(form, title, width, height);
    public static TableLayoutPanel ConfigureDialog(Form form, string title, int width, int height) => CreateDialogLayout(form, title, width, height);

    /// <summary>
    /// The layout has one full-width column and no row styles: callers set RowCount and add their
    /// own styles, then add the controls in row order.
    /// </summary>
    public static TableLayoutPanel CreateDialogLayout(Form form, string title, int width, int height)
    {
        form.Text = title; form.Size = new Size(width, height); form.MinimumSize = new Size(width * 3 / 4, height * 3 / 4);
        form.StartPosition = FormStartPosition.CenterParent;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        form.Controls.Add(layout);
        return layout;
    }

    public static DataGridView Factory(params (string Name, string Header)[] columns) => Grid(columns);
    public static DataGridView ConfiguredGrid(params (string Name, string Header)[] columns) => Grid(columns);

    public static DataGridView Grid(params (string Name, string Header)[] columns)
    {
        var grid = new DataGridView { Dock = DockStyle.Fill, BackgroundColor = Color.White, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize };
        foreach (var column in columns) grid.Columns.Add(new DataGridViewTextBoxColumn { Name = column.Name, HeaderText = column.Header });
        return grid;
    }

    public static System.Windows.Forms.Button Command(FlowLayoutPanel panel, string text, Action action) => Button(panel, text, action);

    /// <summary>
    /// The click runs the action and shows any exception's message, so a refused input leaves the
    /// dialog open.
    /// </summary>
    public static System.Windows.Forms.Button Button(this FlowLayoutPanel panel, string text, Action action)
    {
        var button = new System.Windows.Forms.Button { Text = text, AutoSize = true };
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception error) { MessageBox.Show(button.FindForm(), error.Message, button.FindForm()?.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        panel.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Adds the OK/Cancel row at <paramref name="row"/> and shows the dialog: OK runs the action and
    /// closes it, a refused input (an exception) leaves it open.
    /// </summary>
    public static void ShowWithOkCancel(this Form dialog, TableLayoutPanel layout, int row, IWin32Window owner, Action ok)
    {
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        layout.Controls.Add(buttons, 0, row);
        buttons.Button("OK", () => { ok(); dialog.DialogResult = DialogResult.OK; }).Name = "ok";
        dialog.CancelButton = new System.Windows.Forms.Button { Text = FatturaPA.App.Strings.Cancel, AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add((System.Windows.Forms.Button)dialog.CancelButton);
        dialog.ShowDialog(owner);
    }

    public static Control Label(TableLayoutPanel table, string label, Control control, int column, int row) => Add(table, label, control, column, row);
    public static Control FormRow(TableLayoutPanel table, string label, Control control, int column, int row) => Add(table, label, control, column, row);

    /// <summary>
    /// The caption and the control share one cell container, which becomes the control's Parent.
    /// </summary>
    public static Control Add(this TableLayoutPanel table, string label, Control control, int column, int row)
    {
        var cell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        cell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        cell.RowStyles.Add(new RowStyle(SizeType.AutoSize)); cell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        cell.Controls.Add(new System.Windows.Forms.Label { Text = label, AutoSize = true }, 0, 0);
        control.Dock = DockStyle.Top;
        cell.Controls.Add(control, 0, 1);
        table.Controls.Add(cell, column, row);
        return cell;
    }

    public static decimal Dec(DataGridViewRow row, string column) => Cell<decimal>(row, column);

    /// <summary>
    /// A typed cell holds its value as added; an edited cell holds text, read in the current
    /// culture. An empty cell reads as the default.
    /// </summary>
    public static T Cell<T>(DataGridViewRow row, string column)
    {
        var value = row.Cells[column].Value;
        if (value is null || value is string text && string.IsNullOrWhiteSpace(text)) return default!;
        return (T)Convert.ChangeType(value, typeof(T), CultureInfo.CurrentCulture);
    }
}
