/*
 * A modal editor for a free-text description: a multiline box prefilled with the current text, a
 * live character count against FatturaData.MaxDesc, and OK and Cancel buttons. Callers read
 * Description after the dialog closes.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

public sealed class DescriptionEditorDialog : Form
{
    private readonly TextBox _editor;
    /// <summary>
    /// Reads the box directly, so it returns the typed text even after Cancel.
    /// </summary>
    public string Description => _editor.Text;

    public DescriptionEditorDialog(string current)
    {
        Text = StringTable.aph(624558930); StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(740, 460); MinimumSize = new Size(540, 340); MinimizeBox = false; MaximizeBox = false; Font = new Font(StringTable.aph(624615774), 10); BackColor = Color.FromArgb(244, 247, 251);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 4 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); Controls.Add(layout);
        layout.Controls.Add(new Label { Text = StringTable.aph(624558904), AutoSize = true }, 0, 0);
        // AcceptsReturn lets Enter insert a line break in the text.
        _editor = new TextBox { Name = StringTable.aph(624688362), Multiline = true, AcceptsReturn = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = current }; layout.Controls.Add(_editor, 0, 1);
        var count = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }; layout.Controls.Add(count, 0, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft }; layout.Controls.Add(buttons, 0, 3);
        var cancel = new Button { Text = StringTable.aph(624609029), DialogResult = DialogResult.Cancel, Size = new Size(110, 36) };
        var ok = new Button { Name = StringTable.aph(624688325), Text = StringTable.aph(624688290), Size = new Size(110, 36), BackColor = Color.FromArgb(35, 98, 205), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok); CancelButton = cancel;
        // The counter only reports the length against MaxDesc; the box itself sets no length
        // limit.
        _editor.TextChanged += (_, _) => count.Text = StringTable.aph(624588269) + _editor.TextLength + StringTable.aph(624656035) + FatturaData.MaxDesc + StringTable.aph(624656046);
        // Set once here because the initial text was assigned before the TextChanged handler
        // existed.
        count.Text = StringTable.aph(624588269) + _editor.TextLength + StringTable.aph(624656035) + FatturaData.MaxDesc + StringTable.aph(624656046);
        // When shown, the caret goes to the end of the text with nothing selected.
        ok.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); }; Shown += (_, _) => { _editor.Focus(); _editor.SelectionStart = _editor.TextLength; _editor.SelectionLength = 0; };
    }
}
