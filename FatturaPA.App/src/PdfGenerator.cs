/*
 * Renders a FatturaData invoice as an A4 PDF with PDFsharp and saves it to the given path.
 * Generate first runs the rule validators, then draws the sections from top to bottom in a fixed
 * order: optional notices, issuer and recipient, payment terms, references, the item table, the
 * VAT and withholding summary, and the totals. The local functions share the current page, its
 * XGraphics and the vertical cursor y. NewPage resets these three, Need calls NewPage when the
 * content would pass the bottom limit of 790 points, and WrapText and WrapLines break text by its
 * measured width. InstalledFontResolver supplies the font bytes, because every typeface request is
 * reduced to a style face and looked up in the font folders.
 */
using FatturaPA.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FatturaPA.App;

/// <summary>
/// Genera un PDF della fattura tramite PDFsharp.
/// </summary>
public static class PdfGenerator
{
    /// <summary>
    /// Every validator is called before the output directory is created or any page is drawn. If
    /// one of them stops the call, no file and no directory have been produced yet.
    /// </summary>
    public static void Generate(FatturaData f, string pdfPath)
    {
        // The validators run in this fixed sequence and their return values are not read here. Two
        // of them take a literal flag (true for delivery references, false for invoiced advances)
        // that changes how they check.
        ForeignIntegration.Validate(f, null);
        f.ValidateAdjustments();
        VatPaymentRules.Validate(f);
        DocumentReferenceRules.Validate(f);
        DeliveryReferenceRules.Validate(f, true);
        InvoicedAdvanceRules.Validate(f, false);
        InvoiceFiscalRules.Validate(f);
        InvoiceCharges.Validate(f);
        InstallmentPlan.Validate(f);

        // The path is resolved to a full path first, so a bare file name still yields its parent
        // in the current directory. CreateDirectory creates any missing levels and leaves existing
        // ones as they are.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(pdfPath)));
        using PdfDocument doc = new();
        doc.Info.Creator = Pdf.Generatore;
        // The first matching case wins: an internal reverse charge (its adjustment label, else the
        // self-invoice label), then a foreign correction, then a foreign variation (a negative
        // Sign picks the temporal-variation label), then any other foreign integration, then TD04,
        // then TD08, and finally the plain invoice label.
        string invoiceLabel = f.InternalReverseCharge is not null
            ? f.InternalReverseCharge.Adjustment?.Label ?? Ui.Autofattura
            : f.ForeignIntegration?.Correction is { } foreignCorrection ? foreignCorrection.Label
            : f.ForeignIntegration?.Variation is { } foreignVariation
                ? foreignVariation.Sign < 0 ? Ui.NotaVariazioneTemporale : Ui.NotaVariazioneFinanziaria
            : f.ForeignIntegration is not null ? Ui.FatturaParziale
            : f.Documento.TipoDocumento is Tipi.TD04 ? Ui.NotaCredito : f.Documento.TipoDocumento is Tipi.TD08 ? Ui.NotaCreditoFinanziaria : Ui.Fattura;
        // The same label is reused as the page title in NewPage.
        doc.Info.Title = $"{invoiceLabel} {f.Documento.Numero}";

        // The compound assignment installs the resolver only if none is registered yet. The
        // setting is global to the process, so later calls reuse whichever resolver was set first.
        PdfSharp.Fonts.GlobalFontSettings.FontResolver ??= new InstalledFontResolver();
        XFont font = new("Arial", 9);
        XFont boldFont = new("Arial", 9, XFontStyleEx.Bold);
        XFont titleFont = new("Arial", 13, XFontStyleEx.Bold);
        // Every number in the document is formatted with this culture through Money, Quantity or
        // an explicit ToString.
        CultureInfo culture = CultureInfo.GetCultureInfo(Pdf.Localizzazione); // tipo fisso, fuori dalle impostazioni internazionali
        // page, gfx and y stay null or zero until the first NewPage. Any drawing or measuring
        // before that call would dereference a null gfx.
        PdfPage? page = null;
        XGraphics? gfx = null;
        // y is the text baseline in points from the top of the page. Each helper advances it after
        // drawing.
        double y = 0;

        // Larghezze tabella in punti (cumulative), per posizionare i testi.
        double[] columnX = { 40, 62, 282, 326, 355, 425, 480, 555 };

        // Disposes the previous graphics before it adds a page, so only one page is open for
        // drawing at a time. It resets y to 40, draws the title, the date and currency line and
        // the footer at y = 815, and shows any related invoice. The cursor ends at 86, or at 108
        // when a related invoice is shown.
        void NewPage()
        {
            gfx?.Dispose();
            page = doc.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            gfx = XGraphics.FromPdfPage(page);
            y = 40;
            // The type code is appended unless the label already ends with the separator plus that
            // code, or unless an internal reverse-charge adjustment label is in use. This keeps a
            // label such as one for a correction from showing the code twice.
            string typeDisplay = f.InternalReverseCharge?.Adjustment is not null
                || invoiceLabel.EndsWith(Pdf.Separatore + f.Documento.TipoDocumento, StringComparison.Ordinal) ? string.Empty : $"{Pdf.Separatore}{f.Documento.TipoDocumento}";
            gfx.DrawString($"{invoiceLabel}{typeDisplay} {Ui.N}{f.Documento.Numero}", titleFont, XBrushes.Black,
                new XPoint(40, y));
            y += 20;
            gfx.DrawString($"{Ui.DelF}{f.Documento.Data:dd/MM/yyyy}    {f.Documento.Divisa}", font,
                XBrushes.Black, new XPoint(40, y));
            gfx.DrawString(Pdf.Generatore, font, XBrushes.Gray, new XPoint(40, 815));
            // doc.PageCount is read after AddPage, so the first page shows 1 and each new page
            // shows its own number.
            gfx.DrawString($"{Ui.Pagina}{doc.PageCount}", font, XBrushes.Gray, new XPoint(490, 815));
            y += 26;
            if (f.RelatedInvoice is { } related)
            {
                gfx.DrawString($"{Ui.NotaCreditoPer}{related.Number}{Ui.Del}{related.Date:dd/MM/yyyy}", font, XBrushes.Black,
                    new XPoint(40, y));
                y += 22;
            }
        }

        // The 790 limit leaves space above the footer at 815. For example, with y = 780, Need(14)
        // gives 794 > 790 and starts a new page, while Need(10) does not.
        void Need(double needed) { if (y + needed > 790) NewPage(); }

        // The finally block disposes the graphics if drawing or saving throws. On success gfx is
        // already null by then, so nothing is disposed twice.
        try
        {
            NewPage();

            // The internal reverse charge notices come before the foreign integration notices. If
            // both are present, both blocks print, each followed by 10 points of space.
            if (f.InternalReverseCharge is { } ire)
            {
                WrapText($"{Ui.AutofatturaPer}{ire.Issuer.Denominazione}", boldFont);
                foreach (string note in ire.Notes()) { WrapText(note); }
                y += 10;
            }
            if (f.ForeignIntegration is { } fxi)
            {
                WrapText($"{Ui.ComputoPer}{fxi.Issuer.Denominazione}", boldFont);
                WrapText(fxi.Declaration);
                WrapText($"{Ui.FxRiferimento}{fxi.OriginalNumber} {Ui.FxDel}{fxi.OriginalDate:dd/MM/yyyy} · {Ui.FxRicezione}{fxi.ReceivedAt:dd/MM/yyyy} · {Ui.FxOperazione}{fxi.OperationAt:dd/MM/yyyy} (fuso Europe/Rome)");
                WrapText($"{Ui.ScadenzaCalcolata}{fxi.DueDate(f):dd/MM/yyyy} · {Ui.CambiGiorniPrecedenti}");
                y += 10;
            }
            // Converted lines are matched to f.Linee by index. Line i of the conversion is printed
            // next to the net amount of invoice line i, so the two lists must share their order
            // and f.Linee must be at least as long.
            if (f.ForeignIntegration?.CurrencyConversion is { } fx)
            {
                WrapText(Ui.ImportiConvertiti, boldFont);
                foreach (string note in fx.Notes(f)) { WrapText(note); }
                for (int i = 0; i < fx.Lines.Count; i++)
                {
                    ForeignCurrencyLine line = fx.Lines[i];
                    WrapText($"{Ui.Riga} {i + 1}: {Quantity(line.Quantity)} x {Quantity(line.UnitPrice)} {f.ForeignIntegration.SourceCurrency} {Ui.Arr} {Quantity(line.OriginalNet)} {f.ForeignIntegration.SourceCurrency} {Ui.Obl} {Money(f.Linee[i].NetAmount)} {Divise.Default}");
                }
                y += 10;
            }
            // A correction takes precedence over a variation, so only one of the two note blocks
            // is ever printed.
            if (f.ForeignIntegration?.Correction is { } corrected)
            {
                foreach (string note in corrected.Notes())
                {
                    WrapText(note);
                }
                y += 10;
            }
            else if (f.ForeignIntegration?.Variation is { } variation)
            {
                foreach (string note in variation.Notes(f.ForeignIntegration.SourceCurrency))
                {
                    WrapText(note);
                }
                // The per-line before and after amounts are listed only when the source currency
                // is the default one. Both sides are labelled EUR, and the lines are again matched
                // to f.Linee by index.
                if (f.ForeignIntegration.SourceCurrency == Divise.Default)
                {
                    for (int i = 0; i < variation.OriginalLines.Count; i++)
                    {
                        WrapText(
                            $"{Ui.DaprimaRiga} {i + 1}: {variation.OriginalLines[i].OriginalNet:0.00######} EUR {Ui.Arr} {Money(f.Linee[i].NetAmount)} EUR");
                    }
                }
                y += 10;
            }
            // The issuer block prints the name, address and tax identifiers unconditionally.
            // Email, PEC, IBAN and destination code are skipped when they are null or whitespace.
            WrapText(Ui.Emittente, boldFont);
            WrapText(f.Cedente.Denominazione);
            WrapText($"{f.Cedente.Indirizzo}{Ui.Virg}{f.Cedente.CAP}{Ui.Sep}{f.Cedente.Comune}{Ui.SpProv}{f.Cedente.Provincia}{Ui.Virg2}{f.Cedente.Nazione}");
            WrapText($"{Ui.P} {f.Cedente.PartitaIva}{Ui.Spazio}{Ui.CF} {f.Cedente.CodiceFiscale}");
            if (!string.IsNullOrWhiteSpace(f.Cedente.Email))
            {
                WrapText($"{Ui.Email}{f.Cedente.Email}");
            }
            if (!string.IsNullOrWhiteSpace(f.Cedente.Pec))
            {
                WrapText($"{Ui.Pec}{f.Cedente.Pec}");
            }
            if (!string.IsNullOrWhiteSpace(f.Cedente.Iban))
            {
                WrapText($"{Ui.Iban} {f.Cedente.Iban}");
            }
            if (!string.IsNullOrWhiteSpace(f.Cedente.CodiceDestinatario))
            {
                WrapText($"{Ui.Sdi}{f.Cedente.CodiceDestinatario}");
            }
            y += 12;

            WrapText(Ui.Destinatario, boldFont);
            // For a public administration the destination code is printed in bold before the name.
            // Because it is then non-blank, it also appears again in the destination-code line
            // further down.
            if (f.Cessionario.IsPublicAdministration)
            {
                WrapText($"{Ui.CuUfficio}{f.Cessionario.CodiceDestinatario}", boldFont);
            }
            WrapText(f.Cessionario.DisplayName);
            WrapText($"{f.Cessionario.Indirizzo}{Ui.Virg}{f.Cessionario.CAP}{Ui.Sep}{f.Cessionario.Comune}{Ui.SpProv}{f.Cessionario.Provincia}{Ui.Virg2}{f.Cessionario.Nazione}");
            if (!string.IsNullOrWhiteSpace(f.Cessionario.EffectiveCodiceFiscale))
            {
                WrapText($"{Ui.Cf}{f.Cessionario.EffectiveCodiceFiscale}");
            }
            if (!string.IsNullOrWhiteSpace(f.Cessionario.PartitaIva))
            {
                WrapText($"{Ui.Iva}{f.Cessionario.PartitaIva}");
            }
            if (!string.IsNullOrWhiteSpace(f.Cessionario.Pec))
            {
                WrapText($"{Ui.Pec}{f.Cessionario.Pec}");
            }
            if (!string.IsNullOrWhiteSpace(f.Cessionario.Iban))
            {
                WrapText($"{Ui.Iban} {f.Cessionario.Iban}");
            }
            if (!string.IsNullOrWhiteSpace(f.Cessionario.CodiceDestinatario))
            {
                WrapText($"{Ui.Sdi}{f.Cessionario.CodiceDestinatario}");
            }
            y += 12;

            // `?.Count > 0` on a null list yields false. The flag is therefore true only when
            // there is at least one work allocation and at least one withholding or contribution,
            // and it switches several later sections to their recovery form.
            bool advanceRecovery = f.WorkAllocations?.Count > 0
                && (f.Withholdings.Count > 0 || f.Contributions.Count > 0);
            // When the flag is false, the deduction note depends only on whether any work
            // allocations exist. The base deduction note then always follows it.
            if (f.InvoicedAdvances.Count > 0)
            {
                WrapText(Ui.ScorpAnticipo, boldFont);
                WrapText($"{Ui.ImponibileScorp}{Money(f.AdvancesNet)} {Ui.IvaScorp}{Money(f.AdvancesTax)} {Ui.Obl} {Divise.Default}");
                if (advanceRecovery)
                {
                    WrapText(Ui.RecuperoStraordinario);
                }
                else
                {
                    WrapText(f.WorkAllocations?.Count > 0
                        ? Ui.DetrazioneSignificativa
                        : Ui.DetrazioneSeInferiore);
                    WrapText(Ui.DetrazioneBase);
                }
            }
            // Payment terms are shown only for an ordinary invoice. A foreign integration or an
            // internal reverse charge replaces them with the notices at the bottom.
            if (f.ForeignIntegration is null && f.InternalReverseCharge is null)
            {
                WrapText($"{Ui.Modalita}{PaymentHelpers.Describe(f.ModalitaPagamento)}");
                string paymentConditions = PaymentHelpers.NormalizeConditions(f.CondizioniPagamento);
                // The normalized conditions string is compared with the constants. Any value other
                // than installments or advance gets the lump-sum label.
                WrapText($"{paymentConditions}{Ui.Spazio}{(paymentConditions == CondizioniPagamento.Installments ? Ui.PagamentoRateale : paymentConditions == CondizioniPagamento.Advance ? Ui.PagamentoAcconto : Ui.Rimessa)}");
                if (paymentConditions == CondizioniPagamento.Advance)
                {
                    // When the conditions are advance, AdvanceAmount must have a value, and the
                    // balance is NetPayable minus that advance. For example, 1000 payable with a
                    // 300 advance prints 300 and then 700.
                    WrapText($"{Ui.Acconto}{Money(f.AdvanceAmount!.Value)}{Ui.AVista}", boldFont);
                    WrapText($"{Ui.Saldo}{Money(f.NetPayable - f.AdvanceAmount.Value)}{Ui.AVista}", boldFont);
                    WrapText(Ui.NotaAcconto);
                }
                if (paymentConditions == CondizioniPagamento.Installments)
                {
                    WrapText(Ui.Rate, boldFont);
                    // Installments are numbered from 1 in list order, not sorted by due date.
                    for (int i = 0; i < f.Installments.Count; i++)
                    {
                        PaymentInstallment installment = f.Installments[i];
                        WrapText($"{Ui.Rata} {i + 1}{Ui.Al} {installment.DueDate:dd/MM/yyyy}{Ui.Spazio}{Money(installment.Amount)}{Ui.Di}");
                    }
                }
            }
            y += 14;

            // References take a compact form when the advance recovery flag is set, or when an
            // allocation note exists together with contributions or withholdings. In that form the
            // ID, date, project (only if it differs from the ID) and line numbers share one bold
            // line.
            foreach (InvoiceDocumentReference reference in f.DocumentReferences)
            {
                if (advanceRecovery || (f.AllocationNote is not null && (f.Contributions.Count > 0 || f.Withholdings.Count > 0)))
                {
                    // Single requires exactly one entry in Kinds whose tipo equals the reference
                    // kind. It throws InvalidOperationException when there are none or several.
                    WrapText($"{DocumentReferenceRules.Kinds.Single(k => k.tipo == reference.Kind).descrizione}{Ui.N}{reference.Id}{(reference.Date is { } date ? $"{Ui.Del}{date:dd/MM/yyyy}" : string.Empty)}"
                        + (reference.Project.Length > 0 && reference.Project != reference.Id ? $"{Ui.ProgettoScorp}{reference.Project}" : string.Empty)
                        + (reference.LineNumbers.Count > 0 ? $"{Ui.LineaPerLinea}{string.Join(Ui.Virgola, reference.LineNumbers)}" : string.Empty),
                        boldFont);
                    if (reference.Cig.Length > 0 || reference.Cup.Length > 0)
                    {
                        WrapText(string.Join(Ui.TrattoVert, new[]
                        {
                            reference.Cig.Length > 0 ? $"{Ui.Cig}{reference.Cig}" : string.Empty,
                            reference.Cup.Length > 0 ? $"{Ui.Cup}{reference.Cup}" : string.Empty
                        }.Where(r => r.Length > 0)));
                    }
                    if (reference.Item.Length > 0)
                    {
                        WrapText($"{Ui.ComIvzScorp}{reference.Item}");
                    }
                    // continue skips the long form below, which puts project and line numbers on
                    // separate lines.
                    continue;
                }
                string kind = DocumentReferenceRules.Kinds.Single(k => k.tipo == reference.Kind).descrizione;
                WrapText($"{kind}{Ui.N}{reference.Id}{(reference.Date is { } reDate ? $"{Ui.Del}{reDate:dd/MM/yyyy}" : string.Empty)}", boldFont);
                if (reference.Cig.Length > 0 || reference.Cup.Length > 0)
                {
                    WrapText(string.Join(Ui.TrattoVert, new[]
                    {
                        reference.Cig.Length > 0 ? $"{Ui.Cig}{reference.Cig}" : string.Empty,
                        reference.Cup.Length > 0 ? $"{Ui.Cup}{reference.Cup}" : string.Empty
                    }.Where(r => r.Length > 0)));
                }
                if (reference.Item.Length > 0) { WrapText($"{Ui.ComIvzScorp}{reference.Item}"); }
                if (reference.Project.Length > 0) { WrapText($"{Ui.EdilizioScorp}{reference.Project}"); }
                if (reference.LineNumbers.Count > 0) { WrapText($"{Ui.Righe}{string.Join(Ui.Virgola, reference.LineNumbers)}"); }
            }
            // Allocations are grouped by SAL number, and the first allocation of each group
            // supplies the date and the phase. For example, two allocations for SAL 3 with nets
            // 100 and 50 print as one line over 150.
            if (advanceRecovery)
            {
                foreach (var sal in f.WorkAllocations!.GroupBy(a => a.SalNumber))
                {
                    WorkAllocation first = sal.First();
                    WrapText($"{Ui.Sal}{first.SalNumber}{Ui.Del}{first.SalDate:dd/MM/yyyy}{Ui.PhaseSal}{first.Phase}{Ui.SuImponibileDi}{Money(sal.Sum(a => a.Net))}{Ui.Detratti}", boldFont);
                }
            }
            else
            {
                foreach (string note in WorkProgressLedger.Notes(f))
                {
                    WrapText(note, boldFont);
                }
            }
            foreach (string note in AllocationNoteLedger.PdfNotes(f))
            {
                WrapText(note, boldFont);
            }
            // The phase list is left out in recovery mode, because the per-SAL lines above already
            // show each phase.
            if (f.WorkProgressPhases.Count > 0 && !advanceRecovery)
            {
                WrapText($"{Ui.Fasi}{string.Join(Ui.Virgola, f.WorkProgressPhases)}", boldFont);
            }
            foreach (DeliveryNoteReference dn in f.DeliveryNotes)
            {
                // A delivery note without line numbers prints the "all lines" wording instead of a
                // list.
                WrapText($"{Ui.DDT}{dn.Number}{Ui.Del}{dn.Date:dd/MM/yyyy}{(dn.LineNumbers.Count > 0 ? $"{Ui.Righe}{string.Join(Ui.Virgola, dn.LineNumbers)}" : Ui.Tutte)}");
            }

            // TD24 uses the first day of the document month, plus one month, plus 14 days, which
            // is the 15th of the following month. From December this rolls into the next year.
            if (f.Documento.TipoDocumento is Tipi.TD24)
            {
                WrapText($"{Ui.AlSaldoScorp}{f.Documento.Data:dd/MM/yyyy}{Ui.Del}{new DateTime(f.Documento.Data.Year, f.Documento.Data.Month, 1).AddMonths(1).AddDays(14):dd/MM/yyyy} (fuso Europe/Rome)");
            }
            // The first table header is drawn here. The same local function is called again
            // whenever the items continue on a new page.
            NewItemsHeader();

            // Voci su più pagine: intestazione colonne e numerazione ripetute, niente riga spezzata a metà.
            void NewItemsHeader()
            {
                Need(28);
                gfx.DrawRectangle(XBrushes.LightGray, 40, y - 11, 515, 20);
                string[] headers = { Ui.Riga, Ui.Dettaglio, Ui.U, Ui.UM, Ui.Prezzo, Ui.Aliquota, Ui.Importo };
                for (int i = 0; i < headers.Length; i++)
                {
                    gfx.DrawString(headers[i], boldFont, XBrushes.Black, new XPoint(columnX[i] + 2, y + 2));
                }
                y += 24;
            }

            // The usable width is the column width minus 6. Text that is too wide gets a smaller,
            // non-bold font in proportion, with 5 points as the minimum. For example, the 29-point
            // column gives 23 usable points, and text measuring 46 at size 9 would need 4.5
            // points, so it is drawn at 5.
            void ItemCell(string text, int columnIndex, bool alignRight = false)
            {
                XFont cellFont = font;
                double cellWidth = columnX[columnIndex + 1] - columnX[columnIndex] - 6;
                if (gfx.MeasureString(text, cellFont).Width > cellWidth)
                {
                    cellFont = new XFont("Arial", Math.Max(5, 9 * cellWidth / gfx.MeasureString(text, cellFont).Width));
                }
                gfx.DrawString(text, cellFont, XBrushes.Black,
                    new XRect(columnX[columnIndex] + 2, y - 10, cellWidth, 14),
                    alignRight ? XStringFormats.TopRight : XStringFormats.TopLeft);
            }

            // Prints at least two and at most eight decimals. For example, 1.5 shows two decimals
            // and 0.123456789 is rounded to eight, with the separator taken from the fixed
            // culture.
            string Quantity(decimal value) => value.ToString("0.00######", culture);

            // Counts the items actually drawn, independent of their Numero, so the row shading
            // alternates even when the numbering has gaps.
            int lineNumber = 0;
            foreach (Linea riga in f.EffectiveLines().OrderBy(l => l.Numero))
            {
                // The description adds each price adjustment, labelled as a discount or a markup
                // percentage, then the withholding marker, then the VAT nature and the external
                // reference when they are not blank.
                string description = riga.Descrizione +
                    (riga.Adjustments.Count > 0 ? $"{Ui.Sep}" + string.Join(Ui.CapoPunto, riga.Adjustments.Select(a => a.Type == PriceAdjustmentSign.Discount ? $"{Ui.Sgr}{Money(a.Value)}{Ui.Percent}" : $"{Ui.Mag}{Money(a.Value)}{Ui.Percent}")) : string.Empty) +
                    (riga.Withholding ? Ui.SpSogg : string.Empty);
                if (!string.IsNullOrWhiteSpace(riga.Natura)) { description += $"{Ui.AEsenteIva}{riga.Natura}{Ui.F}"; }
                if (!string.IsNullOrWhiteSpace(riga.Riferimento)) { description += $"{Ui.Cfr}{riga.Riferimento}"; }

                // The width is 220 − 8 = 212 points, which leaves a small margin inside the
                // 220-point description column.
                List<string> descriptionLines = WrapLines(description, columnX[2] - columnX[1] - 8, font);
                const double rowHeight = 14;
                // An item is moved whole to a new page when it does not fit in what remains of the
                // page. The estimate is capped at 150 points, so an item of 11 or more wrapped
                // lines (11 × 14 + 8 = 162) can still split; the per-line check below handles
                // that. For example, at y = 740 with 4 lines, 740 + 64 = 804 > 790.
                if (y + Math.Min(descriptionLines.Count * rowHeight + 8, 150) > 790)
                {
                    NewPage(); // la voce non trova posto nella coda della pagina: va intera su quella nuova
                    NewItemsHeader();
                }
                for (int i = 0; i < descriptionLines.Count; i++)
                {
                    if (y + rowHeight > 790) { NewPage(); NewItemsHeader(); }
                    // Even-numbered items are shaded one wrapped line at a time, so a shaded item
                    // keeps its band across all of its lines.
                    if (lineNumber % 2 == 0) { gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(244, 247, 250)), 40, y - 11, 515, rowHeight); }
                    ItemCell(descriptionLines[i], 1);
                    // The number, quantity, unit, price, rate and amount are drawn only beside the
                    // first wrapped line of the description.
                    if (i == 0)
                    {
                        ItemCell(riga.Numero.ToString(culture), 0);
                        ItemCell(riga.Quantita.ToString("0.00######", culture), 2, alignRight: true);
                        ItemCell(riga.UnitaMisura ?? string.Empty, 3);
                        ItemCell(riga.PrezzoUnitario.ToString("0.00##", culture), 4, alignRight: true);
                        ItemCell(riga.AliquotaIva.ToString("0.00", culture) + Ui.Percent, 5, alignRight: true);
                        ItemCell(Money(riga.NetAmount), 6, alignRight: true);
                    }
                    y += rowHeight;
                }
                y += 6;
                lineNumber++;
            }
            y += 14;

            // Reserves 60 points so that the summary heading does not end up alone at the foot of
            // a page.
            Need(60);
            WrapText(Ui.Corpo, boldFont);
            foreach (VatSummary vat in f.VatSummaries(true))
            {
                WrapText($"{vat.Rate:0.00}{Ui.Percent}{Ui.SpzNat}{vat.Nature}{Ui.SpzImp}{Money(vat.Net)}{Ui.SpzOss}{Money(vat.Tax)}");
            }
            foreach (PensionContribution contribution in f.Contributions)
            {
                WrapText($"{Ui.ContrScalItaliaViva}{contribution.Type}{Ui.Spaziatrattino}{contribution.Rate:0.00}{Ui.SpzImp}{Money(contribution.Base(f))}{Ui.SpzOss}{Money(contribution.Amount(f))}{Ui.DiIvaVir}{contribution.VatRate:0.00}{Ui.SpzNat}{contribution.Nature}{(contribution.SubjectToWithholding ? Ui.SoggRit : string.Empty)}");
            }
            foreach (Withholding withholding in f.Withholdings)
            {
                // The taxable base is derived from the withholding amount as Amount × 100 / Rate.
                // For example, 200 at 20 gives 1000. Rate must not be zero, because decimal
                // division by zero throws DivideByZeroException.
                WrapText($"{Ui.Ritenuta}{withholding.Type}{Ui.Imponibile} {withholding.Reason}{Ui.Spaziatrattino}{withholding.Rate:0.00}{Ui.SpzImp}{Money(withholding.Amount(f) * 100 / withholding.Rate)}{Ui.SpzOss}{Money(withholding.Amount(f))}{Ui.AVista}", boldFont);
            }
            if (f.InvoicedAdvances.Count > 0 && f.Withholdings.Count > 0)
            {
                // Totals the withholdings recovered across all invoiced advances into a single
                // line.
                WrapText(Ui.RecuperoSul + Money(f.InvoicedAdvances.SelectMany(advance => advance.Withholdings).Sum(withholding => withholding.Amount)) + Ui.CheEsclusoDal);
            }
            foreach (InvoicedAdvance advance in f.InvoicedAdvances)
            {
                WrapText($"{Ui.PagAnticRif}{advance.Number}{Ui.Del}{advance.Date:dd/MM/yyyy}{Ui.EsclusoImponibile}{Money(advance.Net)} {f.Documento.Divisa}" + (advance.IsPartial ? $"{Ui.SuTotale}{Money(advance.OriginalNet)} {f.Documento.Divisa}" : Ui.Spazio), boldFont);
            }
            foreach (string note in f.FiscalDeclarations())
            {
                WrapText(note);
            }
            if (f.HasStamp)
            {
                WrapText($"{Ui.Bollo}{Money(f.StampCharged)} {Ui.EA}", boldFont);
            }
            y += 12;

            // A credit counts when its WorkSource is true or, if WorkSource is null, when it has
            // work entries. The `??` falls back to false when there is no allocation note or no
            // credits.
            bool creditPensions = f.AllocationNote?.Credits?
                .Where(credit => credit.WorkSource ?? credit.Work.Count > 0)
                .SelectMany(credit => credit.Advances)
                .Any(advance => advance.Pensions.Any(pension => pension.ExceedsLimit)) ?? false;
            // The net pension line prints when any limit-exceeding pension comes from qualifying
            // credits, from invoiced advances, or from the allocation note's own advances under
            // the same work test.
            if (creditPensions
                || f.InvoicedAdvances.Any(advance => advance.Pensions.Any(pension => pension.ExceedsLimit))
                || f.AllocationNote is { } allocationNote
                    && (allocationNote.WorkSource ?? allocationNote.Work.Count > 0)
                    && allocationNote.Advances.Any(advance => advance.Pensions.Any(pension => pension.ExceedsLimit)))
            {
                WrapText($"{Ui.PrevidenzaNetta}{Money(ProfessionalWorkRules.NetPension(f))} {Divise.Default}", boldFont);
            }

            // Any of these conditions means the amount to pay can differ from the invoice total.
            // The flag adds 26 points to the space reserved below, and it enables the final
            // payable line.
            bool netPayableDiffers = f.AllocationNote?.Credits is not null || f.InvoicedAdvances.Count > 0 || f.DocumentAdjustments.Count > 0
                || f.Linee.Any(l => l.Withholding || l.Pension) || f.EffectiveRounding != 0 || f.Withholdings.Count > 0 || f.Contributions.Count > 0 || f.HasStamp || f.IsSmallBusinessExempt
                || f.VatPayment.Code != VatPaymentCode.Deferred;

            // Reserves the whole totals block in one step, 70 points plus 14 for split payment
            // plus 26 for the payable line. This keeps the block from splitting, since Need starts
            // a new page when the block does not fit.
            Need(70 + (f.VatPayment.Code == VatPaymentCode.Split ? 14 : 0) + (netPayableDiffers ? 26 : 0));
            WrapText($"{Ui.Imponibile} {Money(f.TotaleImponibile)} {f.Documento.Divisa}", boldFont);
            WrapText($"{Ui.Iva} {Money(f.TotaleIva)} {f.Documento.Divisa}", boldFont);
            if (f.VatPayment.Code == VatPaymentCode.Split)
            {
                WrapText($"{Ui.SplitImposta}{Money(f.SplitVat)} {f.Documento.Divisa}", boldFont);
            }
            if (f.EffectiveRounding != 0)
            {
                WrapText($"{Ui.ArR}{Money(f.EffectiveRounding)} {f.Documento.Divisa}", boldFont);
            }
            y += 8;
            // The grey band is drawn before the total so that the text lies on top of it. Its top
            // sits 12 points above the baseline of the title-size line.
            gfx!.DrawRectangle(XBrushes.LightGray, 40, y - 12, 515, 28);
            WrapText($"{Ui.TotaleFattura}{Money(f.Totale)} {f.Documento.Divisa}", titleFont);
            // Only one closing notice is printed: the internal reverse charge first, then the
            // foreign integration, and otherwise the net payable amount when it can differ.
            if (f.InternalReverseCharge is not null)
            {
                y += 12;
                WrapText($"{Ui.IvaCaricoCli}{Money(f.TotaleIva)}{Ui.Cfr2}", boldFont);
                WrapText(Ui.SenzaIvaens);
            }
            else if (f.ForeignIntegration is not null)
            {
                y += 12;
                WrapText((f.ForeignIntegration.Variation is null ? Ui.SenzaIvaArt72 : Ui.ImportiIvaArt72) + Money(f.TotaleIva) + Ui.Cfr2, boldFont);
                WrapText(f.ForeignIntegration.Variation is null ? Ui.RequisitoFatturaElettronica : Ui.RequisitoRiferimenti);
            }
            else if (netPayableDiffers)
            {
                y += 12;
                WrapText($"{Ui.TotaleCompl} {Money(f.NetPayable)} {f.Documento.Divisa}", titleFont);
            }
            // Disposes the last page's graphics before saving and clears the reference, so the
            // finally block skips it on success.
            gfx!.Dispose(); gfx = null;
            doc.Save(pdfPath);
        }
        finally
        {
            gfx?.Dispose();
        }

        // All amounts use the Divise.ImportoDeterminato format string with the fixed culture.
        string Money(decimal value) => value.ToString(Divise.ImportoDeterminato, culture);

        // Text spans the full 515-point width from x = 40 with a 14-point line height. Need runs
        // before each wrapped line, so a long paragraph can continue on the next page line by
        // line.
        void WrapText(string text, XFont? textFont = null)
        {
            textFont ??= font;
            foreach (string line in WrapLines(text, columnX[7] - columnX[0], textFont))
            {
                Need(14);
                gfx!.DrawString(line, textFont, XBrushes.Black, new XPoint(40, y));
                y += 14;
            }
        }

        // Strips Pdf.CR, splits the text on newlines into paragraphs and fills each line greedily
        // with space-separated words. Runs of spaces collapse, and a null text or an empty
        // paragraph yields one empty line, so blank lines keep their height. Measuring relies on
        // gfx, so this must run only after NewPage.
        List<string> WrapLines(string? text, double width, XFont lineFont)
        {
            var lines = new List<string>();
            foreach (string paragraph in (text ?? string.Empty).Replace(Pdf.CR, string.Empty).Split('\n'))
            {
                string current = string.Empty;
                foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    string candidate = current.Length == 0 ? word : current + Ui.Spazio + word;
                    if (gfx!.MeasureString(candidate, lineFont).Width <= width) { current = candidate; continue; }
                    // A word that does not fit on the current line first flushes that line. If the
                    // word alone is still too wide, it is split character by character.
                    if (current.Length > 0) { lines.Add(current); current = string.Empty; }
                    foreach (char ch in word)
                    {
                        // The check on current.Length keeps at least one character per line, so
                        // even a character wider than the column is placed and the loop always
                        // moves forward.
                        if (gfx.MeasureString(current + ch, lineFont).Width > width && current.Length > 0)
                        {
                            lines.Add(current);
                            current = string.Empty;
                        }
                        current += ch;
                    }
                }
                // The last partial line of each paragraph is added even when it is empty.
                lines.Add(current);
            }

            return lines;
        }
    }
}

/// <summary>
/// PDFsharp finds no fonts by itself outside Windows: every family resolves to Arial from the
/// installed font files, or to its metric twin Liberation Sans, or to DejaVu Sans.
/// </summary>
internal sealed class InstalledFontResolver : PdfSharp.Fonts.IFontResolver
{
    /// <summary>
    /// The folders are checked for existence at lookup time, so a missing folder is skipped rather
    /// than enumerated.
    /// </summary>
    static readonly string[] Folders = { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts" };

    /// <summary>
    /// The family name is ignored. Every family, Arial included, maps to one of four style-only
    /// face names that GetFont then resolves.
    /// </summary>
    public PdfSharp.Fonts.FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
        new(bold ? italic ? "BoldItalic" : "Bold" : italic ? "Italic" : "Regular");

    /// <summary>
    /// Tries each candidate file name in preference order, Arial, then Liberation Sans, then DejaVu
    /// Sans. Each name is searched recursively through every existing folder before the next name
    /// is tried, and the first match is returned. It returns null when no candidate is found, and
    /// an unrecognised face name falls back to the regular files.
    /// </summary>
    public byte[]? GetFont(string faceName)
    {
        string[] names = faceName switch
        {
            "Bold" => new[] { "arialbd.ttf", "LiberationSans-Bold.ttf", "DejaVuSans-Bold.ttf" },
            "Italic" => new[] { "ariali.ttf", "LiberationSans-Italic.ttf", "DejaVuSans-Oblique.ttf" },
            "BoldItalic" => new[] { "arialbi.ttf", "LiberationSans-BoldItalic.ttf", "DejaVuSans-BoldOblique.ttf" },
            _ => new[] { "arial.ttf", "LiberationSans-Regular.ttf", "DejaVuSans.ttf" }
        };
        foreach (string name in names)
            foreach (string folder in Folders.Where(System.IO.Directory.Exists))
                if (System.IO.Directory.EnumerateFiles(folder, name, System.IO.SearchOption.AllDirectories).FirstOrDefault() is { } path)
                    return System.IO.File.ReadAllBytes(path);
        return null;
    }
}
