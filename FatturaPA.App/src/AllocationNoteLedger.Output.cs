/*
 * Builds the Italian text lines and the XML elements that describe an invoice's allocation
 * ("livellamento") note. Lines and PdfLines both yield nothing when the note is null, and both
 * switch to the per-credit text whenever Credits is set; otherwise they differ in date format and
 * in which sections they include. CausaliXml serializes the whole note to JSON, encodes it as
 * Base64 and splits it into 60-character Causale chunks. RoundingLinkXml assigns consecutive
 * blocks of invoice lines to each credit using CreditLineCounts, and requires those blocks to
 * cover every line exactly once.
 */
using System.Xml.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using FatturaPA.Core;

namespace FatturaPA.App;

public static partial class AllocationNoteLedger
{
    /// <summary>
    /// Credits, CreditTotals and, for a cumulative note, CumulativeOriginals are read by the same
    /// index, so each must have at least as many entries as Credits.
    /// </summary>
    private static IEnumerable<string> CumulativeNoteLines(FatturaData invoice)
    {
        var note = invoice.AllocationNote;
        yield return note.Kind == AllocationNoteKinds.Cumulative
            ? $"Nota di livellamento cumulativa {note.SourceNumber} del {note.SourceDate:yyyyMMdd}: {note.Credits.Count} credito/i — {note.Reason}."
            : $"Nota di livellamento definitiva: {note.Credits.Count} credito/i — {note.Reason}.";
        for (var i = 0; i < note.Credits.Count; i++)
        {
            var credit = note.Credits[i];
            // A cumulative note takes the original invoice from the parallel CumulativeOriginals
            // list; any other kind builds it from the credit's own source number and date.
            var target = note.Kind == AllocationNoteKinds.Cumulative
                ? note.CumulativeOriginals[i] : new InvoiceReference(credit.SourceNumber, credit.SourceDate);
            var total = note.CreditTotals[i];
            yield return $"Fattura originale {target.Number} del {target.Date:yyyyMMdd}: netto {total.Net:0.00}, IVA {total.Tax:0.00}, ritenuta {total.Withholding:0.00}, da allocare {total.Payable:0.00} — {credit.Reason}.";
        }
        if (invoice.EffectiveRounding != 0) yield return $"Arrotondamento operativo {invoice.EffectiveRounding:0.00}, senza effetto sul netto fiscale allocato.";
        // Partial cash imputations are summed across all credits, e.g. 30.00 and 20.00 give 50.00;
        // a total of zero or less omits the line.
        var cash = note.Credits.Sum(x => x.PartialCashImputation);
        if (cash > 0) yield return $"Fiscalizzazione parziale di incassi precedenti: {cash:0.00}. Il residuo dello stesso incasso resta a debito.";
        yield return "Il trattamento IVA e l'esigibilita restano determinati dal cedente/prestatore.";
        yield return "Fine della nota di livellamento.";
    }

    private static IEnumerable<string> ComponentNotes(FatturaData invoice)
    {
        var note = invoice.AllocationNote;
        // Yields nothing unless the note has components or a stamp.
        if (note.Components is null && note.NoteStamp is null) yield break;
        yield return $"Importo regolato da registrazioni di anticipi: armonizzazione {invoice.EffectiveRounding:0.00}; IVA delle componenti con aliquota risultante.";
        // Only components with role "importo_regolato" are counted; when Components is null and
        // only a stamp exists, the amount prints as 0.00.
        var componentNet = note.Components?.Where(x => x.Role == "importo_regolato").Sum(x => x.Pretax) ?? 0;
        yield return $"Importo regolato: componente ordinaria di {componentNet:0.00}; {invoice.StampAmount:0.00} è una marca da bollo in linea separata, non un imponibile IVA.";
        yield return "L'imponibile delle componenti fa parte del netto documentale; il totale lordo degli anticipi resta invariato. L'IVA è esigibile al momento del versamento all'Erario (art. 6, comma 5, D.P.R. 633/72).";
    }

    /// <summary>
    /// Dates here use yyyyMMdd, and the header line comes after the component notes, whereas Lines
    /// puts it first.
    /// </summary>
    public static IEnumerable<string> PdfLines(FatturaData invoice)
    {
        var note = invoice.AllocationNote;
        if (note is null)
            yield break;
        if (note.Credits is not null)
        {
            foreach (var line in CumulativeNoteLines(invoice))
                yield return line;
            yield break;
        }
        // When none of advance matching, components or a stamp applies, the whole text comes from
        // Notes.
        if (!RequiresAdvanceMatch(invoice) && note.Components is null && note.NoteStamp is null)
        {
            foreach (var line in Notes(invoice))
                yield return line;
            yield break;
        }
        foreach (var line in ComponentNotes(invoice))
            yield return line;
        yield return $"Nota di livellamento {note.SourceNumber} del {note.SourceDate:yyyyMMdd}: {note.Reason}.";
        foreach (var work in note.Work)
            yield return $"Ripartizione lavoro {work.JobNumber} SAL {work.SalNumber} del {work.SalDate:yyyyMMdd}, fase {work.Phase}: {work.Net:0.00}.";
        // IVA is the sum of the advance's Pensions tax and falls back to 0.00 when that list is
        // null.
        foreach (var advance in note.Advances)
            yield return $"Anticipo fiscalmente scaduto documentato: {advance.Number} del {advance.Date:yyyyMMdd}, imponibile {advance.Net:0.00}, IVA {advance.Pensions?.Sum(x => x.Tax) ?? 0:0.00}, ritenuta {advance.Withholdings.Sum(x => x.Tax):0.00}.";
        yield return "IVA esigibile al versamento all'Erario ai sensi dell'art. 6, comma 5, D.P.R. 633/1972.";
    }

    public static IEnumerable<string> Lines(FatturaData invoice)
    {
        var note = invoice.AllocationNote;
        if (note is null)
            yield break;
        if (note.Credits is not null)
        {
            foreach (var line in CumulativeNoteLines(invoice))
                yield return line;
            yield break;
        }
        yield return $"Nota di livellamento {note.SourceNumber} del {note.SourceDate:yyyy-MM-dd}: {note.Reason}.";
        foreach (var line in ComponentNotes(invoice))
            yield return line;
        if (note.Rows is not null)
        {
            foreach (var row in note.Rows)
            {
                // Single needs exactly one description per row id; a missing or repeated id
                // throws.
                var description = note.RowDescriptions.Single(x => x.RowId == row.Id).Description;
                var mode = row.Mode == "rettifica" ? "in rettifica" : "in allocazione";
                // The condition does not depend on the row, so every row uses the same form:
                // "netto" only when there are no components, no stamp and no empty description;
                // otherwise "imponibile", with rows whose id starts with "anticipo:" shown as
                // advances and without a quantity.
                if (note.Components is null && note.NoteStamp is null && !note.RowDescriptions.Any(x => string.IsNullOrEmpty(x.Description)))
                {
                    yield return $"{description}: quantità {row.Quantity:0.####}, netto {row.Net:0.00} ({mode}).";
                    continue;
                }
                yield return !row.Id.StartsWith("anticipo:")
                    ? $"{description}: quantità {row.Quantity:0.####}, imponibile {row.Net:0.00} ({mode})."
                    : $"{description}, imponibile {row.Net:0.00} (anticipo).";
            }
        }
        if (invoice.Contributions.Count > 0 || invoice.Withholdings.Count > 0)
        {
            // StringSplitOptions.None keeps empty pieces, so blank lines in the summary come
            // through as empty lines.
            foreach (var line in ProfessionalWorkRules.Summary(invoice).Split("\n", StringSplitOptions.None))
                yield return line;
        }
        foreach (var work in note.Work)
            yield return $"Ripartizione lavoro {work.JobNumber} {work.SalNumber}, fase {work.Phase}: {work.Net:0.00}.";
        foreach (var advance in note.Advances)
            yield return $"Anticipo fiscalmente scaduto documentato: {advance.Number} del {advance.Date:yyyy-MM-dd}, imponibile {advance.Net:0.00}.";
        yield return "Gli importi ripartiti restano soggetti al trattamento IVA del documento originale.";
    }

    public static IEnumerable<XElement> CausaliXml(FatturaData invoice, int lineNumber)
    {
        // Output is produced only for line number 1, so the note is embedded once per document.
        if (invoice.AllocationNote is null || lineNumber != 1)
            yield break;
        var json = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(invoice.AllocationNote)));
        // Math.Min clips the last slice, e.g. a 150-character string yields chunks of 60, 60 and
        // 30 characters.
        for (var offset = 0; offset < json.Length; offset += 60)
            yield return new XElement("DatiGenerali", new XElement("TipoDocumento", "TD21"),
                new XElement("Causale", json[offset..Math.Min(json.Length, offset + 60)]));
    }

    public static IEnumerable<XElement> RoundingLinkXml(FatturaData invoice)
    {
        var credits = invoice.AllocationNote?.Credits;
        if (credits is null)
            yield break;
        var start = 0;
        // A cumulative note first yields one block that holds a hash link for every invoice line,
        // tagged with the note's own source number and date.
        if (invoice.AllocationNote.Kind == AllocationNoteKinds.Cumulative)
            yield return new XElement("AltriDatiGestionali",
                invoice.Linee.Select(CumulativeLinkLine),
                new XElement("TipoDato", invoice.AllocationNote.SourceNumber),
                new XElement("RiferimentoData", invoice.AllocationNote.SourceDate.ToString("yyyy-MM-dd")));
        // Each credit must have exactly one line count.
        Require(invoice.AllocationNote.CreditLineCounts?.Count == credits.Count, "Conteggio delle righe per credito non coerente.");
        for (var i = 0; i < credits.Count; i++)
        {
            var credit = credits[i];
            var target = invoice.AllocationNote.Kind == AllocationNoteKinds.Cumulative ? invoice.AllocationNote.CumulativeOriginals[i]
                : new InvoiceReference(credit.SourceNumber, credit.SourceDate);
            var count = invoice.AllocationNote.CreditLineCounts[i]; Require(count > 0 && start + count <= invoice.Linee.Count, "Righe del credito fuori intervallo.");
            yield return new XElement("AltriDatiGestionali",
                Enumerable.Range(start + 1, count).Select(CreditLink),
                new XElement("TipoDato", target.Number), new XElement("RiferimentoData", target.Date.ToString("yyyy-MM-dd")));
            start += count;
        }
        // The counts must add up to the number of lines, so [2, 2] on 5 lines fails here.
        Require(start == invoice.Linee.Count, "Righe del documento non collegate a un credito.");
    }

    private static XElement CumulativeLinkLine(Linea line)
    {
        // The description, the net and the rate rounded to two decimals, the nature, the
        // withholding, the reference and the referenced line numbers are joined with newlines, so
        // a change in any of them changes the hash.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{line.Descrizione}\n{decimal.Round(line.NetAmount, 2):0.00}\n{decimal.Round(line.Tax.Rate, 2):0.00}\n{line.Tax.Nature}\n{line.Tax.Withholding}\n{line.Tax.Reference}\n{string.Join(",", line.RiferimentoNumeroLinea)}"));
        // The 32 hash bytes are written as 256 binary digits, eight per byte, and that string is
        // hashed again; the Base64 of the second hash becomes the text.
        var manifest = SHA256.HashData(Encoding.UTF8.GetBytes(hash.Select(x => Convert.ToString(x, 2).PadLeft(8, '0')).Aggregate((a, b) => a + b)));
        return new("AltriDatiGestionali", new XElement("TipoDato", "NotaLivellamento"), new XElement("RiferimentoTesto", Convert.ToBase64String(manifest)));
    }

    /// <summary>
    /// The number comes from the caller's 1-based line range, so the first line gives
    /// "CreditoFatturaPA1".
    /// </summary>
    private static XElement CreditLink(int line) => new("AltriDatiGestionali",
        new XElement("TipoDato", "NotaLivellamento"), new XElement("RiferimentoTesto", $"CreditoFatturaPA{line}"));
}
