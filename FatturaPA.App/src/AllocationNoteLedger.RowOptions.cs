/*
 * Builds the target rows a partial variation note can allocate against, checks submitted note rows
 * against them, and turns accepted rows back into a budget. BuildAllocationRows turns the budget's
 * work rows, the invoice's root contributions, and each advance's archived lines, contributions
 * and adjustment terms into RowOption entries with prefixed Ids. Rows refer to options through
 * Target, which must equal an option Id. AccumulateRowAmounts moves each option's Net and Quantity
 * by the rows that target it, and ValidateRowsAgainstNotes checks rows against those running
 * figures. BuildBudget maps the rows to work rows, advance amounts, pensions and rescaled
 * withholdings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using FatturaPA.Core;

namespace FatturaPA.App;

public static partial class AllocationNoteLedger
{
    /// <summary>
    /// The result holds work rows from the budget, root contributions when work rows exist, and
    /// advance rows whose computed share is nonzero; it then requires every Description to be
    /// unique and sets each option's Effect.
    /// </summary>
    private static List<RowOption> BuildAllocationRows(InvoiceArchive archive, FatturaData invoice, string baseHash)
    {
        var options = new List<RowOption>();
        var budget = CreateBudget(invoice, baseHash);
        foreach (var row in budget.Work) {
            // Single throws unless exactly one invoice line carries the work row's line number.
            var line = invoice.Linee.Single(i => i.Numero == row.InvoiceLine);
            Require(line.NetAmount > 0 && line.Quantita > 0, "La voce di avanzamento non può variare.");
            // Quantity follows the work row's share of the line net: a line of 10 units for 1000
            // with a row net of 250 gives 2.5 units.
            options.Add(new()
            {
                Id = "work:" + row.SalId + ":" + row.RowId, Description = "AVANZAMENTO SAL " + row.SalNumber + " · linea " + line.Numero + " · " + line.Descrizione,
                Unit = line.UnitaMisura ?? "", Rate = line.AliquotaIva, Nature = line.Natura ?? "", Reference = line.Riferimento ?? "",
                Withholding = line.Withholding, FullNet = row.Net, FullQuantity = line.Quantita * row.Net / line.NetAmount,
                Net = row.Net, Quantity = line.Quantita * row.Net / line.NetAmount, Work = row, Line = line.Numero
            });
        }
        // Root contributions are offered only when the invoice has work rows, one per contribution
        // with a positive amount, priced as one unit.
        if (budget.Work.Count > 0) for (int cp = 0; cp < invoice.Contributions.Count; cp++) {
            var c = invoice.Contributions[cp];
            var amount = c.Amount(invoice);
            if (amount <= 0) continue;
            options.Add(new()
            {
                Id = "root:" + cp, Description = "RIDUZIONE " + c.Type + " " + c.Rate.ToString("0.##") + "%",
                Unit = "%", Rate = c.VatRate, Nature = c.Nature, Reference = c.Reference, Withholding = c.SubjectToWithholding,
                FullNet = amount, Net = amount, FullQuantity = 1, Quantity = 1, RootContribution = true, ContributionIndex = cp
            });
        }
        // Each advance is rebuilt from the archived invoice its SourceHash points to, so the
        // archive must hold that invoice.
        foreach (var advance in budget.Advances)
        {
            var archived = FindByHash(archive, advance.SourceHash);
            var prior = EditableInvoice.ReadForVariation(archived.XmlPath);
            var priorAdvance = InvoicedAdvanceRules.FromInvoice(prior, advance.SourceHash);
            var portion = AdvancePensionLedger.Normalize(priorAdvance, advance);
            var terms = prior.DocumentAdjustmentLines();
            // For each tax bucket of the advance, candidates are the prior invoice's lines,
            // contributions and adjustment terms whose rate, nature, reference and withholding
            // flag all match the bucket.
            foreach (var tax in advance.Amounts)
            {
                var local = new List<RowOption>();
                foreach (var line in prior.Linee.Where(l => l.AliquotaIva == tax.Rate && (l.Natura ?? "") == tax.Nature && SameText(l.Riferimento, tax.Reference) && l.Withholding == tax.Withholding).OrderBy(i => i.Numero))
                {
                    Require(line.NetAmount > 0 && line.Quantita > 0, "Riga anticipo non valida.");
                    local.Add(new()
                    {
                        Id = "advance:" + advance.SourceHash + ":" + line.Numero, Description = "ANTICIPO " + advance.Number + " · linea " + line.Numero + " · " + line.Descrizione,
                        Unit = line.UnitaMisura ?? "", Rate = line.AliquotaIva, Nature = line.Natura ?? "", Reference = line.Riferimento ?? "",
                        Withholding = line.Withholding, FullNet = line.NetAmount, FullQuantity = line.Quantita,
                        Advance = advance, Tax = tax, Line = line.Numero
                    });
                }
                for (int cp = 0; cp < prior.Contributions.Count; cp++)
                {
                    var c = prior.Contributions[cp];
                    if (c.VatRate != tax.Rate || c.Nature != tax.Nature || !SameText(c.Reference, tax.Reference) || c.SubjectToWithholding != tax.Withholding || c.Amount(prior) <= 0) continue;
                    local.Add(new()
                    {
                        Id = "advroot:" + advance.SourceHash + ":" + cp, Description = "ANTICIPO " + advance.Number + " · RIDUZIONE " + c.Type + " " + c.Rate.ToString("0.##") + "%",
                        Unit = "%", Rate = c.VatRate, Nature = c.Nature, Reference = c.Reference, Withholding = c.SubjectToWithholding,
                        FullNet = c.Amount(prior), FullQuantity = 1, Advance = advance, Tax = tax, ContributionIndex = cp
                    });
                }
                for (int i = 0; i < terms.Count; i++)
                {
                    var line = terms[i];
                    if (line.AliquotaIva != tax.Rate || (line.Natura ?? "") != tax.Nature || !SameText(line.Riferimento ?? "", tax.Reference) || line.Withholding != tax.Withholding) continue;
                    // Adjustment terms keep their magnitude as FullNet and their sign in
                    // FiscalSign, which later decides the Effect.
                    local.Add(new()
                    {
                        Id = "advterm:" + advance.SourceHash + ":" + i, Description = "ANTICIPO " + advance.Number + " · " + line.Descrizione + " (TERMINE FISCALE)",
                        Unit = "%", Rate = tax.Rate, Nature = tax.Nature, Reference = tax.Reference, Withholding = tax.Withholding,
                        FullNet = Math.Abs(line.NetAmount), FullQuantity = 1, Advance = advance, Tax = tax, FiscalSign = Math.Sign(line.NetAmount)
                    });
                }
                Require(local.Count > 0, "Riga anticipo non trovata nell'archivio.");
                // Rows with a non-negative ContributionIndex start from the pension amount the
                // normalized portion records for the same type and rate, or 0 if none.
                var shares = new decimal[local.Count];
                for (int i = 0; i < local.Count; i++)
                if (local[i].ContributionIndex >= 0) shares[i] = portion.Pensions?.SingleOrDefault(p => p.Type == prior.Contributions[local[i].ContributionIndex].Type && p.Rate == prior.Contributions[local[i].ContributionIndex].VatRate)?.Amount ?? 0;
                // target is what the bucket still has to cover once the recorded contribution
                // amounts are taken out.
                var target = tax.Net - shares.Sum();
                Require(target >= 0, "Contributo anticipo non valido.");
                // totalAdvance is the advance's full taxable amount for this bucket less its
                // VAT-subject pensions, the base each term is scaled against.
                var totalAdvanceTaxable = priorAdvance.Amounts.Single(a => a.Rate == tax.Rate && (a.Nature ?? "") == tax.Nature && SameText(a.Reference, tax.Reference) && a.Withholding == tax.Withholding).Net;
                var totalPension = priorAdvance.Pensions?.Where(p => p.Rate == tax.Rate && p.SubjectToVat && SameText(p.Reference, tax.Reference)).Sum(p => p.Amount) ?? 0m;
                var totalAdvance = totalAdvanceTaxable - totalPension;
                // Each term gets its proportional part of the target: a term of 2 with target 500
                // and totalAdvance 1000 becomes 1.00; a zero totalAdvance is only allowed when the
                // target is also 0.
                for (int i = 0; i < local.Count; i++) if (local[i].Id.StartsWith("advterm:")) { Require(totalAdvance > 0 || target == 0, "Impossibile assegnare il contributo."); shares[i] = totalAdvance == 0 ? 0 : FatturaData.RoundAmount(local[i].FullNet * target / totalAdvance); }
                // The fiscal-term shares are subtracted from the target. Contribution amounts were
                // already taken out of the target above.
                var residual = target - Enumerable.Range(0, local.Count).Where(i => local[i].Id.StartsWith("advterm:")).Sum(i => shares[i]);
                var editable = Enumerable.Range(0, local.Count).Where(i => !local[i].Id.StartsWith("advterm:") && shares[i] == 0).ToArray();
                // The residual goes to the line rows and to the contribution rows with no recorded
                // amount; recorded amounts stay. It is spread in proportion to each row's FullNet.
                if (residual > 0) { Require(editable.Length > 0, "Contributo anticipo non assegnabile."); var adjusted = SplitProportionally(residual, editable.Select(i => local[i].FullNet).ToArray()); for (int j = 0; j < editable.Length; j++) shares[editable[j]] = adjusted[j]; }
                // Rows whose share stays 0 are dropped. Quantity is rescaled before FullNet is
                // overwritten, so a line of 4 units for 400 given a share of 100 becomes 1 unit
                // for 100, with Net and Quantity starting at those full values.
                for (int i = 0; i < local.Count; i++) if (shares[i] != 0)
                {
                    var old = local[i];
                    old.FullQuantity *= shares[i] / old.FullNet;
                    old.FullNet = shares[i]; old.Net = old.FullNet; old.Quantity = old.FullQuantity;
                    if (budget.Work.Count > 0) old.Description += " · origine fatture";
                    options.Add(old);
                }
            }
        }
        FillRowOptions(invoice, baseHash, options);
        // Descriptions must be unique across all options, including any added by FillRowOptions.
        Require(options.Select(o => o.Description).Distinct().Count() == options.Count, "Descrizioni righe di destinazione duplicate.");
        // The sign is FiscalSign, flipped when the invoice has work allocations and the Id is
        // source-hash prefixed or a root contribution other than root:0; a null WorkAllocations
        // compares as false. A negative sign gives abbuono, anything else addebito.
        foreach (var option in options) { var sign = option.FiscalSign * (invoice.WorkAllocations?.Count > 0 && (IsSourceHashPrefixed(option.Id) || option.Id.StartsWith("root:") && option.Id != "root:0") ? -1 : 1); option.Effect = sign < 0 ? "abbuono" : "addebito"; }
        return options;
    }
    /// <summary>
    /// Every row's Target must match one option Id; sign sets the direction, so -1 takes rows off
    /// the options' Net and Quantity and +1 adds them back.
    /// </summary>
    private static void AccumulateRowAmounts(List<RowOption> options, IEnumerable<AllocationNoteRow> rows, decimal sign)
    {
        foreach (var row in rows)
        {
            var option = options.SingleOrDefault(o => o.Id == row.Target);
            Require(option != null, "Origine fatture non presente nella destinazione.");
            option.Net += sign * row.Net;
            option.Quantity += sign * row.Quantity;
        }
    }
    private static void ValidateRowOptions(List<RowOption> options)
    {
        // FullNet and FullQuantity must be positive because quantity and net are later converted
        // through their ratio.
        Require(options.All(o => o.FullNet > 0 && o.FullQuantity > 0), "Righe di destinazione non valide.");
    }
    private static void ValidateRowsAgainstNotes(List<RowOption> options, IReadOnlyList<AllocationNoteRow> rows)
    {
        // Rows must be non-empty, and no two may share the same Mode, serialized RemovedLines and
        // Fingerprint.
        Require(rows.Count > 0 && rows.Select(r => r.Mode.ToString() + JsonSerializer.Serialize(r.RemovedLines) + r.Fingerprint).Distinct().Count() == rows.Count, "Variazione duplicata o non valida.");
        foreach (var row in rows)
        {
            var option = options.SingleOrDefault(o => o.Id == row.Target);
            // Net must be positive, already rounded, and within the remaining net. For QuantitaPartita,
            // quantity may have at most 8 decimals. Quantity may exceed the remainder by at most
            // 1e-8.
            Require(option != null && (row.Mode == "ImportoPartita" || row.Mode == "QuantitaPartita") && row.Net > 0 && row.Net == FatturaData.RoundAmount(row.Net) && row.Quantity > 0 && (row.Mode != "QuantitaPartita" || decimal.Round(row.Quantity, 8) == row.Quantity) && row.Net <= option.Net && row.Quantity <= option.Quantity + .00000001m, "Riga variazione non valida.");
            // The quantity priced at the option's unit rate must match the net within about one
            // cent: with FullNet 1000 and FullQuantity 10, 2.5 units accept a net from 249.99 to
            // 250.01.
            Require(Math.Abs(row.Quantity * option.FullNet / option.FullQuantity - row.Net) <= .01000001m, "Quantità e importo non sono proporzionali.");
        }
    }
    /// <summary>
    /// Builds the budget the accepted rows describe: work rows copied with the row's net, and every
    /// previous advance with a positive total re-selected and rescaled.
    /// </summary>
    private static Budget BuildBudget(InvoiceArchive archive, FatturaData previous, string baseHash, List<RowOption> options, IReadOnlyList<AllocationNoteRow> rows)
    {
        // Components fall back to an empty list when SelectComponentsForRows returns null.
        var budget = new Budget { Components = SelectComponentsForRows(previous, baseHash, rows) ?? [] };
        // Single requires each row's Target to name exactly one option; only options carrying a
        // work row contribute to budget.Work.
        foreach (var row in rows) { var option = options.Single(original => original.Id == row.Target); if (option.Work != null) { var copy = option.Work.Copy(); copy.Net = row.Net; budget.Work.Add(copy); } }
        foreach (var old in CreateBudget(previous, baseHash).Advances)
        {
            var values = old.Amounts.Select(a => a.Net).ToArray();
            // A negative advance amount is rejected, and an advance whose amounts sum to zero is
            // left out.
            Require(values.All(v => v >= 0), "Importo anticipo quadro non valido.");
            if (values.Sum() <= 0) continue;
            var advance = PartialAdvanceLedger.SelectAmounts(ResolveInvoicedAdvance(archive, old), old, values);
            // The new Rounding keeps the old sign and takes the net of the row targeting the
            // advterm Id built from the hash and the absolute old Rounding, or 0 when no row
            // targets it.
            advance.Rounding = Math.Sign(old.Rounding) * (rows.SingleOrDefault(r => r.Target == "advterm:" + advance.SourceHash + ":" + Math.Abs(old.Rounding))?.Net ?? 0m);
            // A changed Rounding turns a full advance into a partial one, with OriginalNet taken
            // from the archived advance.
            if (!advance.IsPartial && advance.Rounding != old.Rounding) { advance.IsPartial = true; advance.OriginalNet = ResolveInvoicedAdvance(archive, old).Net; }
            // Each old pension at index i gets the summed net of rows whose StateKey is the
            // advterm Id for that index; pensions with no positive net are dropped.
            if (old.Pensions != null) { advance.Pensions = []; for (int i = 0; i < old.Pensions.Count; i++) { var net = rows.Where((_, row) => rows[row].StateKey == "advterm:" + advance.SourceHash + ":" + i).Sum(r => r.Net); if (net > 0) { var pension = old.Pensions[i].Copy(); pension.Amount = net; advance.Pensions.Add(pension); } } }
            advance.Withholdings = old.Withholdings.Select(w => w.Copy()).ToList();
            // fullTaxTotal is the old withholding-subject taxable amount, the starting point of
            // the old base.
            var fullTaxTotal = old.Amounts.Where(a => a.Withholding).Sum(a => a.Net);
            for (int i = 0; i < advance.Withholdings.Count; i++)
            {
                // Single requires the old withholdings to be unique by Reason and Type.
                var original = old.Withholdings.Single(w => w.Reason == advance.Withholdings[i].Reason && w.Type == advance.Withholdings[i].Type);
                // When IncludePensions is false, VAT-subject pensions come off both bases. The
                // amount scales by new base over old: 200 withheld on a base of 1000 becomes 50 on
                // a base of 250.
                var oldBase = fullTaxTotal - (advance.Withholdings[i].IncludePensions == false ? old.Pensions?.Where(p => p.SubjectToVat).Sum(p => p.Amount) ?? 0m : 0m);
                var newBase = advance.Amounts.Where(a => a.Withholding).Sum(a => a.Net) - (advance.Withholdings[i].IncludePensions == false ? advance.Pensions?.Where(p => p.SubjectToVat).Sum(p => p.Amount) ?? 0m : 0m);
                advance.Withholdings[i].Amount = oldBase > 0 ? FatturaData.RoundAmount(original.Amount * newBase / oldBase) : 0;
            }
            // Withholdings that scale to 0 are dropped from the advance.
            advance.Withholdings = advance.Withholdings.Where(w => w.Amount > 0).ToList();
            budget.Advances.Add(advance);
        }
        return budget;
    }
    /// <summary>
    /// Ordinal comparison that treats null and empty text as equal.
    /// </summary>
    private static bool SameText(string left, string right) => string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.Ordinal);
}
