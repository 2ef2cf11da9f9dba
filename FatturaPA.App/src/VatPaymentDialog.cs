/*
 * Maps four radio buttons onto VatPayment codes. Cash accounting is stored as the deferred code
 * plus the fixed CashAccountingReference, so the reference box serves only an ordinary deferred
 * choice. OK builds a new VatPayment and validates it on a clone, leaving the caller's invoice
 * untouched until it applies Result.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>
/// Chooses the VAT chargeability (EsigibilitaIVA) of the invoice: immediate, deferred with its
/// normative reference, cash accounting or split payment. OK checks the choice with
/// VatPaymentRules on a copy of the invoice; a refused choice keeps the dialog open.
/// </summary>
public sealed class VatPaymentDialog : Form
{
    public VatPaymentDialog(FatturaData invoice)
    {
        var layout = DisplayClosure.CreateDialogLayout(this, "Esigibilità IVA", 620, 380);
        layout.RowCount = 3;
        for (var i = 0; i < 3; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var options = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true };
        RadioButton immediate = new() { Name = "immediate", Text = "Immediata", AutoSize = true }, deferred = new() { Name = "deferred", Text = "Differita", AutoSize = true },
            cash = new() { Name = "cash", Text = "Per cassa (art. 32-bis D.L. 83/2012)", AutoSize = true }, split = new() { Name = "split", Text = "Scissione dei pagamenti", AutoSize = true };
        options.Controls.AddRange([immediate, deferred, cash, split]);
        layout.Controls.Add(options, 0, 0);
        var reference = new TextBox { Name = "reference", Width = 520 };
        layout.Add("Riferimento normativo dell'esigibilità differita", reference, 0, 1);
        var current = invoice.VatPayment;
        // Cash is recognised only by the deferred code together with the exact fixed reference.
        var isCash = current.Code == VatPayment.Deferred && current.DeferredReference == VatPayment.CashAccountingReference;
        (current.Code == VatPayment.Split ? split : isCash ? cash : current.Code == VatPayment.Deferred ? deferred : immediate).Checked = true;
        // Hides the fixed cash reference, so it is never edited as free text.
        reference.Text = isCash ? string.Empty : current.DeferredReference;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        layout.Controls.Add(buttons, 0, 2);
        buttons.Button("OK", () =>
        {
            var result = new VatPayment
            {
                Code = split.Checked ? VatPayment.Split : deferred.Checked || cash.Checked ? VatPayment.Deferred : VatPayment.Immediate,
                DeferredReference = cash.Checked ? VatPayment.CashAccountingReference : deferred.Checked ? reference.Text : string.Empty
            };
            var test = invoice.Clone();
            test.VatPayment = result;
            VatPaymentRules.Validate(test);
            // Reached only when Validate returns normally.
            Result = result;
            DialogResult = DialogResult.OK;
        }).Name = "ok";
        CancelButton = new Button { Text = Strings.Cancel, AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add((Button)CancelButton);
    }

    /// <summary>
    /// Null until OK succeeds; read it only after DialogResult.OK.
    /// </summary>
    public VatPayment Result { get; private set; } = null!;
}
