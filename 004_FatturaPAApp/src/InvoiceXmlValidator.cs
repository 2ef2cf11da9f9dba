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
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 20_000_000,
        };
        using XmlReader reader = XmlReader.Create(path, settings);
        return XDocument.Load(reader, LoadOptions.SetLineInfo);
    }

    // Never throws: an unreadable or badly-formed file comes back as a report
    // instead of an exception.
    public static XmlValidationReport ValidateFile(string path,
        bool generatedProfile = false, DateTime? today = null)
    {
        try
        {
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

    private static bool IsSameInvoice(XElement a, XElement b)
    {
        XElement? fa = a.Element(StringTable.aph(624674520));
        XElement? fb = b.Element(StringTable.aph(624674520));
        if (fa is not null && fb is not null &&
            Str(fa, StringTable.aph(624674475)) == Str(fb, StringTable.aph(624674475)) &&
            Str(fa, StringTable.aph(624588614)) == Str(fb, StringTable.aph(624588614)))
        {
            return true;
        }

        // The value must be non-empty, so two invoices that both lack it are not taken as the
        // same.
        bool same = Str(a, StringTable.aph(624588594)).Length > 0
                    && Str(a, StringTable.aph(624588594)) == Str(b, StringTable.aph(624588594));
        // This fallback reads only a's child, so swapping the arguments can change the result.
        return same
               || (Str(fa, StringTable.aph(624674475)) == StringTable.aph(624601109)
                   && Str(fa, StringTable.aph(624588614)).Length > 0
                   && Str(fa, StringTable.aph(624588614)) == Str(b, StringTable.aph(624588594)));
    }

    /// <summary>
    /// Midpoints go away from zero: 2.345 gives 2.35 and -2.345 gives -2.35, where the default
    /// rounding would give 2.34.
    /// </summary>
    private static decimal RoundAmount(decimal a)
        => Math.Round(a, 2, MidpointRounding.AwayFromZero);

    private static string Str(XElement? e, string name)
        => (string?)e?.Element(name) ?? "";

    private static decimal DecimalValue(XElement p, string name,
        decimal? d = null)
    {
        XElement? e = p.Element(name);
        // A missing element falls back to the given default, or throws when none is given; a
        // present but empty element still goes to the parse.
        if (e is null)
            return d ?? throw new InvalidOperationException(StringTable.aph(624481048) + name);
        // Only a point counts as the decimal separator, on any machine culture; grouping
        // separators, exponents and surrounding whitespace make the parse throw.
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
        if (rate != 0 && nature.Length > 0 && documentType != StringTable.aph(624686288))
            AddIssue(report, nonZeroRateRule, e, StringTable.aph(624479397));

        // Negative rates are flagged here too, since any non-zero rate below 1 fails.
        if (rate != 0 && rate < 1)
            AddIssue(report, StringTable.aph(624479340), e, StringTable.aph(624479352));
        if (rate > 100)
            AddIssue(report, StringTable.aph(624479290), e, StringTable.aph(624479247));

        if (nature == StringTable.aph(624598546) || nature == StringTable.aph(624479729) || nature == StringTable.aph(624481340))
            AddIssue(report, StringTable.aph(624479738), e, StringTable.aph(624479686));
    }

    private static void CheckTolerance(XmlValidationReport report,
        string rule, XElement e, decimal computed, decimal declared, decimal tolerance)
    {
        // A gap equal to the tolerance passes: computed 10.01 against declared 10.00 with
        // tolerance 0.01 adds no issue.
        if (Math.Abs(computed - declared) <= tolerance) return;
        AddIssue(report, rule, e,
            StringTable.aph(624479635) + computed.ToString(StringTable.aph(624597316))
            + StringTable.aph(624479585) + declared.ToString(StringTable.aph(624597316))
            + StringTable.aph(624479609) + tolerance.ToString(StringTable.aph(624593979))
            + StringTable.aph(624603135));
    }
}
