/*
 * Tracks what can still be credited or debited against an original invoice by building "budgets":
 * lists of components, work scopes and invoiced advances. CreateBudget takes a snapshot of an
 * invoice, ApplyScaled adds a note's amounts into a budget with a sign, and ValidateAgainst checks
 * a note budget against the original's residues. Prepare scales the available amounts by a
 * percentage into a draft note and then runs CheckShape on it. CheckShape rebuilds the canonical
 * note through Draft and compares it field by field with the stored invoice. Every failed check
 * goes through Require.
 */
using FatturaPA.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace FatturaPA.App;

public static partial class AllocationNoteLedger {
    /// <summary>
    /// The budget holds new lists built with Copy, not f's own lists, so changes made later by
    /// ApplyScaled act on those copies.
    /// </summary>
    static Budget CreateBudget(FatturaData f, string baseHash) {
        var b = new Budget { Components = BuildComponents(f, baseHash) };
        b.Work = f.WorkAllocations?.Select(w => w.Copy()).ToList() ?? new();
        // A null WorkAllocations also fails this test, so an invoice with no work scopes becomes
        // its own single advance through InvoicedAdvanceRules.FromInvoice.
        b.Advances = f.WorkAllocations?.Count > 0
            ? f.InvoicedAdvances.Select(a => a.Copy()).ToList()
            : new() { InvoicedAdvanceRules.FromInvoice(f, baseHash) };
        return b;
    }

    /// <summary>
    /// Adds sign times every note amount into budget. Each component, scope, advance, rate and
    /// withholding of the note must already exist in budget, or Require throws.
    /// </summary>
    static void ApplyScaled(Budget budget, Budget note, decimal sign) {
        foreach (var cc in note.Components) {
            // Components are matched on the Id and Direction pair; SingleOrDefault throws if the
            // budget holds two components that share both.
            var p = budget.Components.SingleOrDefault(x => x.Id == cc.Id
                && x.Direction == cc.Direction);
            Require(p != null, "componente estraneo alla nota");
            p.Amount += sign * cc.Amount;
            // Advance components other than the pension ledger also move the Rounding of the
            // advance whose SourceHash equals cc.Main, weighted by Direction. For example, sign
            // -1, Direction 1 and Amount 2.50 lower Rounding by 2.50; if no advance matches, only
            // the component changes.
            if (cc.Id.StartsWith("Advance:") && cc.Id != AdvancePensionLedger.Id) {
                var a = budget.Advances.SingleOrDefault(i => i.SourceHash == cc.Main);
                if (a != null)
                    a.Rounding += sign * cc.Direction * cc.Amount;
            }
        }
        foreach (var ca in note.Work) {
            var p = budget.Work.SingleOrDefault(x => WorkAllocationKey(x) == WorkAllocationKey(ca));
            Require(p != null, "ambito lavori estraneo alla nota");
            p.Net += sign * ca.Net;
        }
        foreach (var ca in note.Advances) {
            // Advances are identified by number plus calendar date, with the time of day ignored.
            var p = budget.Advances.SingleOrDefault(x => x.Number == ca.Number
                && x.Date.Date == ca.Date.Date);
            Require(p != null, "anticipo fatturato esatto non trovato");
            foreach (var at in ca.Amounts) {
                var pt = p.Amounts.SingleOrDefault(x => Equals(AdvanceTaxAmountKey(x),
                    AdvanceTaxAmountKey(at)));
                Require(pt != null, "aliquota dell’anticipo non trovata");
                pt.Net += sign * at.Net;
            }
            foreach (var aw in ca.Withholdings) {
                var pw = p.Withholdings.SingleOrDefault(x => x.Same(aw));
                Require(pw != null, "componente dell’anticipo non trovata");
                pw.Amount += sign * aw.Amount;
            }
            // The pension share is shifted by AdvancePensionLedger with the same sign.
            AdvancePensionLedger.Shift(p, ca, sign);
        }
    }

    /// <summary>
    /// o is the original budget and c is the note budget; every note amount must exist in o and
    /// stay within o's residue.
    /// </summary>
    static void ValidateAgainst(Budget o, Budget c) {
        // Ids must be unique in the note even when their directions differ.
        Require(c.Components.Select(x => x.Id).Distinct().Count()
            == c.Components.Count, "componente ripetuto");
        foreach (var cc in c.Components) {
            // Unlike ApplyScaled, this match uses Id alone, and the direction is then compared
            // separately.
            var p = o.Components.SingleOrDefault(x => x.Id == cc.Id);
            // The amount must be positive, already rounded and at most the residue; with a residue
            // of 100.00, a note of 100.00 passes and 100.01 fails.
            Require(p != null && cc.Direction == p.Direction
                && cc.Amount > 0 && cc.Amount
                == FatturaData.RoundAmount(cc.Amount) && cc.Amount <= p.Amount,
                "componente di nota non valido o eccedente");
        }
        Require(c.Work.Select(WorkAllocationKey).Distinct().Count()
            == c.Work.Count
            && c.Advances.Select(x => (x.Number, x.Date.Date)).Distinct().Count()
            == c.Advances.Count, "ambito o anticipo ripetuto");
        foreach (var cc in c.Work) {
            var p = o.Work.SingleOrDefault(x => WorkAllocationKey(x) == WorkAllocationKey(cc));
            Require(p != null && cc.Net > 0 && cc.Net
                == FatturaData.RoundAmount(cc.Net) && cc.Net <= p.Net,
                "ambito di nota non valido o eccedente");
            // The copy takes the original Net, so the two JSON strings are equal only when every
            // other field matches the original scope.
            var same = cc.Copy();
            same.Net = p.Net;
            Require(JsonSerializer.Serialize(same)
                == JsonSerializer.Serialize(p),
                "descrizione d’ambito non identica all’originale");
        }
        foreach (var ca in c.Advances) {
            var p = o.Advances.SingleOrDefault(x => x.Number == ca.Number
                && x.Date.Date == ca.Date.Date);
            Require(p != null, "anticipo di nota non fatturato");
            // The note's pension part is normalized against the original before it is validated.
            AdvancePensionLedger.Validate(p, AdvancePensionLedger.Normalize(p, ca));
            // The note's rounding may not exceed the original's in size and must share its sign
            // unless it is zero; with an original of -0.03, -0.02 passes and +0.01 fails.
            Require(Math.Abs(ca.Rounding) <= Math.Abs(p.Rounding)
                && (ca.Rounding == 0 || Math.Sign(ca.Rounding)
                == Math.Sign(p.Rounding)), "rounding di nota non proporzionale");
            foreach (var aw in ca.Withholdings) {
                var pw = p.Withholdings.SingleOrDefault(x => x.Same(aw));
                Require(pw != null && aw.Amount > 0
                    && aw.Amount <= pw.Amount, "casse multiple di nota invalida");
            }
            foreach (var at in ca.Amounts) {
                var pt = p.Amounts.SingleOrDefault(x => Equals(AdvanceTaxAmountKey(x),
                    AdvanceTaxAmountKey(at)));
                Require(pt != null && at.Net > 0 && at.Net <= pt.Net,
                    "aliquote multiple di nota invalide");
            }
        }
    }

    /// <summary>
    /// Walks CorrectionOfId links from the original's identity through the warning-free archive
    /// entries. The walk stops when an id is missing or already in the set, which also ends cycles;
    /// a null original gives an empty set.
    /// </summary>
    static HashSet<string> CollectCorrectionChain(InvoiceArchive a, string? original) {
        var chain = new HashSet<string>();
        var seen = LoadWarningFree(a);
        string cur = original == null ? string.Empty : InvoiceArchive.Identity(original);
        while (cur.Length > 0 && chain.Add(cur))
            cur = seen.FirstOrDefault(f => f.Id == cur)
                ?.CorrectionOfId ?? string.Empty;
        return chain;
    }

    /// <summary>
    /// Rejects any budget in which a component, work scope, advance rate or withholding has a
    /// negative residue.
    /// </summary>
    static void ValidateBudget(Budget b) {
        Require(b.Components.All(x => x.Amount >= 0) && b.Work.All(x => x.Net >= 0)
            && b.Advances.All(x => x.Amounts.All(t => t.Net >= 0)
            && x.Withholdings.All(w => w.Amount >= 0)),
            "residuo della fattura originale negativo");
    }

    /// <summary>
    /// Without explicit Rows, each (rate, nature) pair gets one line whose amount is the sum of the
    /// note's work and advance amounts. The label is the nature code, or the rate formatted with
    /// two decimals, so rate 22 with no nature reads "22.00%".
    /// </summary>
    static List<Linea> BuildNoteLines(FatturaData f, AllocationNote n) {
        if (n.Rows != null) return BuildLineItems(f, n);
        var amounts = new Dictionary<(decimal Rate, string Nature), decimal>();
        var labels = f.VatSummaries(true)
            .GroupBy(v => (v.Rate, v.Nature ?? string.Empty))
            .ToDictionary(g => g.Key, g => g.Key.Item2.Length > 0 ? g.Key.Item2
                : g.Key.Item1.ToString("0.00", CultureInfo.InvariantCulture) + "%");
        void Add(decimal rate, string nature, decimal amount) =>
            amounts[(rate, nature)] = amounts.GetValueOrDefault((rate, nature)) + amount;
        foreach (var w in n.Work) {
            var line = f.Linee.Single(l => l.Numero == w.InvoiceLine);
            Add(line.AliquotaIva, line.Natura ?? string.Empty, w.Net);
        }
        // When the note uses the work source, advance amounts are subtracted from the work
        // amounts; otherwise they are added.
        foreach (var ad in n.Advances)
            foreach (var t in ad.Amounts)
                Add(t.Rate, t.Nature, (UsesWorkSource(n) ? -1 : 1) * t.Net);
        // Example: work of 100 and an advance of 30, both at 22%, give 70; an advance of 120 would
        // give -20 and fail.
        Require(amounts.Count > 0 && amounts.All(x => x.Value >= 0),
            "importi di nota per aliquota non validi");
        // Pairs that sum to zero are dropped, and the remaining lines are numbered from 1. A pair
        // with no label uses the bare reason as its description.
        return amounts.Where(x => x.Value != 0).Select((x, i) => new Linea {
            Numero = i + 1,
            Descrizione = labels.TryGetValue(x.Key, out var label)
                ? $"{n.Reason} ({label})" : n.Reason,
            Quantita = 1,
            PrezzoUnitario = x.Value,
            AliquotaIva = x.Key.Rate,
            Natura = x.Key.Nature.Length > 0 ? x.Key.Nature : null
        }).ToList();
    }

    public static FatturaData Prepare(InvoiceArchive a, string sourcePath,
        string type, decimal percent, string reason, string number, DateTime date,
        string? cumulativeBaseHash = null) {
        // The percentage must lie in (0, 100] with at most two decimals, so 12.5 passes and 12.345
        // fails.
        Require(percent > 0 && percent <= 100
            && percent == decimal.Round(percent, 2),
            "percentuale nota non valida");
        var draft = BuildAllocationData(a, sourcePath, type, percent, reason, number,
            date, cumulativeBaseHash);
        // A draft built by BuildAllocationData takes precedence over the scaling path below.
        if (draft != null) return draft;
        var original = ResolveCheckedInvoice(a, sourcePath, type, cumulativeBaseHash);
        var sourceHash = InvoiceArchive.FileHash(sourcePath);
        // A credit note is based on its own source; a debit note takes the base of the note
        // carried by its source, or an empty string if the source has none.
        var baseHash = type == "TD04" ? sourceHash
            : original.AllocationNote?.BaseHash ?? string.Empty;
        var o = Base(a, baseHash);
        var p = Available(a, sourcePath, type, null, cumulativeBaseHash);
        var note = new AllocationNote { BaseHash = baseHash,
            SourceHash = sourceHash, SourceNumber = original.Documento.Numero,
            SourceDate = original.Documento.Data,
            Kind = type == "TD04" ? AllocationNote.CreditNote : AllocationNote.DebitNote,
            Reason = reason.Trim() };
        foreach (var w in p.Work) {
            var x = w.Copy();
            // At 100% the exact residue is kept, avoiding a rounding step; otherwise 33.33% of
            // 100.00 gives 33.33. Scopes that round to zero are left out.
            x.Net = percent == 100 ? w.Net : FatturaData.RoundAmount(w.Net
                * percent / 100);
            if (x.Net > 0) note.Work.Add(x);
        }
        var f = CreateBudget(o, baseHash);
        foreach (var ad in p.Advances) {
            // Each rate is scaled and rounded on its own, and an advance whose scaled total is not
            // positive is skipped.
            var raw = ad.Amounts.Select(t => percent == 100 ? t.Net
                : FatturaData.RoundAmount(t.Net * percent / 100)).ToArray();
            if (raw.Sum() <= 0) continue;
            var source = ResolveInvoicedAdvance(a, f.Advances.Single(x => x.Number == ad.Number
                && x.Date.Date == ad.Date.Date));
            note.Advances.Add(PartialAdvanceLedger.SelectAmounts(source, ad, raw));
        }
        note.ReviewedDate = date.Date;
        // The review date is set to the note date before the draft is built and checked, and the
        // draft is checked without requiring the reviewed flag.
        var final = Draft(o, note, number, date.Date);
        CheckShape(a, final, false);
        return final;
    }

    /// <summary>
    /// The anonymous object gives value equality for line comparison; null texts count as empty,
    /// and adjustments are compared only by their count.
    /// </summary>
    static object LineKey(Linea x) => new
    {
        x.Numero, x.Descrizione, x.Quantita, UnitaMisura = x.UnitaMisura ?? string.Empty,
        x.PrezzoUnitario, x.AliquotaIva, Natura = x.Natura ?? string.Empty,
        Riferimento = x.Riferimento ?? string.Empty,
        x.Withholding, x.IsStampCharge, Adjustments = x.Adjustments.Count
    };

    public static void CheckShape(InvoiceArchive a, FatturaData f,
        bool requireReviewed = true) {
        var n = f.AllocationNote ?? throw new UserActionException("Nota assente");
        // Notes that carry Credits are validated by ValidateAllocationNote instead of the checks
        // below.
        if (n.Credits != null) { ValidateAllocationNote(a, f, requireReviewed); return; }
        Require(n.CumulativeOriginals == null && n.CreditLineCounts == null
            && n.CreditLineReferences == null
            && n.CreditContributionReferences == null
            && n.CreditTotals == null, "crediti cumulativi non ammessi qui");
        if (n.NoteStamp is { } sp) Require(Enum.IsDefined(sp.Mode)
            && !sp.ChargeCustomer && !sp.SubjectToWithholding
            && !sp.IncludeInContributionBase, "bollo di nota non riconosciuto da scheda tecnica");
        Require((n.Kind == AllocationNote.CreditNote || n.Kind == AllocationNote.DebitNote)
            && (!requireReviewed || (n.Reviewed && n.ReviewedDate.Date
            == f.Documento.Data.Date)) && n.Reason.Trim().Length is > 0 and <= 120,
            "nota non revisionata o causale non valida");
        var o = Base(a, n.BaseHash);
        var s = FindByHash(a, n.SourceHash);
        // The note date must fall between the source invoice's date and today.
        Require(s.Number == n.SourceNumber && s.Date.Date == n.SourceDate.Date
            && f.Documento.Data.Date >= n.SourceDate.Date
            && f.Documento.Data.Date <= DateTime.Today,
            "fattura sorgente o data nota non coerenti");
        var baseOriginal = n.Kind == AllocationNote.DebitNote ? ResolveRestoreBase(a, n.SourceHash, n.BaseHash)
            : null;
        // A credit note must be its own base; a debit note must restore a TD04 credit note that
        // has the same base.
        Require(n.Kind == AllocationNote.CreditNote ? n.SourceHash == n.BaseHash
            : baseOriginal?.AllocationNote?.BaseHash == n.BaseHash
            && baseOriginal.AllocationNote.Kind == AllocationNote.CreditNote
            && baseOriginal.Documento.TipoDocumento == "TD04",
            "fonte di addebito non canonica");
        // Work-source mode is allowed only when the original has work allocations.
        Require((o.WorkAllocations?.Count > 0) == UsesWorkSource(n),
            "anticipi non compatibili con il tipo di fattura");
        ValidateAgainst(CreateBudget(o, n.BaseHash), NoteBudget(n));
        ValidateAllocationNote(a, o, n);
        foreach (var ad in n.Advances)
            PartialAdvanceLedger.ValidatePortion(ResolveInvoicedAdvance(a,
                CreateBudget(o, n.BaseHash).Advances.Single(x => x.Number == ad.Number
                && x.Date.Date == ad.Date.Date)), ad);
        // The canonical draft is rebuilt with the stored number and date, so any change to the
        // stored invoice outside these rules fails the comparisons below.
        var b = Draft(o, n, f.Documento.Numero, f.Documento.Data);
        Require(SameCompany(f.Cedente, o.Cedente) && f.Cessionario.MatchesTaxIdentity(o.Cessionario)
            && f.Documento.TipoDocumento == b.Documento.TipoDocumento
            && f.Documento.Divisa == "EUR" && f.RelatedInvoice == b.RelatedInvoice
            && f.WorkAllocations == null && f.InvoicedAdvances.Count == 0
            && SameWithholdingsAndContributions(f, b) && f.DocumentAdjustments.Count == 0
            && f.EffectiveRounding == b.EffectiveRounding, "nota non canonica");
        Require(f.Linee.Select(LineKey).SequenceEqual(b.Linee.Select(LineKey))
            && f.StampCharged == 0 && HaveSameStamp(f, b)
            && f.VatPayment.Code == b.VatPayment.Code && SameDocumentReferences(f, b)
            && f.WorkProgressPhases.SequenceEqual(b.WorkProgressPhases),
            "elementi canonici non identici");
        // A note that passes every other check is still rejected when its net payable is zero or
        // less.
        Require(f.NetPayable > 0, "nota senza importo netto da pagare");
    }

    public static void Validate(InvoiceArchive a, FatturaData f,
        string? exclude = null) {
        // Invoices without a note are not checked; cumulative notes are validated as a series that
        // honours exclude.
        if (f.AllocationNote == null) return;
        if (IsCumulative(f)) ValidateNoteSeries(a, f, exclude);
        else ValidateAllocationNote(a, f, exclude, false);
    }
}
