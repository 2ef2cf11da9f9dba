using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>Kind of subject told by the identifiers typed for a client.</summary>
public enum FiscalInputType { Sconosciuto, Azienda, SoloP, Privato }

public static class Fiscal
{
    /// <summary>Both identifiers: company; only the VAT number: SoloP; only a personal fiscal code: private person.</summary>
    public static FiscalInputType ClassifyInputType(string codiceFiscale, string partitaIva, string nomeCognome)
    {
        bool vat = !string.IsNullOrWhiteSpace(partitaIva), code = !string.IsNullOrWhiteSpace(codiceFiscale);
        if (vat) return code ? FiscalInputType.Azienda : FiscalInputType.SoloP;
        return code && codiceFiscale.Trim().Length == 16 ? FiscalInputType.Privato : FiscalInputType.Sconosciuto;
    }
}

public static class LocalIntegration
{
    public const string SendToAdditionalRecipient = "FatturaPA.SendToAdditionalRecipient";
}

public static class Invoice
{
    /// <summary>Recipient of an invoice started from the client form.</summary>
    public static Client Recipient(string denominazione, string nomeCognome, string codiceFiscale, string partitaIva, string codiceDestinatario, string email, string pec)
    {
        var names = (nomeCognome ?? string.Empty).Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        return new Client { Denominazione = denominazione ?? string.Empty, Nome = names.Length > 0 ? names[0] : string.Empty, Cognome = names.Length > 1 ? names[1] : string.Empty,
            CodiceFiscale = codiceFiscale ?? string.Empty, PartitaIva = partitaIva ?? string.Empty, CodiceDestinatario = string.IsNullOrWhiteSpace(codiceDestinatario) ? "0000000" : codiceDestinatario, Pec = pec };
    }

    /// <summary>Starts an invoice for the recipient in the main window and returns that window.</summary>
    public static Form Show(string kind, Form owner, int copies, Client recipient)
    {
        var main = owner as MainForm ?? Application.OpenForms.OfType<MainForm>().First();
        main.StartInvoice(recipient);
        return main;
    }
}

public static class ClientModuleOperation
{
    /// <summary>Shows a failed client operation with the hints that may solve it.</summary>
    public static void Fail(IWin32Window owner, string[] hints, Exception error) =>
        MessageBox.Show(owner, error.Message + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, hints), "Operazione non riuscita", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}

/// <summary>Colours the fiscal code and VAT number boxes while their value is not valid.</summary>
public sealed class TextBoxHighlighter
{
    private readonly TextBox codeBox, vatBox, countryBox;

    public TextBoxHighlighter(Form owner, TextBox codeBox, TextBox vatBox, TextBox countryBox)
    {
        this.codeBox = codeBox; this.vatBox = vatBox; this.countryBox = countryBox;
        foreach (var box in new[] { codeBox, vatBox, countryBox }) box.TextChanged += (_, _) => Refresh();
        owner.Load += (_, _) => Refresh();
    }

    public void Refresh()
    {
        string code = codeBox.Text.Trim(), vat = vatBox.Text.Trim(), country = countryBox.Text.Trim().ToUpperInvariant();
        Mark(codeBox, code.Length > 0 && FiscalIdentifierValidator.CodiceFiscaleError(code) != null);
        Mark(vatBox, vat.Length > 0 && (country.Length == 0 || country == "IT") && FiscalIdentifierValidator.PartitaIvaError(vat) != null);
    }

    private static void Mark(TextBox box, bool invalid) => box.BackColor = invalid ? Color.MistyRose : SystemColors.Window;
}
