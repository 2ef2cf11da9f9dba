/*
 * Builds a FatturaPA 1.2 invoice as an XDocument from a FatturaData. It first runs the rule
 * validators and the buyer checks, so every check comes before any element is built. It then
 * assembles the transmission and party header, the general document data, the goods lines with
 * their VAT summaries, and an optional payment block. The root element carries the schema
 * namespace, while the header and body reset to no namespace. The only outside state it touches is
 * ProgressivoInvioManager, and only when the caller supplies no sequence value.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using FatturaPA.Core;
using FatturaPA.Storage;

namespace FatturaPA.App;

public static class XmlGenerator
{
    /// <summary>
    /// A null progressivoInvio falls back to ProgressivoInvioManager.LastOrNext().
    /// includeFiscalDeclarations controls three things: the fiscal rule check, the Causale lines
    /// for declarations and the argument passed to VatSummaries. requireDeferredSupport is passed
    /// only to DeliveryReferenceRules.
    /// </summary>
    public static XDocument CreateFatturaPA12(FatturaData f, string? progressivoInvio = null, bool includeNormativeReferences = true, bool includeFiscalDeclarations = true, bool includeBankAccount = true, bool requireDeferredSupport = true)
    {
        if (f is null)
        {
            throw new ArgumentNullException(nameof(f));
        }
        ForeignIntegration.Validate(f, null);
        f.ValidateAdjustments();
        InvoicedAdvanceRules.Validate(f, false);
        VatPaymentRules.Validate(f);
        DocumentReferenceRules.Validate(f);
        DeliveryReferenceRules.Validate(f, requireDeferredSupport);
        // Fiscal rules are checked only when the declarations they govern will be written as
        // Causale elements.
        if (includeFiscalDeclarations)
        {
            InvoiceFiscalRules.Validate(f);
        }
        InvoiceCharges.Validate(f);
        InstallmentPlan.Validate(f);
        // A missing buyer is checked as an empty Client. Name and destination errors are collected
        // together and thrown as one InvalidOperationException, one message per line.
        var buyerErrors = ClientValidator.ValidateName(f.Cessionario ?? new Client());
        buyerErrors.AddRange(ClientValidator.ValidateDestination(f.Cessionario ?? new Client()));
        if (buyerErrors.Count > 0)
        {
            throw new InvalidOperationException(string.Join(Environment.NewLine, buyerErrors));
        }
        XNamespace ns = "http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2";
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
        var supplierCode = (f.Cedente?.PartitaIva ?? string.Empty).Trim();
        // The transmitter identifier comes first from the internal reverse charge issuer, then
        // from the foreign integration issuer, then from the supplier VAT number. A blank supplier
        // code becomes eleven zeros, and any other code is left-padded with zeros to 11
        // characters, so "1234567" becomes "00001234567".
        var issuerId = f.InternalReverseCharge?.Issuer.PartitaIva ?? f.ForeignIntegration?.Issuer.PartitaIva ?? ((string.IsNullOrWhiteSpace(supplierCode) ? "00000000000" : supplierCode).PadLeft(11, '0'));
        var recipientCode = (f.Cessionario?.CodiceDestinatario ?? string.Empty).Trim();
        var pec = (f.Cessionario?.Pec ?? string.Empty).Trim();
        // Public administration buyers get format FPA12 and never a PEC address. All other buyers
        // get FPR12.
        var format = f.Cessionario.IsPublicAdministration ? "FPA12" : "FPR12";
        if (f.Cessionario.IsPublicAdministration)
        {
            pec = string.Empty;
        }
        // A non-blank recipient code that differs from the default code becomes the channel and
        // clears the PEC. As a result, PECDestinatario is written only when the default code is
        // used and the buyer is not a public administration.
        var buyerChannel = FatturaPaDefaults.ItalyRecipientCode;
        if (!string.IsNullOrWhiteSpace(recipientCode) && recipientCode != FatturaPaDefaults.ItalyRecipientCode)
        {
            buyerChannel = recipientCode;
            pec = string.Empty;
        }
        // The empty xmlns attribute places the header and its children in no namespace. Null
        // arguments are skipped by XElement, which is how optional parts such as the supplier
        // CodiceFiscale, the buyer IdFiscaleIVA and Contatti are omitted. The supplier IdPaese is
        // "IT" unless there is a foreign integration. The buyer Anagrafica uses Nome and Cognome
        // when Denominazione is blank.
        var header = new XElement("FatturaElettronicaHeader",
            new XAttribute("xmlns", string.Empty), new XElement("DatiTrasmissione", new XElement("IdTrasmittente", new XElement("IdPaese", "IT"), new XElement("IdCodice", issuerId)), new XElement("ProgressivoInvio", progressivoInvio ?? ProgressivoInvioManager.LastOrNext()), new XElement("FormatoTrasmissione", format), new XElement("CodiceDestinatario", buyerChannel), string.IsNullOrWhiteSpace(pec) ? null : new XElement("PECDestinatario", pec)),
            new XElement("CedentePrestatore", new XElement("DatiAnagrafici", new XElement("IdFiscaleIVA", new XElement("IdPaese", f.ForeignIntegration == null ? "IT" : f.Cedente.Nazione), new XElement("IdCodice", supplierCode)), string.IsNullOrWhiteSpace(f.Cedente?.CodiceFiscale) ? null : new XElement("CodiceFiscale", f.Cedente.CodiceFiscale.Trim().ToUpperInvariant()), new XElement("Anagrafica", new XElement("Denominazione", f.Cedente?.Denominazione ?? string.Empty)), new XElement("RegimeFiscale", string.IsNullOrWhiteSpace(f.Cedente?.RegimeFiscale) ? "RF01" : f.Cedente.RegimeFiscale)), new XElement("Sede", new XElement("Indirizzo", f.Cedente?.Indirizzo ?? string.Empty), new XElement("CAP", f.Cedente?.CAP ?? string.Empty), new XElement("Comune", f.Cedente?.Comune ?? string.Empty), f.ForeignIntegration != null && string.IsNullOrWhiteSpace(f.Cedente.Provincia) ? null : new XElement("Provincia", f.Cedente?.Provincia ?? string.Empty), new XElement("Nazione", f.Cedente?.Nazione ?? "IT")), string.IsNullOrWhiteSpace(f.Cedente?.Email) ? null : new XElement("Contatti", new XElement("Email", f.Cedente.Email.Trim()))),
            new XElement("CessionarioCommittente", new XElement("DatiAnagrafici", string.IsNullOrWhiteSpace(f.Cessionario?.PartitaIva) ? null : new XElement("IdFiscaleIVA", new XElement("IdPaese", string.IsNullOrWhiteSpace(f.Cessionario.Nazione) ? "IT" : f.Cessionario.Nazione.Trim().ToUpperInvariant()), new XElement("IdCodice", f.Cessionario.PartitaIva.Trim().ToUpperInvariant())), string.IsNullOrWhiteSpace(f.Cessionario?.EffectiveCodiceFiscale) ? null : new XElement("CodiceFiscale", f.Cessionario.EffectiveCodiceFiscale.ToUpperInvariant()), new XElement("Anagrafica", string.IsNullOrWhiteSpace(f.Cessionario?.Denominazione) ? (object)new object[] { new XElement("Nome", f.Cessionario?.Nome?.Trim() ?? string.Empty), new XElement("Cognome", f.Cessionario?.Cognome?.Trim() ?? string.Empty) } : new XElement("Denominazione", f.Cessionario!.Denominazione!.Trim()))), new XElement("Sede", new XElement("Indirizzo", f.Cessionario?.Indirizzo ?? string.Empty), new XElement("CAP", f.Cessionario?.CAP ?? string.Empty), new XElement("Comune", f.Cessionario?.Comune ?? string.Empty), string.IsNullOrWhiteSpace(f.Cessionario?.Provincia) ? null : new XElement("Provincia", f.Cessionario.Provincia), new XElement("Nazione", f.Cessionario?.Nazione ?? "IT"))));
        // SoggettoEmittente is added last, so it follows CessionarioCommittente inside the header.
        if (f.ForeignIntegration != null || f.InternalReverseCharge != null) header.Add(new XElement("SoggettoEmittente", "CC"));
        // Missing document fields default to TD01, EUR, today's date and number "1". The stamp
        // amount is always written as 2.00. Arrotondamento appears only when the effective
        // rounding is non-zero. Internal reverse charge notes and allocation notes each produce a
        // Causale followed by an Art73 "SI".
        var general = new XElement("DatiGenerali", new XElement("DatiGeneraliDocumento", new XElement("TipoDocumento", f.Documento?.TipoDocumento ?? "TD01"), new XElement("Divisa", f.Documento?.Divisa ?? "EUR"), new XElement("Data", (f.Documento?.Data ?? DateTime.Today).ToString("yyyy-MM-dd")), new XElement("Numero", f.Documento?.Numero ?? "1"), f.Withholdings.Select(w => new XElement("DatiRitenuta", new XElement("TipoRitenuta", w.Type), new XElement("ImportoRitenuta", Amount(w.Amount(f))), new XElement("AliquotaRitenuta", Amount(w.Rate)), new XElement("CausalePagamento", w.Reason))), f.HasStamp ? new XElement("DatiBollo", new XElement("BolloVirtuale", "SI"), new XElement("ImportoBollo", "2.00")) : null, f.Contributions.Select(c => new XElement("DatiCassaPrevidenziale", new XElement("TipoCassa", c.Type), new XElement("AlCassa", Amount(c.Rate)), new XElement("ImportoContributoCassa", Amount(c.Amount(f))), new XElement("ImponibileCassa", Amount(c.Base(f))), new XElement("AliquotaIVA", Amount(c.VatRate)))), new XElement("ImportoTotaleDocumento", Amount(f.Totale)), f.EffectiveRounding != 0m ? new XElement("Arrotondamento", Amount(f.EffectiveRounding)) : null, includeFiscalDeclarations ? f.FiscalDeclarations().Select(x => new XElement("Causale", x)) : null, f.ForeignIntegration is null ? null : new XElement("Causale", f.ForeignIntegration.Declaration), f.InternalReverseCharge?.Notes().SelectMany(x => new[] { new XElement("Causale", x), new XElement("Art73", "SI") }), WorkProgressLedger.Notes(f).Select(x => new XElement("DatiSAL", new XElement("RiferimentoFase", x))), AllocationNoteLedger.Notes(f).SelectMany(x => new[] { new XElement("Causale", x), new XElement("Art73", "SI") }), ForeignCurrencyXml.Data(f), ForeignIntegrationXml.Data(f)));
        // References are emitted grouped in the order of DocumentReferenceRules.Kinds, not in
        // input order. Each element is named after its kind, and optional codes are omitted when
        // empty.
        foreach (var kind in DocumentReferenceRules.Kinds)
        {
            foreach (var i in f.DocumentReferences.Where(r => r.Kind == kind.Item1))
            {
                general.Add(new XElement(i.Kind, i.LineNumbers.Select(n => new XElement("RiferimentoNumeroLinea", n)), new XElement("IdDocumento", i.Id), i.Date is DateTime d ? new XElement("Data", d.ToString("yyyy-MM-dd")) : null, i.Item.Length > 0 ? new XElement("NumItem", i.Item) : null, i.Project.Length > 0 ? new XElement("CodiceCommessaConvenzione", i.Project) : null, i.Cup.Length > 0 ? new XElement("CodiceCUP", i.Cup) : null, i.Cig.Length > 0 ? new XElement("CodiceCIG", i.Cig) : null));
            }
        }
        general.Add(AllocationNoteLedger.CumulativeReferences(f));
        // The related invoice needs a number of 1 to 20 characters and a set date that is not
        // later than the document date. A related date one day after the invoice date throws
        // ArgumentException.
        if (f.RelatedInvoice is { } rel)
        {
            if (string.IsNullOrWhiteSpace(rel.Number) || rel.Number.Length > 20 || rel.Date == default || rel.Date.Date > f.Documento.Data.Date)
            {
                throw new ArgumentException("I riferimenti a fatture collegate devono avere numero massimo 20, data valida e non successiva al documento.");
            }
            general.Add(new XElement("DatiFattureCollegate", new XElement("IdDocumento", rel.Number), new XElement("Data", rel.Date.ToString("yyyy-MM-dd"))));
        }
        // The foreign integration adds a reference to its original document.
        if (f.ForeignIntegration is { } foreign)
        {
            general.Add(ForeignIntegrationXml.Data(foreign.OriginalNumber, foreign.OriginalDate, foreign.OriginalSdiId));
        }
        // An internal reverse charge references its original document. With an adjustment it also
        // references the adjusted document, the source document when the adjustment is a note, and
        // the reversal document when one is present.
        if (f.InternalReverseCharge is { } reverseCharge)
        {
            general.Add(ForeignIntegrationXml.Data(reverseCharge.OriginalNumber, reverseCharge.OriginalDate, reverseCharge.OriginalSdiId));
            if (reverseCharge.Adjustment is { } adjustment)
            {
                general.Add(ForeignIntegrationXml.Data(adjustment.Original.Number, adjustment.Original.Date, adjustment.Original.SdiId));
                if (adjustment.IsNote)
                {
                    general.Add(ForeignIntegrationXml.Data(adjustment.Original.SourceNumber, adjustment.Original.SourceDate, adjustment.Original.SourceSdiId));
                }
                if (adjustment.Reversal is { } reversal)
                {
                    general.Add(ForeignIntegrationXml.Data(reversal.Number, reversal.Date, reversal.SdiId));
                }
            }
        }
        // Each invoiced advance becomes its own DatiFattureCollegate, after any explicit related
        // invoice.
        general.Add(f.InvoicedAdvances.Select(advance => new XElement("DatiFattureCollegate", new XElement("IdDocumento", advance.Number), new XElement("Data", advance.Date.ToString("yyyy-MM-dd")))));
        general.Add(ForeignIntegrationXml.ReferenceData(f));
        general.Add(f.WorkProgressPhases.Select(phase => new XElement("DatiSAL", new XElement("RiferimentoFase", phase))));
        // Each delivery note lists the line numbers it covers.
        general.Add(f.DeliveryNotes.Select(n => new XElement("DatiDDT", new XElement("NumeroDDT", n.Number), new XElement("DataDDT", n.Date.ToString("yyyy-MM-dd")), n.LineNumbers.Select(x => new XElement("RiferimentoNumeroLinea", x)))));
        // Lines are numbered from 1 by their position in EffectiveLines, and the same 1-based
        // number keys the ledger metadata below.
        var goods = new XElement("DatiBeniServizi", f.EffectiveLines().Select((l, index) =>
        {
            // Document adjustment lines are typed SC when the unit price is negative and PR
            // otherwise. Quantity and unit price use eight decimals, while the total and the rate
            // use two.
            var row = new XElement("DettaglioLinee", new XElement("NumeroLinea", index + 1), l.IsDocumentAdjustment ? new XElement("TipoCessionePrestazione", l.PrezzoUnitario < 0 ? "SC" : "PR") : null, l.IsDocumentAdjustment ? new XElement("CodiceArticolo", new XElement("CodiceTipo", "RIGA"), new XElement("CodiceValore", "1")) : null, l.IsStampCharge ? new XElement("CodiceArticolo", new XElement("CodiceTipo", "FatturaPA"), new XElement("CodiceValore", "1")) : null, new XElement("Descrizione", l.Descrizione ?? string.Empty), new XElement("Quantita", Quantity(l.Quantita)), string.IsNullOrWhiteSpace(l.UnitaMisura) ? null : new XElement("UnitaMisura", l.UnitaMisura.Trim()), new XElement("PrezzoUnitario", Quantity(l.PrezzoUnitario)), AdjustmentXml.For(l), new XElement("PrezzoTotale", Amount(l.NetAmount)), new XElement("AliquotaIVA", Amount(l.AliquotaIva)));
            // This targets the row just after the regular and adjustment lines: with 3 lines and 1
            // adjustment line, that is row 5 (index 4). The article code is inserted before
            // Descrizione so that it precedes it in the row.
            if (index + 1 == f.Linee.Count + f.DocumentAdjustmentLines().Count + 1 && f.InvoicedAdvances.Count > 0)
            {
                row.Element("Descrizione")!.AddBeforeSelf(new XElement("CodiceArticolo", new XElement("CodiceTipo", "FATTURA_COLLEGATA"), new XElement("CodiceValore", "1")));
            }
            if (l.Withholding)
            {
                row.Add(new XElement("Ritenuta", "SI"));
            }
            // Natura is written only on zero-rate lines, trimmed and upper-cased.
            if (!string.IsNullOrWhiteSpace(l.Natura) && l.AliquotaIva == 0)
            {
                row.Add(new XElement("Natura", l.Natura.Trim().ToUpperInvariant()));
            }
            // Document-level adjustments are attached to the first row only.
            if (index == 0 && f.DocumentAdjustments.Count > 0) row.Add(AdjustmentXml.For(f));
            // A stamp exemption code is repeated on every row.
            if (f.Stamp.ExemptionCode.Length > 0) row.Add(new XElement("AltriDatiGestionali", new XElement("RiferimentoTesto", f.Stamp.ExemptionCode)));
            // The advance metadata goes on the same row that received the FATTURA_COLLEGATA code.
            if (index + 1 == f.Linee.Count + f.DocumentAdjustmentLines().Count + 1 && f.InvoicedAdvances.Count > 0) row.Add(InvoicedAdvanceRules.Metadata(f));
            var reversalAdjustment = f.InternalReverseCharge?.Adjustment;
            // Adjustment and reverse charge notes go on the first row only.
            if (reversalAdjustment is not null && index == 0)
            {
                row.Add(new XElement("AltriDatiGestionali", new XElement("RiferimentoTesto", "MODIFICA FATTURA APPLICATA"), new XElement("RiferimentoNumerico", reversalAdjustment.Kind), new XElement("RiferimentoData", reversalAdjustment.Original.Date.ToString("yyyy-MM-dd"))));
            }
            if (f.InternalReverseCharge is { } internalRc && index == 0)
            {
                row.Add(new XElement("AltriDatiGestionali", new XElement("RiferimentoTesto", "RISCONTRASTO DOCUMENTALE"), new XElement("RiferimentoNumerico", internalRc.OriginalSdiId), new XElement("RiferimentoData", internalRc.ReceivedAt.ToString("yyyy-MM-dd"))));
            }
            row.Add(DeliveryBillingLedger.Metadata(f, index + 1));
            row.Add(WorkProgressLedger.Metadata(f, index + 1));
            row.Add(AllocationNoteLedger.Metadata(f, index + 1));
            row.Add(ForeignCurrencyXml.Data(f, index + 1));
            row.Add(ForeignIntegrationXml.Data(f, index + 1));
            return row;
        }), f.VatSummaries(includeFiscalDeclarations).Select(v =>
        {
            // A normative reference is kept only when references are enabled and either the rate
            // is zero or the document is TD28. References longer than 100 characters throw
            // UserActionException.
            var reference = includeNormativeReferences && (v.Rate == 0 || f.Documento.TipoDocumento == "TD28") ? v.Reference : string.Empty;
            if (reference.Length > 100)
            {
                throw new UserActionException("Il riferimento normativo IVA supera i 100 caratteri.");
            }
            // Natura appears only for zero-rate summaries that have one. Esigibilita comes from
            // the VAT payment settings for that rate.
            return new XElement("DatiRiepilogo",
                new XElement("AliquotaIVA", Amount(v.Rate)),
                v.Nature.Length > 0 && v.Rate == 0 ? new XElement("Natura", v.Nature) : null,
                new XElement("ImponibileImporto", Amount(v.Net)),
                new XElement("Imposta", Amount(v.Tax)),
                new XElement("EsigibilitaIVA", f.VatPayment.CodeFor(v.Rate)),
                reference.Length > 0 ? new XElement("RiferimentoNormativo", reference) : null);
        }));
        XElement? payment = null;
        // The payment block exists only when the normalized payment mode is non-empty.
        var paymentMode = PaymentHelpers.NormalizeCode(f.ModalitaPagamento);
        // An IBAN is included only for mode MP05 and only when bank details are enabled.
        var iban = includeBankAccount && paymentMode == "MP05" ? PaymentBank.NormalizeIban(f.Cedente.Iban) : null;
        if (!string.IsNullOrEmpty(paymentMode))
        {
            var conditions = PaymentHelpers.NormalizeConditions(f.CondizioniPagamento);
            // TP01 writes one detail per installment, using the due date for both date fields. Any
            // other condition writes a single detail. TP03 takes AdvanceAmount, which must hold a
            // value, and the rest take NetPayable.
            payment = new XElement("DatiPagamento", new XElement("CondizioniPagamento", conditions), conditions == CondizioniPagamento.Installments ? f.Installments.Select(r => new XElement("DettaglioPagamento", new XElement("ModalitaPagamento", paymentMode), new XElement("DataRiferimentoTerminiPagamento", r.DueDate.ToString("yyyy-MM-dd")), new XElement("GiorniTerminiPagamento", r.OffsetDays), new XElement("DataScadenzaPagamento", r.DueDate.ToString("yyyy-MM-dd")), new XElement("ImportoPagamento", Amount(r.Amount)))) : Enumerable.Repeat(new XElement("DettaglioPagamento", new XElement("ModalitaPagamento", paymentMode), new XElement("ImportoPagamento", Amount(conditions == CondizioniPagamento.Advance ? f.AdvanceAmount!.Value : f.NetPayable)), iban is null ? null : new XElement("IBAN", iban)), 1));
        }
        // Foreign integration and internal reverse charge documents are written without
        // DatiPagamento, even when a payment mode is set.
        if (f.ForeignIntegration is not null || f.InternalReverseCharge is not null) payment = null;
        // The body resets to no namespace, like the header, and a null payment adds nothing.
        var body = new XElement("FatturaElettronicaBody", new XAttribute("xmlns", string.Empty), general, goods, payment);
        // The root element is in the schema namespace, and its versione attribute repeats the
        // transmission format.
        var doc = new XElement(ns + "FatturaElettronica", new XAttribute(XNamespace.Xmlns + "xsi", xsi), new XAttribute("versione", format), new XAttribute(xsi + "schemaLocation", ns.NamespaceName + " Schema_VFR12.xml"), header, body);
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), doc);
    }
    /// <summary>
    /// Amount and Quantity format with the invariant culture, so the decimal separator is always a
    /// dot: 1234.5m becomes "1234.50" and "1234.50000000".
    /// </summary>
    static string Amount(decimal a)=>a.ToString("0.00",CultureInfo.InvariantCulture); static string Quantity(decimal a)=>a.ToString("0.00000000",CultureInfo.InvariantCulture); static decimal MoneyRule(decimal a)=>Math.Round(a,2,MidpointRounding.AwayFromZero);
}
