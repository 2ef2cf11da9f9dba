namespace FatturaPA.App;

/// <summary>Wraps a text box with a button that copies its text.</summary>
public static class LookupTable
{
    public static Control WithCopy(TextBox box)
    {
        var panel = new Panel { Height = box.Height };
        var copy = new Button { Text = "Copia", Dock = DockStyle.Right, Width = 60, FlatStyle = FlatStyle.Flat };
        copy.Click += (_, _) => { if (box.Text.Length > 0) Clipboard.SetText(box.Text); };
        box.Dock = DockStyle.Fill;
        panel.Controls.Add(box); panel.Controls.Add(copy);
        return panel;
    }
}
