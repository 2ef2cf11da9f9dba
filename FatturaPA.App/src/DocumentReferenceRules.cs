/*
 * Checks each document reference of an invoice and throws InvalidOperationException with an
 * Italian message at the first broken rule; the references dialog runs Validate on a copy of the
 * invoice before accepting its grid.
 */
using FatturaPA.Core;
using System.Text.RegularExpressions;

namespace FatturaPA.App;

public static class DocumentReferenceRules
{
    /// <summary>
    /// Only these four codes are accepted as a reference kind; each is the name of its XML element.
    /// The dialog's kind column also lists them.
    /// </summary>
    public static readonly (string tipo, string descrizione)[] Kinds =
    {
        ("DatiOrdineAcquisto","Ordine di acquisto"), ("DatiContratto","Contratto"), ("DatiConvenzione","Convenzione"),
        ("DatiRicezione","Ricezione")
    };

    public static void Validate(FatturaData invoice)
    {
        foreach (var r in invoice.DocumentReferences)
        {
            if (!Kinds.Any(k => k.tipo == r.Kind)) throw new InvalidOperationException("Tipo riferimento non interno consentito");
            Must(r.Id, 20, "Identificativo", true);
            Must(r.Item, 20, "Codice articolo");
            Must(r.Project, 100, "Progetto");
            // A date is optional, but when set it cannot be the default value or come after the
            // invoice date; only calendar days are compared, so a reference on the invoice's own
            // day passes and one a day later throws.
            if (r.Date is { } d && (d == default || d.Date > invoice.Documento.Data.Date)) throw new InvalidOperationException("Data documento interna non valida");
            // An empty CIG or CUP skips its check; otherwise CIG needs 1 to 15 letters or digits
            // and CUP exactly 15.
            if (r.Cig.Length > 0 && !Regex.IsMatch(r.Cig, @"^[A-Za-z0-9]{1,15}$")) throw new InvalidOperationException("CIG non valido");
            if (r.Cup.Length > 0 && !Regex.IsMatch(r.Cup, @"^[A-Za-z0-9]{15}$")) throw new InvalidOperationException("CUP non valido");
            // Line numbers [2, 2] fail because Distinct leaves one value against a count of two;
            // [0] fails for being below 1.
            if (r.LineNumbers.Distinct().Count() != r.LineNumbers.Count || r.LineNumbers.Any(n => n < 1))
                throw new InvalidOperationException("Linee riferimento non valide o duplicate");
        }
    }

    private static void Must(string? value, int max, string label, bool required = false)
    {
        // With required set, null or whitespace fails; any value longer than max or holding a
        // control character also fails.
        if (required && string.IsNullOrWhiteSpace(value) || (value ?? "").Length > max || value!.Any(char.IsControl))
            throw new InvalidOperationException($"{label} non valido{(required ? " o mancante" : "")}: massimo {max} caratteri");
    }
}
