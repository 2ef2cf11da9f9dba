/*
 * Fills the official F24 payment form for a ravvedimento draft by drawing text onto an embedded
 * PDF template and returning the saved bytes. Create first calls Validate, which rejects bad
 * amounts, years and taxpayer data with a UserActionException, then writes the same fields on
 * every template page. An 11-character fiscal code is drawn as a company with a denomination, and
 * a 16-character one as a natural person with surname, name and birth data. All drawing goes
 * through Text, which upper-cases text and shrinks it to fit its cell, and Box, which places one
 * character per cell.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using FatturaPA.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace FatturaPA.App;

/// <summary>Generazione locale del modello ufficiale F24.</summary>
public static class OfficialF24
{
    public static void Validate(RavvedimentoDraft draft)
    {
        string? fiscalError = FiscalIdentifierValidator.CodiceFiscaleError(draft.FiscalCode);
        if (fiscalError != null) throw new UserActionException(fiscalError);
        // Amounts must be between 0.01 and 10,000,000 with at most two decimals: 12.345 rounds to
        // 12.34, which differs, so it is rejected. The tax year must fall between 2000 and the
        // payment date's year.
        if (draft.Amount <= 0 || draft.Amount > 10000000 || draft.Amount != decimal.Round(draft.Amount, 2) || draft.TaxYear < 2000 || draft.TaxYear > draft.PaymentDate.Year) throw new UserActionException("Amount must be between 0.01 and 10,000,000.00, have at most two decimals, and the tax year cannot follow the payment date.");
        F24Taxpayer taxpayer = draft.Taxpayer ?? throw new UserActionException("Missing taxpayer data.");
        // The province must be exactly two uppercase letters, so a lowercase "mi" fails this
        // check.
        if (string.IsNullOrWhiteSpace(taxpayer.City) || !Regex.IsMatch(taxpayer.Province, "^[A-Z]{2}$") || string.IsNullOrWhiteSpace(taxpayer.Address)) throw new UserActionException("Enter the taxpayer's fiscal residence: address, municipality and provincial sign. Without it, the F24 form cannot be printed.");
        if (draft.FiscalCode.Length == 11 && string.IsNullOrWhiteSpace(taxpayer.Denomination)) throw new UserActionException("For a company F24, the taxpayer's corporate name is required together with the state-office municipality and provincial sign.");
        if (draft.FiscalCode.Length == 16 && (string.IsNullOrWhiteSpace(taxpayer.Surname) || string.IsNullOrWhiteSpace(taxpayer.Name) || !taxpayer.BirthDate.HasValue || taxpayer.BirthDate.Value.Date > DateTime.Today || taxpayer.Sex is not ("M" or "F") || string.IsNullOrWhiteSpace(taxpayer.BirthCity) || !Regex.IsMatch(taxpayer.BirthProvince, "^[A-Z]{2}$"))) throw new UserActionException("For a natural person, surname, first name, birth date, sex, birth municipality and birth provincial sign are required.");
    }

    public static byte[] Create(RavvedimentoDraft draft)
    {
        Validate(draft);
        // A font resolver is installed only if none is set, so an existing global resolver stays
        // in place.
        PdfSharp.Fonts.GlobalFontSettings.FontResolver ??= new InstalledFontResolver();
        F24Taxpayer taxpayer = draft.Taxpayer!;
        using Stream source = typeof(OfficialF24).Assembly.GetManifestResourceStream("FatturaPA.App.modello_F24.pdf") ?? throw new InvalidOperationException("Official PDF template missing from the build.");
        using PdfDocument document = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
        foreach (PdfPage page in document.Pages)
        using (XGraphics g = XGraphics.FromPdfPage(page))
        {
            // Coordinates are PDF points measured from the page's top-left corner, and each cell's
            // position and size is fixed to the template layout.
            Text(g, "6523", 25, 7, 550, 10, true);
            Box(g, draft.FiscalCode, 113.443, 105.609, 14.4, 14.4);
            Text(g, draft.FiscalCode.Length == 11 ? taxpayer.Denomination : taxpayer.Surname!, 113.434, 129.609, 295.2, 14.5);
            if (draft.FiscalCode.Length == 16)
            {
                Text(g, taxpayer.Name!, 415.842, 129.609, 151.192, 14.5);
                // The birth date is written as eight digits: 5 March 1980 becomes "05031980", one
                // digit per 14.4-point step, in 8.4-point-high cells.
                Box(g, taxpayer.BirthDate!.Value.ToString("ddMMyyyy"), 113.434, 159.609, 14.4, 8.4);
                Text(g, taxpayer.Sex!, 243.072, 153.609, 14.4, 14.4, true);
                Text(g, taxpayer.BirthCity!, 271.842, 153.609, 258.27, 14.4);
                Box(g, taxpayer.BirthProvince!, 538.034, 153.609, 14.4, 14.4);
            }
            Text(g, taxpayer.City!, 113.434, 177.609, 208.8, 14.4);
            Box(g, taxpayer.Province!, 329.434, 177.609, 14.4, 14.4);
            Text(g, taxpayer.Address!, 365.434, 177.609, 201.6, 14.4);
            if (taxpayer.NonCalendarYear) Text(g, "x", 552.626, 108.009, 14.4, 12, true);
            Text(g, "RAVVEDIMENTO", 156, 240.6, 58, 12, true);
            Text(g, draft.TaxYear.ToString(), 272, 240.6, 43, 12, true);
            // The same amount is drawn in four places: at rows 240.6 and 312.6 in the 322–384.5
            // column, and at rows 312.6 and 708.6 in the 495–557.3 column.
            AmountParts(322, 384.5, 240.6);
            AmountParts(322, 384.5, 312.6);
            Text(g, "SI", 487, 312.6, 14, 12, true);
            AmountParts(495, 557.3, 312.6);
            AmountParts(495, 557.3, 708.6);
            void AmountParts(double left, double right, double y)
            {
                // Invariant culture guarantees a '.' separator, so the split yields two parts. For
                // example, 1234.5 becomes "1234.50": "1234" is right-aligned to end one point
                // before right, and "50" goes in a 13-point cell starting two points after right.
                string[] parts = draft.Amount.ToString("0.00", CultureInfo.InvariantCulture).Split('.');
                g.DrawString(parts[0], new XFont("Courier New", 9), XBrushes.Black, new XRect(left, y, right - left - 1, 12), XStringFormats.CenterRight);
                Text(g, parts[1], right + 2, y, 13, 12, true);
            }
        }
        using MemoryStream output = new();
        // Passing false keeps the MemoryStream open so that ToArray can read it.
        document.Save(output, false);
        return output.ToArray();
    }

    private static void Text(XGraphics g, string value, double x, double y, double width, double height = 12, bool centered = false)
    {
        // Line breaks become spaces so each field stays on one line, and all text is upper-cased.
        value = value.Replace('\r', ' ').Replace('\n', ' ').ToUpperInvariant();
        double size = 9;
        while (size > 6.5 && g.MeasureString(value, new XFont("Courier New", size)).Width > width - 3) size -= .25;
        XFont font = new("Courier New", size);
        // Text that is still too wide at 6.5 points is rejected rather than drawn past its cell.
        if (g.MeasureString(value, font).Width > width - 3) throw new UserActionException("One of the text fields is too long for the official F24 form.");
        g.DrawString(value, font, XBrushes.Black, new XRect(x + 1, y, width - 2, height), centered ? XStringFormats.Center : XStringFormats.CenterLeft);
    }

    private static void Box(XGraphics g, string value, double x, double y, double step = 14.4, double height = 14.4)
    {
        // Each character is centred in its own cell of width step, starting at x, x+step and so
        // on. A 16-character code therefore spans 16 × 14.4 = 230.4 points.
        for (int i = 0; i < value.Length; i++) Text(g, value[i].ToString(), x + i * step, y, step, height, true);
    }
}
