/*
 * Checks a FatturaPA invoice XML against a set of structural and arithmetic rules and collects the
 * problems as issues in an XmlValidationReport instead of stopping at the first one. ValidateFile
 * loads the file through Read and hands the document to Validate. Validate checks the required
 * header and body elements, dates, VAT rates and natures, line, summary and document totals, and
 * optional duplicates. The small helpers (Str, DecimalValue, CheckRate, CheckTolerance, AddIssue)
 * read values and record issues. Each issue carries a rule code, the element path and a message.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using FatturaPA.Core;

namespace FatturaPA.App;

public static partial class InvoiceXmlValidator
{
    // XmlResolver = null stops the parser reaching out for remote DTDs or
    // external entities; DtdProcessing.Prohibit refuses a document type
    // declaration outright.
    public static XDocument Read(string path)
    {
        // MaxCharactersInDocument caps the input at 20 million characters; a larger file makes the
        // reader throw XmlException, which ValidateFile turns into a report.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 20_000_000,
        };
        using XmlReader reader = XmlReader.Create(path, settings);
        // LoadOptions.SetLineInfo keeps line positions on the loaded nodes. The using declaration
        // disposes the reader once Load has consumed it.
        return XDocument.Load(reader, LoadOptions.SetLineInfo);
    }

    // Never throws: an unreadable or badly-formed file comes back as a report
    // instead of an exception.
    public static XmlValidationReport ValidateFile(string path,
        bool generatedProfile = false, DateTime? today = null)
    {
        try
        {
            // Only XmlException, IOException and UnauthorizedAccessException are caught below.
            // Each becomes a single error issue that carries the exception message and the file
            // path.
            return Validate(Read(path), generatedProfile, today, null);
        }
        catch (Exception ex) when (
            ex is XmlException or IOException or UnauthorizedAccessException)
        {
            var report = new XmlValidationReport();
            report.Issues.Add(new XmlIssue(StringTable.aph(624485471), path, ex.Message, true));
            return report;
        }
    }

    /// <summary>
    /// Checks the FatturaPA 1.2 structure, rates and natures, and the amounts against the SdI
    /// tolerances. The generated profile also requires the document total to match. Any of the
    /// others that is the same invoice is reported as a duplicate.
    /// </summary>
    public static XmlValidationReport Validate(XDocument document, bool generatedProfile = false,
        DateTime? today = null, IEnumerable<XDocument>? others = null)
    {
        var report = new XmlValidationReport();
        XElement? root = document.Root;
        if (root is null || root.Name.LocalName != "FatturaElettronica")
        {
            // A null root is passed on as is; ElementPath handles null by returning a fixed label.
            report.Issues.Add(new XmlIssue("FatturaElettronica", ElementPath(root), "Elemento radice FatturaElettronica assente.", true));
            return report;
        }
        XElement? header = root.Element("FatturaElettronicaHeader");
        // Each of these 17 paths is walked below the header. If the header itself is missing,
        // every path is reported against the root.
        foreach (string path in new[] { "DatiTrasmissione/IdTrasmittente/IdPaese", "DatiTrasmissione/IdTrasmittente/IdCodice", "DatiTrasmissione/ProgressivoInvio", "DatiTrasmissione/FormatoTrasmissione", "DatiTrasmissione/CodiceDestinatario", "CedentePrestatore/DatiAnagrafici/IdFiscaleIVA/IdCodice", "CedentePrestatore/DatiAnagrafici/Anagrafica", "CedentePrestatore/DatiAnagrafici/RegimeFiscale", "CedentePrestatore/Sede/Indirizzo", "CedentePrestatore/Sede/CAP", "CedentePrestatore/Sede/Comune", "CedentePrestatore/Sede/Nazione", "CessionarioCommittente/DatiAnagrafici/Anagrafica", "CessionarioCommittente/Sede/Indirizzo", "CessionarioCommittente/Sede/CAP", "CessionarioCommittente/Sede/Comune", "CessionarioCommittente/Sede/Nazione" })
            Require(report, header, root, "FatturaElettronicaHeader", path);
        string format = Str(header?.Element("DatiTrasmissione"), "FormatoTrasmissione");
        // Str returns "" rather than null. A document without a versione attribute therefore
        // always fails this comparison, because the cast yields null.
        if (header is not null && format != (string?)root.Attribute("versione"))
            AddIssue(report, "00428", root, "Il formato trasmissione non corrisponde alla versione del documento.");
        XElement? buyer = header?.Element("CessionarioCommittente")?.Element("DatiAnagrafici");
        if (buyer is not null && buyer.Element("IdFiscaleIVA") is null && buyer.Element("CodiceFiscale") is null)
            AddIssue(report, "00417", buyer, "Il cessionario deve avere partita IVA o codice fiscale.");
        // Each body is validated on its own, so one invoice file can yield issues from several
        // bodies.
        var bodies = root.Elements("FatturaElettronicaBody").ToList();
        if (bodies.Count == 0) AddIssue(report, "FatturaElettronicaBody", root, "Corpo fattura assente.");
        foreach (XElement body in bodies)
        {
            try
            {
                XElement? general = body.Element("DatiGenerali")?.Element("DatiGeneraliDocumento");
                foreach (string path in new[] { "DatiGenerali/DatiGeneraliDocumento/TipoDocumento", "DatiGenerali/DatiGeneraliDocumento/Divisa", "DatiGenerali/DatiGeneraliDocumento/Data", "DatiGenerali/DatiGeneraliDocumento/Numero", "DatiBeniServizi/DettaglioLinee", "DatiBeniServizi/DatiRiepilogo" })
                    Require(report, body, body, "FatturaElettronicaBody", path);
                // Missing DatiGeneraliDocumento or DatiBeniServizi has already been reported by
                // Require. The remaining checks for that body are skipped.
                if (general is null) continue;
                // Only the exact yyyy-MM-dd form parses. The today parameter replaces the current
                // date, so the future-date rule can be tested with a fixed day.
                if (!DateTime.TryParseExact(Str(general, "Data"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                    AddIssue(report, "Data", general, "Data documento non valida.");
                else if (date.Date > (today ?? DateTime.Today).Date)
                    AddIssue(report, "00403", general, "La data del documento è successiva alla data odierna.");
                XElement? goods = body.Element("DatiBeniServizi");
                if (goods is null) continue;
                var lines = goods.Elements("DettaglioLinee").ToList();
                foreach (XElement line in lines)
                {
                    // CheckRate throws InvalidOperationException if the line lacks AliquotaIVA,
                    // which ends the checks for this body.
                    CheckRate(report, line, "00400", "00401");
                    // Lines with discounts or surcharges are left out of the quantity check.
                    if (line.Element("ScontoMaggiorazione") is null)
                        CheckTolerance(report, "00423", line, RoundAmount(DecimalValue(line, "Quantita", 1m) * DecimalValue(line, "PrezzoUnitario")), DecimalValue(line, "PrezzoTotale"), 0.01m);
                }
                var funds = general.Elements("DatiCassaPrevidenziale").ToList();
                foreach (XElement fund in funds) CheckRate(report, fund, "00413", "00414");
                decimal taxable = 0m, tax = 0m;
                foreach (XElement summary in goods.Elements("DatiRiepilogo"))
                {
                    CheckRate(report, summary, "00429", "00430");
                    decimal rate = DecimalValue(summary, "AliquotaIVA");
                    string nature = Str(summary, "Natura");
                    decimal net = DecimalValue(summary, "ImponibileImporto");
                    decimal vat = DecimalValue(summary, "Imposta");
                    // For example, 100.00 at rate 22 gives 22.00, so Imposta must lie between
                    // 21.99 and 22.01.
                    CheckTolerance(report, "00421", summary, RoundAmount(net * rate / 100m), vat, 0.01m);
                    // The summary may differ from its lines by the rounding it declares, and by
                    // one euro at most.
                    decimal computed = lines.Where(l => DecimalValue(l, "AliquotaIVA") == rate && Str(l, "Natura") == nature).Sum(l => DecimalValue(l, "PrezzoTotale"))
                        + funds.Where(c => DecimalValue(c, "AliquotaIVA") == rate && Str(c, "Natura") == nature).Sum(c => DecimalValue(c, "ImportoContributoCassa"))
                        + DecimalValue(summary, "Arrotondamento", 0m);
                    // For example, lines summing to 99.50 with no funds or rounding pass against
                    // an ImponibileImporto of 100.50 but fail against 100.51.
                    CheckTolerance(report, "00422", summary, computed, net, 1m);
                    taxable += net; tax += vat;
                }
                XElement? total = general.Element("ImportoTotaleDocumento");
                if (total is null && generatedProfile)
                    AddIssue(report, "ImportoTotaleDocumento", general, "Importo totale documento assente.");
                else if (total is not null && Math.Abs(taxable + tax + DecimalValue(general, "Arrotondamento", 0m) - DecimalValue(general, "ImportoTotaleDocumento")) > 0.01m)
                    AddIssue(report, "ImportoTotaleDocumento", total, "Il totale documento non corrisponde a imponibile più imposta.", generatedProfile);
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or InvalidOperationException)
            {
                // FormatException from decimal.Parse, OverflowException, or
                // InvalidOperationException from a missing required number end this body's checks.
                // Issues already added stay in the report and the next body is still checked.
                AddIssue(report, "Formato", body, ex.Message);
            }
        }
        // Each matching document adds its own issue, so two matches give two duplicate issues,
        // both placed at this root.
        foreach (XDocument other in others ?? Enumerable.Empty<XDocument>())
            if (other.Root is not null && IsSameInvoice(root, other.Root))
                AddIssue(report, "00404", root, "Fattura duplicata.");
        return report;
    }

    /// <summary>
    /// A zero rate needs a nature and a non-zero rate, between 1 and 100, must not have one.
    /// </summary>
    private static void CheckRate(XmlValidationReport report, XElement e, string zeroRateRule, string nonZeroRateRule)
    {
        decimal rate = DecimalValue(e, "AliquotaIVA");
        string nature = Str(e, "Natura");
        // For example, a rate of 0 with a nature passes, 22 with no nature passes, and 0.5 with no
        // nature fails only the range rule.
        if (rate == 0 && nature.Length == 0) AddIssue(report, zeroRateRule, e, "Aliquota IVA zero senza natura.");
        if (rate != 0 && nature.Length > 0) AddIssue(report, nonZeroRateRule, e, "Natura indicata con aliquota IVA diversa da zero.");
        if (rate != 0 && (rate < 1 || rate > 100)) AddIssue(report, "00424", e, "Aliquota IVA fuori dall'intervallo 1-100.");
    }

    private static void Require(XmlValidationReport report, XElement? parent, XElement fallback, string parentName, string path)
    {
        XElement? e = parent;
        // A null parent, or any missing step, leaves e null through the null-conditional chain.
        // The issue is then keyed by the last path segment.
        foreach (string name in path.Split('/')) e = e?.Element(name);
        if (e is null) AddIssue(report, path.Split('/').Last(), parent ?? fallback, "Elemento obbligatorio assente: " + parentName + "/" + path);
    }

    private static bool IsSameInvoice(XElement a, XElement b)
    {
        // Two invoices count as the same when both carry this child and two of its values agree.
        // Otherwise they match when a non-empty root-level value is equal in both. A third case
        // compares a value in a's child with b's root-level value, once another of a's values
        // equals a fixed string.
        XElement? fa = a.Element(StringTable.aph(624674520));
        XElement? fb = b.Element(StringTable.aph(624674520));
        if (fa is not null && fb is not null &&
            Str(fa, StringTable.aph(624674475)) == Str(fb, StringTable.aph(624674475)) &&
            Str(fa, StringTable.aph(624588614)) == Str(fb, StringTable.aph(624588614)))
        {
            return true;
        }

        bool same = Str(a, StringTable.aph(624588594)).Length > 0
                    && Str(a, StringTable.aph(624588594)) == Str(b, StringTable.aph(624588594));
        return same
               || (Str(fa, StringTable.aph(624674475)) == StringTable.aph(624601109)
                   && Str(fa, StringTable.aph(624588614)).Length > 0
                   && Str(fa, StringTable.aph(624588614)) == Str(b, StringTable.aph(624588594)));
    }

    /// <summary>
    /// AwayFromZero sends 2.345 to 2.35 and -2.345 to -2.35, where the default banker's rounding
    /// would give 2.34.
    /// </summary>
    private static decimal RoundAmount(decimal a)
        => Math.Round(a, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// An absent element and an empty one both read as "", so the checks above treat them alike.
    /// </summary>
    private static string Str(XElement? e, string name)
        => (string?)e?.Element(name) ?? "";

    /// <summary>
    /// A missing element returns d when one is given and otherwise throws
    /// InvalidOperationException, which Validate catches per body.
    /// </summary>
    private static decimal DecimalValue(XElement p, string name,
        decimal? d = null)
    {
        XElement? e = p.Element(name);
        if (e is null)
            return d ?? throw new InvalidOperationException(StringTable.aph(624481048) + name);
        // Only a sign and a decimal point are allowed. "1,5", "1e3" and thousands separators throw
        // FormatException.
        return decimal.Parse(e.Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
    }

    static string ElementPath(XElement? element) => element is null
        ? StringTable.aph(624485471)
        : string.Join(StringTable.aph(624561250), element.AncestorsAndSelf()
            .Reverse().Select(e => e.Name.LocalName));

    private static void AddIssue(XmlValidationReport report, string rule,
        XElement node, string detail, bool error = true)
        => report.Issues.Add(new XmlIssue(rule, ElementPath(node), detail, error));

    // A zero rate needs a nature code and a non-zero rate must not carry one,
    // except for the excluded document type. A non-zero rate must lie between
    // 1 and 100.
    private static void CheckRateAndNature(XmlValidationReport report, XElement e,
        string documentType, string zeroRateRule, string nonZeroRateRule)
    {
        decimal rate = DecimalValue(e, StringTable.aph(624685499));
        string nature = Str(e, StringTable.aph(624598072));

        if (rate == 0 && nature.Length == 0)
            AddIssue(report, zeroRateRule, e, StringTable.aph(624479480));
        // The nature-with-rate rule is skipped when documentType equals this fixed value. The
        // range checks below report values under 1 and over 100 as two separate rules.
        if (rate != 0 && nature.Length > 0 && documentType != StringTable.aph(624686288))
            AddIssue(report, nonZeroRateRule, e, StringTable.aph(624479397));

        if (rate != 0 && rate < 1)
            AddIssue(report, StringTable.aph(624479340), e, StringTable.aph(624479352));
        if (rate > 100)
            AddIssue(report, StringTable.aph(624479290), e, StringTable.aph(624479247));

        // Three particular nature values raise an additional issue whatever the rate.
        if (nature == StringTable.aph(624598546) || nature == StringTable.aph(624479729) || nature == StringTable.aph(624481340))
            AddIssue(report, StringTable.aph(624479738), e, StringTable.aph(624479686));
    }

    private static void CheckTolerance(XmlValidationReport report,
        string rule, XElement e, decimal computed, decimal declared, decimal tolerance)
    {
        // The boundary is inclusive, so a difference of exactly the tolerance, such as 0.01,
        // passes.
        if (Math.Abs(computed - declared) <= tolerance) return;
        AddIssue(report, rule, e,
            StringTable.aph(624479635) + computed.ToString(StringTable.aph(624597316))
            + StringTable.aph(624479585) + declared.ToString(StringTable.aph(624597316))
            + StringTable.aph(624479609) + tolerance.ToString(StringTable.aph(624593979))
            + StringTable.aph(624603135));
    }
}
