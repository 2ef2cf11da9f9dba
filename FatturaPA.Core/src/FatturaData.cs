/*
 * Holds one electronic invoice (header, seller, buyer, lines, contributions, withholdings,
 * advances, stamp duty, payment terms) and works out its totals on every read, caching nothing.
 * Document-level price adjustments are spread over the taxable groups of Linee as synthetic lines,
 * which feed CommercialLines and the stamp threshold base. TotaleImponibile and TotaleIva come
 * from EffectiveLines plus contributions; with EffectiveRounding they make Totale, and NetPayable
 * then subtracts withholdings and split-payment VAT. ValidateAdjustments rebuilds these values to
 * surface their exceptions before output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace FatturaPA.Core
{
    public partial class FatturaData
    {
        private AllocationNote allocationNote;
        private List<DeliveryAllocation> deliveryAllocations;
        private string modalitaPagamento;
        private string condizioniPagamento;
        private ForeignIntegration foreignIntegration;
        private InternalReverseCharge internalReverseCharge;

        /// <summary>
        /// Fixed legal texts: SmallBusinessReference and FiscalDeclarations choose among them, and
        /// VatSummaries puts ForfaitReference on N2.2 groups.
        /// </summary>
        public const string ForfaitReference = "Regime forfettario - art. 1, commi 54-89, L. 190/2014";
        public const string ForfaitDeclaration = "Operazione in regime forfettario ai sensi dell'art. 1, commi 54-89, L. 190/2014 e successive modificazioni. IVA non applicata.";
        public const string NoWithholdingDeclaration = "Ricavi e compensi non soggetti a ritenuta d'acconto ai sensi dell'art. 1, comma 67, L. 190/2014.";
        public const string MinimumReference = "Regime di vantaggio - art. 27, commi 1 e 2, D.L. 98/2011";
        public const string MinimumDeclaration = "Operazione senza applicazione IVA: art. 1, comma 100, L. 244/2007 e art. 27, commi 1 e 2, D.L. 98/2011 (regime di vantaggio).";
        public const string MinimumNoWithholdingDeclaration = "Ricavi e compensi soggetti a imposta sostitutiva, senza ritenuta d'acconto: punto 5.2 del provvedimento AdE n. 185820 del 22/12/2011.";
        public const string StampDescription = "Riaddebito imposta di bollo";
        public const string VatPaymentOrdinary = "I";
        /// <summary>
        /// Maximum length of a line description (Descrizione, 1000 characters).
        /// </summary>
        public const int MaxDesc = 1000;
        /// <summary>
        /// A JSON round trip, so the copy shares no list with the source.
        /// </summary>
        public FatturaData Clone() => System.Text.Json.JsonSerializer.Deserialize<FatturaData>(System.Text.Json.JsonSerializer.Serialize(this))!;

        public List<DeliveryNoteReference> DeliveryNotes { get; set; } = new List<DeliveryNoteReference>();
        public List<int> WorkProgressPhases { get; set; } = new List<int>();
        public List<ServiceEvidenceReference> ServiceEvidence { get; set; } = new List<ServiceEvidenceReference>();

        private InvoiceReference relatedInvoice;
        public InvoiceReference RelatedInvoice
        {
            get { return relatedInvoice; }
            set { relatedInvoice = value; }
        }

        public DatiDocumento Documento { get; init; } = new DatiDocumento();

        public Company Cedente { get; init; } = new Company();

        public Client Cessionario { get; init; } = new Client();

        public List<Linea> Linee { get; init; } = new List<Linea>();

        public decimal? AdvanceAmount { get; set; }

        public List<PaymentInstallment> Installments { get; set; } = new List<PaymentInstallment>();

        public List<PriceAdjustment> DocumentAdjustments { get; set; } = new List<PriceAdjustment>();
        public decimal DocumentRounding { get; set; }
        /// <summary>
        /// Subtracts the rounding already carried by invoiced advances; for example,
        /// DocumentRounding 0.03 with advances rounding 0.01 and 0.01 leaves 0.01.
        /// </summary>
        public decimal EffectiveRounding => DocumentRounding - InvoicedAdvances.Sum(a => a.Rounding);

        /// <summary>
        /// Halves go away from zero, so 2.345 gives 2.35 and -2.345 gives -2.35, where the default
        /// Math.Round would give 2.34.
        /// </summary>
        public static decimal RoundAmount(decimal value) =>
            Math.Round(value, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Builds new synthetic lines on each call and stores nothing, so callers get fresh lines
        /// every time. Each adjustment is split across groups of Linee that share rate, nature and
        /// withholding, in proportion to each group's net total.
        /// </summary>
        public List<Linea> DocumentAdjustmentLines()
        {
            if (DocumentAdjustments.Count > 20)
                throw new InvalidOperationException("Massimo 20 occorrenze DatiCassaPrevidenziale per documento.");

            var synthetic = new List<Linea>();
            if (DocumentAdjustments.Count == 0) return synthetic;

            var bases = Linee
                .GroupBy(l => (l.AliquotaIva, l.Natura, l.Withholding))
                .Select(g => (g.Key, Total: g.Sum(l => l.NetAmount)))
                .ToArray();
            // A negative group total would turn its proportional share around, so it is refused
            // before any split.
            if (bases.Any(b => b.Total < 0))
                throw new InvalidOperationException("la rettifica di prezzo unitario non supporta imponibili negativi; modificare la riga originale");

            // These running totals take each adjustment in turn, so later adjustments apply to the
            // amounts already changed by earlier ones.
            var totals = bases.Select(b => b.Total).ToArray();
            int nextLine = Linee.Count;
            foreach (var adj in DocumentAdjustments)
            {
                adj.Validate(true);
                decimal principal = totals.Sum();
                if (principal <= 0) throw new InvalidOperationException("il documento non ha una base imponibile da modificare");
                decimal targetDelta = RoundAmount(adj.Delta(principal));
                // Only discounts are capped; a surcharge may exceed the principal.
                if (adj.Type == PriceAdjustment.Discount && targetDelta > principal)
                    throw new InvalidOperationException("lo sconto non può superare l'imponibile totale");
                // Worked case: a 10.00 delta over totals 100, 100, 100 gives shares of 3.33 each,
                // summing 9.99; the 1-cent remainder goes to the largest total, with ties going to
                // the lowest index, so group 0 gets 3.34.
                var shares = totals.Select(t => RoundAmount(targetDelta * t / principal)).ToArray();
                // The leftover is counted in cents; its sign says whether cents are added or taken
                // away.
                int remainder = decimal.ToInt32(RoundAmount(targetDelta - shares.Sum()) * 100);
                foreach (int i in Enumerable.Range(0, bases.Length).OrderByDescending(i => totals[i]).ThenBy(i => i).Take(Math.Abs(remainder)))
                    shares[i] += Math.Sign(remainder) * 0.01m;
                for (int i = 0; i < bases.Length; i++)
                {
                    decimal signed = (adj.Type == PriceAdjustment.Discount ? -1 : 1) * shares[i];
                    // Totals are updated even for a zero share, but a zero share adds no line.
                    totals[i] += signed;
                    if (signed == 0) continue;
                    var basis = bases[i].Key;
                    // Numbers continue from the count of Linee, not from the highest Numero
                    // present.
                    synthetic.Add(new Linea
                    {
                        Numero = ++nextLine,
                        Descrizione = adj.Description + " (prezzo unitario adeguato)",
                        Quantita = 1,
                        PrezzoUnitario = signed,
                        AliquotaIva = basis.AliquotaIva,
                        Natura = basis.Natura,
                        Withholding = basis.Withholding,
                        IsDocumentAdjustment = true
                    });
                }
            }
            return synthetic;
        }

        public IEnumerable<Linea> CommercialLines() => Linee.Concat(DocumentAdjustmentLines());

        /// <summary>
        /// Each line's AdjustedUnitPrice is read only so that its getter runs; the value is
        /// discarded. The synthetic flag is reserved for generated lines. DocumentAdjustmentLines
        /// is called for its checks alone.
        /// </summary>
        public void ValidateAdjustments()
        {
            foreach (var line in Linee)
            {
                _ = line.AdjustedUnitPrice;
                if (line.IsDocumentAdjustment) throw new InvalidOperationException("flag sintetico riservato alle righe aggiunte dal generatore");
            }
            DocumentAdjustmentLines();
            // Rounding must be whole cents and at most 1 in absolute value unless an
            // AllocationNote is present.
            if (DocumentRounding != RoundAmount(DocumentRounding) || (Math.Abs(DocumentRounding) > 1 && AllocationNote == null))
                throw new InvalidOperationException("l'arrotondamento fiscale ammette soltanto la quota residua dell'1% per ciascun anticipo; per una rettifica più ampia usare la nota di variazione");
            // A negative payable is let through only for a foreign-integration discount variation
            // or an internal reverse charge with sign -1.
            if (NetPayable < 0 && (ForeignIntegration?.Variation?.Kind != ForeignIntegration.VariationKind.Discount &&
                (InternalReverseCharge?.Adjustment?.Sign != -1)))
                throw new InvalidOperationException("variazioni diminutive positive ammesse solo con reverse-charge interno esigibile ad aliquota normale √");
            if (NetPayable < 0) ForeignIntegration.Validate(this);
        }

        public VatPayment VatPayment { get; set; } = new VatPayment();
        /// <summary>
        /// Under split payment the whole VAT total is removed from NetPayable.
        /// </summary>
        public decimal SplitVat => VatPayment.Code == VatPayment.Split ? TotaleIva : 0m;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string WorkFiscalReview { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<WorkAllocation> WorkAllocations { get; set; }

        public decimal TotaleImponibile =>
            EffectiveLines().Sum(l => l.NetAmount) + TotalContributions;

        public decimal TotaleIva =>
            VatSummaries().Sum(s => s.Tax);

        /// <summary>
        /// Example: imponibile 100, VAT 22 and rounding 0.01 give 122.01; a withholding of 20
        /// without split payment leaves NetPayable 102.01.
        /// </summary>
        public decimal Totale => TotaleImponibile + TotaleIva + EffectiveRounding;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ForeignIntegration ForeignIntegration
        {
            get => foreignIntegration;
            set => foreignIntegration = value;
        }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public InternalReverseCharge InternalReverseCharge
        {
            get => internalReverseCharge;
            set => internalReverseCharge = value;
        }
        public List<Withholding> Withholdings { get; set; } = new List<Withholding>();
        public List<PensionContribution> Contributions { get; set; } = new List<PensionContribution>();

        /// <summary>
        /// Each contribution and withholding works out its amount from the whole invoice through
        /// Amount(this).
        /// </summary>
        public decimal TotalContributions => Contributions.Sum(c => c.Amount(this));
        public decimal TotalWithholding => Withholdings.Sum(c => c.Amount(this));
        public decimal NetPayable => Totale - TotalWithholding - SplitVat;

        /// <summary>
        /// Contributions join the line groups as extra taxable rows with the rate and nature of
        /// their VAT profile.
        /// </summary>
        public List<VatSummary> VatSummaries(bool includeAutomaticReferences = true)
        {
            var synthetic = Contributions.Select(c =>
            {
                return (AliquotaIva: c.VatRate, Natura: c.Nature, Imponibile: c.Amount(this), Riferimento: c.Reference);
            });
            // A null line nature becomes an empty string before grouping.
            var lines = EffectiveLines().Select(l => (AliquotaIva: l.AliquotaIva, Natura: l.Natura ?? string.Empty, Imponibile: l.NetAmount, Riferimento: l.Riferimento));
            // Tax is rounded once per rate and nature group, so 22% of 100.05 (22.011) becomes
            // 22.01. N2.2 groups take ForfaitReference when includeAutomaticReferences is set;
            // otherwise the group takes its first non-blank reference, or an empty string.
            return lines.Concat(synthetic)
                .GroupBy(x => (x.AliquotaIva, x.Natura))
                .Select(g => new VatSummary(
                    g.Key.AliquotaIva, g.Key.Natura,
                    g.Sum(x => x.Imponibile),
                    RoundAmount(g.Key.AliquotaIva * g.Sum(x => x.Imponibile) / 100),
                    g.Key.Natura == "N2.2" && includeAutomaticReferences
                        ? FatturaData.ForfaitReference
                        : g.Select(x => x.Riferimento).FirstOrDefault(reference => !string.IsNullOrWhiteSpace(reference)) ?? string.Empty
                    ))
                .ToList();
        }

        public List<InvoicedAdvance> InvoicedAdvances { get; set; } = new List<InvoicedAdvance>();

        public decimal AdvancesNet => InvoicedAdvances.Sum(a => a.Net);
        public decimal AdvancesTax => InvoicedAdvances.Sum(a => a.Tax);

        /// <summary>
        /// Sums advance withholdings whose type, reason and rate all match exactly.
        /// </summary>
        public decimal DeductedWithholding(string type, string reason, decimal rate) =>
            InvoicedAdvances.SelectMany(a => a.Withholdings)
                .Where(w => w.Type == type && w.Reason == reason && w.Rate == rate).Sum(w => w.Amount);

        public List<InvoiceDocumentReference> DocumentReferences { get; set; } = new List<InvoiceDocumentReference>();

        public StampDuty Stamp { get; set; } = new StampDuty();

        public bool IsForfait => Cedente.RegimeFiscale == "RF19";
        /// <summary>
        /// RF02 counts as the minimum regime only for documents dated 2012 or later.
        /// </summary>
        public bool IsMinimum => Cedente.RegimeFiscale == "RF02" && Documento.Data.Year >= 2012;
        public bool IsSmallBusinessExempt => IsForfait || IsMinimum;
        /// <summary>
        /// Any document that is not minimum regime gets ForfaitReference here, even when it is not
        /// forfait.
        /// </summary>
        public string SmallBusinessReference => IsMinimum ? MinimumReference : ForfaitReference;

        /// <summary>
        /// Needs a listed document type, a buyer nation of IT (trimmed, case-insensitive) and a
        /// seller regime outside the excluded list.
        /// </summary>
        public bool AutomaticStampSupported =>
            new[]{"TD01","TD04","TD05","TD16","TD17","TD21","TD24","TD26","TD28"}.Contains(Documento.TipoDocumento)
            && Cessionario.Nazione.Trim().Equals("IT", StringComparison.OrdinalIgnoreCase)
            && !new[]{"RF08","RF09","RF12","RF13","RF14","RF15","RF20"}.Contains(Cedente.RegimeFiscale);

        /// <summary>
        /// A null nature gives null and so never matches; a match is made after trimming and
        /// upper-casing.
        /// </summary>
        public static bool StampNature(string nature) =>
            new[]{"N1.1","N1.2","N1.3","N1.4","N1.5"}.Contains(nature?.Trim().ToUpperInvariant());

        /// <summary>
        /// Lines whose nature is N1.x are left out. Contributions are recomputed as rate times
        /// either their manual base or the commercial net total, then rounded.
        /// </summary>
        public decimal StampThresholdBase =>
            CommercialLines().Concat(AdvanceDeductionLines()).Where(l => !StampNature(l.Natura)).Sum(l => l.NetAmount)
            + Contributions.Where(c => !StampNature(c.Nature)).Sum(c => RoundAmount((c.ManualBase ?? CommercialLines().Sum(l => l.NetAmount)) * c.Rate / 100));

        /// <summary>
        /// The threshold is strict, so a base of exactly 77.47 adds no automatic stamp; Apply mode
        /// adds the stamp whatever the base.
        /// </summary>
        public bool HasStamp => Stamp.Mode == StampMode.Apply
            || (Stamp.Mode == StampMode.Automatic && AutomaticStampSupported && StampThresholdBase > 77.47m);

        /// <summary>
        /// The stamp is a fixed 2.00; it is charged to the customer only when ChargeCustomer is
        /// set.
        /// </summary>
        public decimal StampAmount => HasStamp ? 2.00m : 0m;
        public decimal StampCharged => HasStamp && Stamp.ChargeCustomer ? 2.00m : 0m;

        /// <summary>
        /// Lazy: Lines() is enumerated again on every traversal.
        /// </summary>
        public IEnumerable<Linea> EffectiveLines()
        {
            foreach (var l in Lines())
                yield return l;
        }

        public IEnumerable<string> FiscalDeclarations()
        {
            var declarations = new List<string>();
            // At most one regime declaration is added, checked in order. An RF02 seller reaches
            // the third branch only for documents dated before 2012, since IsMinimum covers the
            // later ones.
            if (IsForfait) declarations.Add(ForfaitDeclaration);
            else if (IsMinimum) declarations.Add(MinimumDeclaration);
            else if(Cedente.RegimeFiscale=="RF02") declarations.Add("Operazione senza applicazione IVA: art. 32-ter, D.L. 41/1995.");
            else if(Cedente.RegimeFiscale=="RF20") declarations.Add("Acquisto servizi da YouTube Ireland Ltd. con imposta assolta dal committente italiano ai sensi dell'art. 17, comma 3, art. 74, comma 7, D.Lgs. 471/1997 (provvedimento AdE n. 187674/2009).");
            // Added when any contribution has rate zero, whatever the regime.
            if (Contributions.Any(c => c.Rate == 0)) declarations.Add(NoWithholdingDeclaration);
            if (!string.IsNullOrWhiteSpace(ForeignIntegration?.Variation?.InvoiceNumber)) declarations.Add("Variazione IVA: art. 26 DPR 633/72.");
            // A null ServiceEvidence list counts as empty.
            if ((ServiceEvidence ?? new List<ServiceEvidenceReference>())
                .Any(e => e.VatReason == "03"))
                declarations.Add("Prestazione resa in via continuativa verso committente privo di stabile organizzazione in Italia; inversione contabile a carico del committente: art. 17, comma 5, DPR 633/72.");
            return declarations;
        }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public AllocationNote AllocationNote
        {
            get { return allocationNote; }
            set { allocationNote = value; }
        }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<DeliveryAllocation> DeliveryAllocations
        {
            get { return deliveryAllocations; }
            set { deliveryAllocations = value; }
        }

        public string ModalitaPagamento
        {
            get => modalitaPagamento;
            set => modalitaPagamento = value;
        }
        public string CondizioniPagamento
        {
            get => condizioniPagamento;
            set => condizioniPagamento = value;
        }
    }
}
