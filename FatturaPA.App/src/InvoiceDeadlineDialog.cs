namespace FatturaPA.App;

/// <summary>
/// Shows a sending-deadline notice before a PEC send: OK goes on with the send, Cancel stops it;
/// the optional action is offered as a third button.
/// </summary>
public sealed class InvoiceDeadlineDialog : Form
{
    public InvoiceDeadlineDialog(InvoiceDeadlineNotice notice, Action? action)
    {
        Text = notice.Deadline is { } deadline ? "Scadenza " + deadline.ToString("dd/MM/yyyy") : "Scadenza invio";
        Size = new Size(560, 300); StartPosition = FormStartPosition.CenterParent;
        var message = new TextBox { Text = notice.Message, Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = "Annulla", AutoSize = true, DialogResult = DialogResult.Cancel };
        var proceed = new Button { Text = "Prosegui", AutoSize = true, DialogResult = DialogResult.OK };
        buttons.Controls.Add(cancel); buttons.Controls.Add(proceed);
        if (action != null)
        {
            var extra = new Button { Text = "Apri", AutoSize = true };
            extra.Click += (_, _) => action();
            buttons.Controls.Add(extra);
        }
        Controls.Add(message); Controls.Add(buttons);
        AcceptButton = proceed; CancelButton = cancel;
    }
}
