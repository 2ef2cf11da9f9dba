/*
 * Modal dialog that asks how much of a document's total was actually paid. It shows the total, a
 * numeric entry seeded from current, and a remaining-balance label kept in step with the entry.
 * Amount is written only when OK is clicked; cancelling leaves it at 0.
 */
namespace FatturaPA.App;
public sealed class AdvancePaymentDialog : Form
{
    private decimal amount;
    public AdvancePaymentDialog(decimal total,decimal? current)
    {
        Text="Quota versata";Size=new Size(560,300);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;StartPosition=FormStartPosition.CenterParent;Font=new Font(Theme.Ui,10F);BackColor=Color.FromArgb(244,247,251);
        var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),FlowDirection=FlowDirection.TopDown,WrapContents=false};Controls.Add(panel);
        panel.Controls.Add(new Label{Text=$@"Importo totale documento: {total:N2} €",AutoSize=true,Font=new Font(Font,FontStyle.Bold)});
        panel.Controls.Add(new Label{Text="Quota effettivamente versata:",AutoSize=true});
        // This local hides the amount field, so the lambdas below read the control's value. A null
        // or negative current starts the entry at 0.
        var amount=new NumericUpDown{Name="AdvancePaymentAmount",DecimalPlaces=2,Maximum=999999999999m,Width=200,Value=Math.Clamp(current??0m,0m,999999999999m)};panel.Controls.Add(amount);
        var remaining=new Label{Name="AdvancePaymentRemaining",AutoSize=true};panel.Controls.Add(remaining);
        // The first assignment fills the label before any change happens. For example, total 100
        // and current 30 show a remainder of 70. The entry's maximum is far above total, so the
        // remainder can go negative.
        amount.ValueChanged+=(_,_)=>remaining.Text=$@"Residuo: {total-amount.Value:N2} €";remaining.Text=$@"Residuo: {total-amount.Value:N2} €";
        panel.Controls.Add(new Label{Text="Questa quota sarà inserita in terza posizione nel nuovo documento e finanziata con un'operazione FI equivalente.",AutoSize=true,Margin=new Padding(0,8,0,8)});
        var buttons = new FlowLayoutPanel{Width=480,Height=42};panel.Controls.Add(buttons);
        var ok = new Button{Name="AdvancePaymentOk",Text="OK",AutoSize=true};
        buttons.Controls.Add(ok);
        buttons.Controls.Add(new Button{Text=Strings.Cancel,AutoSize=true,DialogResult=DialogResult.Cancel});
        // The value is copied into Amount before DialogResult closes the form.
        ok.Click+=(_,_)=>{Amount=amount.Value;DialogResult=DialogResult.OK;};
    }
    public decimal Amount { get { return amount; } private set { amount = value; } }
}
