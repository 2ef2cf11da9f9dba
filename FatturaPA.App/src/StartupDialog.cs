/*
 * Shows a fixed-size dialog of three stacked buttons. Each click stores its StartupResult and
 * closes with OK, so the caller reads Result after ShowDialog; closing any other way leaves Result
 * at None.
 */
namespace FatturaPA.App;

/// <summary>First choice after start: a new invoice, the PEC settings or the client register.</summary>
public sealed class StartupDialog : Form
{
    public enum StartupResult { None, NewInvoice, ConfigurePec, OpenRubrica }

    public StartupResult Result { get; private set; }

    public StartupDialog()
    {
        Text = "FatturaPA PEC"; Size = new Size(420, 230); StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(20) };
        // The array order is the top-to-bottom button order.
        foreach (var (text, result) in new[] { ("Nuova fattura", StartupResult.NewInvoice), ("Configura PEC", StartupResult.ConfigurePec), ("Apri rubrica", StartupResult.OpenRubrica) })
        {
            var button = new Button { Text = text, Width = 340, Height = 38 };
            // Each click handler captures its own foreach variable, so every button reports its
            // own result.
            button.Click += (_, _) => { Result = result; DialogResult = DialogResult.OK; };
            panel.Controls.Add(button);
        }
        Controls.Add(panel);
    }
}
