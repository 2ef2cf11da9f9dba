/*
 * Puts a text box in a panel beside a "..." button whose open-file dialog starts from the box's
 * text and writes the chosen path back only on OK.
 */
namespace FatturaPA.App;

/// <summary>Wraps a text box with a browse button whose file dialog fills it.</summary>
public static class DialogCaptures
{
    public static Control With(TextBox box)
    {
        var panel = new Panel { Height = box.Height };
        var browse = new Button { Text = "...", Dock = DockStyle.Right, Width = 34, FlatStyle = FlatStyle.Flat };
        browse.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { FileName = box.Text };
            // Cancelling leaves the text as it was; the dialog is owned by the box's form, which
            // is null if the box has none.
            if (dialog.ShowDialog(box.FindForm()) == DialogResult.OK) box.Text = dialog.FileName;
        };
        box.Dock = DockStyle.Fill;
        panel.Controls.Add(box); panel.Controls.Add(browse);
        return panel;
    }
}
