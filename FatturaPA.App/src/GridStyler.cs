namespace FatturaPA.App;

/// <summary>
/// The common look of the list grids and the accessible names of the editable ones.
/// </summary>
public static class GridStyler
{
    public static void StyleGrid(DataGridView grid)
    {
        grid.BackgroundColor = Color.White; grid.BorderStyle = BorderStyle.None; grid.RowHeadersVisible = false;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
    }

    /// <summary>
    /// Screen readers announce the grid by its name and each column by its header.
    /// </summary>
    public static void ConfigureAccessibility(DataGridView grid)
    {
        grid.AccessibleName = grid.Name; grid.StandardTab = true;
        foreach (DataGridViewColumn column in grid.Columns)
            if (string.IsNullOrEmpty(column.ToolTipText)) column.ToolTipText = column.HeaderText;
    }
}
