/*
 * Validates and builds the withholding and pension-contribution part of a variation note that
 * adjusts an earlier invoice, and renders the note's Italian text for the PDF. Base finds the
 * earlier invoice by file hash and checks it against the archive and its SDI movements.
 * BuildAllocationNote then copies retained contributions and withholdings into the result invoice,
 * using RequiresAdvanceMatch to decide whether that work is needed. UsesWorkSource chooses between
 * two row formats and two ways of sharing out the withholding. Every failed check goes through
 * Require, which throws UserActionException with the given message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FatturaPA.Core;

namespace FatturaPA.App;

public static partial class AllocationNoteLedger
{
	/// <summary>
	/// True when the note's own work list names the job, or when the note uses the work source and
	/// the base invoice has a "J:"+job allocation row; Base is loaded only in that second case, and
	/// it can throw.
	/// </summary>
	public static bool RefersJob(InvoiceArchive archive, Entry entry, string job) =>
		entry.Data.AllocationNote.Work.Any(w => w.JobId == job) ||
			(UsesWorkSource(entry.Data.AllocationNote) && Base(archive, entry.Data.AllocationNote.BaseHash).WorkAllocations.Any(r => r.RowId == "J:" + job));

	/// <summary>
	/// Any withholding, any contribution, or any invoiced advance carrying a withholding tax item
	/// is enough to need row-by-row matching.
	/// </summary>
	static bool RequiresAdvanceMatch(FatturaData data) => data.Withholdings.Count > 0 || data.Contributions.Count > 0 || data.InvoicedAdvances.Any(a => a.TaxItems.Any(t => t.Withholding));

	/// <summary>
	/// Keys are compared in sequence, so the same references in a different order count as
	/// different.
	/// </summary>
	static bool SameDocumentReferences(FatturaData actual, FatturaData base_) =>
		actual.DocumentReferences.Select(ReferenceKey).SequenceEqual(base_.DocumentReferences.Select(ReferenceKey));

	/// <summary>
	/// Tuples, including the computed amounts, are compared position by position, so a reordered
	/// list fails the comparison.
	/// </summary>
	static bool SameWithholdingsAndContributions(FatturaData actual, FatturaData base_) =>
		actual.Withholdings.Select(w => (w.Nature, w.Reference, w.Rate, w.Amount(actual)))
			.SequenceEqual(base_.Withholdings.Select(w => (w.Nature, w.Reference, w.Rate, w.Amount(base_)))) &&
		actual.Contributions.Select(c => (c.Rate, c.SubjectToWithholding, SalLedger.PensionContributionBase(actual, c)))
			.SequenceEqual(base_.Contributions.Select(c => (c.Rate, c.SubjectToWithholding, SalLedger.PensionContributionBase(base_, c))));

	/// <summary>
	/// When matching is needed, nothing happens here and BuildAllocationNote derives the rows
	/// instead.
	/// </summary>
	static void ApplyBudgetToInvoice(FatturaData data, Budget budget)
	{
		if (!RequiresAdvanceMatch(data))
		{
			BuildNoteLines(data, new AllocationNote { Work = budget.Work, Advances = budget.Advances });
		}
	}

	static PensionContribution CopyContributionForNet(PensionContribution contribution, decimal net)
	{
		// The bound is decimal.MaxValue divided by 100, so net * 100 on the next line cannot
		// overflow.
		Require(contribution.Rate > 0 && net > 0 && net <= 792281625142643375935439503.35m, "Consistency with the previous variation");
		var copy = contribution.Copy();
		// The base is derived back from the net; for example, net 4.00 at rate 4 gives 4.00 * 100
		// / 4 = 100.00.
		copy.ManualBase = FatturaData.RoundAmount(net * 100 / contribution.Rate);
		// Rounding the base can lose precision, so the net is recomputed from it and any mismatch
		// is rejected.
		Require(FatturaData.RoundAmount(copy.ManualBase.Value * copy.Rate / 100) == net, "Consistency with the previous variation");
		return copy;
	}

	static void BuildAllocationNote(FatturaData data, AllocationNote note, FatturaData result)
	{
		// An early return also skips the flag clearing and the final totals check below.
		if (!RequiresAdvanceMatch(data)) return;
		Require(note.Rows is not null, "Explicit rows for the variation note");
		if (UsesWorkSource(note))
		{
			// Work-source contribution rows use the id "C:<index>", so "C:2" copies
			// data.Contributions[2].
			foreach (var r in note.Rows.Where(r => r.Id.StartsWith("C:", StringComparison.Ordinal)))
			{
				var i = int.Parse(r.Id.Substring(2, r.Id.Length - 2), CultureInfo.InvariantCulture);
				result.Contributions.Add(CopyContributionForNet(data.Contributions[i], r.Net));
			}
		}
		else
		{
			// Without the work source, ids have the form "C:<hash>:<index>", and the middle part
			// must equal the note's BaseHash.
			foreach (var r in note.Rows.Where(r => r.Id.StartsWith("C:", StringComparison.Ordinal)))
			{
				var parts = r.Id.Split(':');
				Require(parts[1] == note.BaseHash, "Retained pension contribution budget");
				var i = int.Parse(parts[2], CultureInfo.InvariantCulture);
				result.Contributions.Add(CopyContributionForNet(data.Contributions[i], r.Net));
			}
		}
		foreach (var actual in data.Withholdings)
		{
			decimal withholdingAmount;
			if (!UsesWorkSource(note))
			{
				// In advance mode, the retained amount is the sum of TaxBase over the advance
				// withholding items that match this withholding.
				withholdingAmount = note.Advances.SelectMany(a => a.WithholdingItems).Where(w => IncludeAdvanceWithholding(actual, w)).Sum(w => w.TaxBase);
			}
			else
			{
				// The total subject to withholding is the withholding lines, plus the stamp when
				// it is subject, plus the bases of contributions subject to withholding when the
				// withholding includes contributions.
				var commercial = data.CommercialLines().Where(l => l.Withholding).Sum(l => l.NetAmount) + (data.Stamp.SubjectToWithholding ? data.StampCharged : 0m);
				var contributions = actual.IncludeContributions
					? data.Contributions.Where(c => c.SubjectToWithholding).Sum(c => SalLedger.PensionContributionBase(data, c))
					: 0m;
				var allocated = commercial + contributions;
				var allocatedByRow = note.Rows
					.Where(r => r.Id.StartsWith("L:", StringComparison.Ordinal))
					.Sum(r => r.Net);
				var allocatedContributions = actual.IncludeContributions
					? result.Contributions.Where(c => c.SubjectToWithholding).Sum(c => SalLedger.PensionContributionBase(result, c))
					: 0m;
				var availableByRow = allocatedByRow + allocatedContributions;
				Require(allocated > 0 || availableByRow == 0, "Positive common withholding budget");
				var gross = FatturaData.RoundAmount(actual.Base(data) * actual.Rate / 100);
				// The gross withholding is shared out in proportion: with gross 200, an allocated
				// total of 1000 and row nets of 250, the result is 200 * 250 / 1000 = 50, and
				// matching advance items of 10 then leave 40.
				withholdingAmount = allocated == 0 ? 0 : FatturaData.RoundAmount(gross * availableByRow / allocated);
				withholdingAmount -= note.Advances.SelectMany(a => a.WithholdingItems).Where(w => IncludeAdvanceWithholding(actual, w)).Sum(w => w.TaxBase);
			}
			Require(withholdingAmount >= 0, "Zero or positive withholding basis");
			// Zero amounts are skipped, so no withholding with a zero amount is copied into the
			// result.
			if (withholdingAmount == 0) continue;
			Require(actual.Rate > 0, "Positive withholding rate");
			var retained = actual.Copy();
			retained.ManualBase = withholdingAmount * 100 / retained.Rate;
			result.Withholdings.Add(retained);
			// ManualBase is left unrounded, and the check refuses rates whose recomputed amount
			// differs from withholdingAmount.
			Require(retained.Amount(result) == withholdingAmount, "Exact retained withholding amount");
		}
		// When no withholding was retained, the withholding flags are cleared so that no line or
		// contribution still claims to be subject to one.
		if (result.Withholdings.Count == 0)
		{
			foreach (var line in result.Linee) line.Withholding = false;
			foreach (var contribution in result.Contributions) contribution.SubjectToWithholding = false;
		}
		// VAT summaries that include the extra parameter must have no negative net or tax, and the
		// net payable must be strictly positive.
		Require(result.VatSummaries(true).All(v => v.Net >= 0 && v.Tax >= 0) && result.NetPayable > 0, "Positive non-negative final invoice");
	}

	/// <summary>
	/// Yields lines lazily: a detailed recalculation block when matching is needed, and otherwise
	/// either a single reference-document block or a work and advance listing.
	/// </summary>
	public static IEnumerable<string> PdfNotes(FatturaData f)
	{
		if (RequiresAdvanceMatch(f))
		{
			var note = f.AllocationNote ?? new AllocationNote();
			// A note without explicit rows produces no lines at all, not even the totals.
			if (note.Rows is null) yield break;
			foreach (var r in note.Rows) yield return $"{r.No}: - [{r.Reason}], imponibile rettificato e ritenuta/contributo recalcolati.";
			foreach (var w in f.Withholdings)
			{
				// Despite its name, totalBase holds the gross withholding amount, that is the base
				// times the rate.
				var totalBase = FatturaData.RoundAmount(SalLedger.WithholdingBase(f, w) * w.Rate / 100);
				decimal value;
				if (UsesWorkSource(note))
				{
					var selected = note.Rows.Where(r => SalLedger.WrittenVatRows(note).Any(id => VariationNoteRowId(r.Id, note) == id)).ToList();
					var totalAllocated = selected.Sum(r => SalLedger.TaxBase(note, r));
					var rowBase = selected.Sum(r => Math.Abs(SalLedger.TaxBase(note, r)));
					// With mixed signs the ratio exceeds one: bases of 100 and -40 give 140 / 60,
					// while all-positive bases keep value equal to totalBase.
					value = totalAllocated == 0 ? 0 : FatturaData.RoundAmount(totalBase * rowBase / totalAllocated);
					value -= note.Advances.SelectMany(a => a.WithholdingItems).Where(x => IncludeAdvanceWithholding(w, x)).Sum(x => x.TaxBase);
				}
				else
				{
					// Only advances that match the base invoice count, and only their tax items
					// with the same nature, reference and rate and with the withholding flag set.
					var selected = note.Advances.Where(a => InvoiceVariations.BaseMatch(f, a)).ToList();
					var totalAllocated = selected.Sum(a => a.TaxItems.Where(t => t.Withholding && t.Nature == w.Nature && t.Reference == w.Reference && t.Rate == w.Rate).Sum(t => t.Taxable));
					var rowBase = selected.Sum(a => a.TaxItems.Where(t => t.Withholding && t.Nature == w.Nature && t.Reference == w.Reference && t.Rate == w.Rate).Sum(t => Math.Abs(t.Taxable)));
					value = totalAllocated == 0 ? 0 : FatturaData.RoundAmount(totalBase * rowBase / totalAllocated);
					// Only the selected advances are subtracted here, whereas the work branch
					// subtracts from all of note.Advances.
					value -= selected.Sum(a => a.WithholdingItems.Where(x => IncludeAdvanceWithholding(w, x)).Sum(x => x.TaxBase));
				}
				yield return $"Ritenuta [{w.Reason}]{FormatMoney(value)}";
			}
			for (var i = 0; i < f.VatSummaries().Count; i++)
			{
				var summary = f.VatSummaries()[i];
				// Summaries are numbered from 1 in the text.
				yield return $"VAT {i + 1}: imponibile rettificato EUR {FormatMoney(summary.Net)}";
				yield return $"VAT {i + 1}: IVA rettificata EUR {FormatMoney(summary.Tax)}";
			}
			yield return $"Netto da pagare: EUR {FormatMoney(f.NetPayable)}";
		}
		else
		{
			var note = f.AllocationNote;
			if (note is null) yield break;
			// The reference-document form is used only for exactly one invoiced advance with a
			// non-negative net payable.
			var invoice = f.InvoicedAdvances.Count == 1 && f.NetPayable >= 0 ? f.InvoicedAdvances[0] : null;
			if (invoice is not null)
			{
				yield return $"Documento di riferimento: documento {invoice.RelatedDocumentNumber}, emesso il {invoice.RelatedDocumentDate:yyyy-MM-dd}, riferimento {invoice.RelatedDocumentId}";
				// The amount due is printed only when it is not positive.
				yield return invoice.AmountDue > 0
					? $"Imponibile rettificato: EUR {FormatMoney(invoice.TaxableAmount)} - Imposta rettificata: EUR {FormatMoney(invoice.TaxAmount)}"
					: $"Importo dovuto rettificato: EUR {FormatMoney(invoice.AmountDue)} - Imponibile rettificato: EUR {FormatMoney(invoice.TaxableAmount)} - Imposta rettificata: EUR {FormatMoney(invoice.TaxAmount)}";
				if (note.Rows is not null) foreach (var row in note.Rows) yield return $"{row.No}: - [{row.Reason}]: {FormatMoney(row.Net)}";
				yield break;
			}
			foreach (var work in note.Work) yield return $"{work.SalNumber}: {work.SalDate:yyyy-MM-dd} - [{work.JobNumber}]: {FormatMoney(work.Net)}";
			foreach (var advance in note.Advances) yield return $"{advance.No}: - [{advance.Reason}], {advance.Percent.ToString("0.#####", CultureInfo.InvariantCulture)}%{AgentCommonData.GeneratedPercent(f)}: {FormatMoney(advance.Net)}";
		}
	}

	/// <summary>
	/// For each nature, reference and rate key, the amounts used by earlier notes minus the amounts
	/// restored by reversals must not exceed the base invoice's amount. For example, with 100
	/// available, 80 + 40 used and 30 restored, 90 is accepted. Any used key that the base lacks is
	/// rejected.
	/// </summary>
	static void CheckWithholdingTotals(FatturaData data, List<FatturaData> previous, List<FatturaData> reversals)
	{
		var available = data.Withholdings
			.GroupBy(w => (w.Nature, w.Reference, w.Rate))
			.ToDictionary(g => g.Key, g => g.Sum(w => w.Amount(data)));
		var used = previous
			.SelectMany(p => p.Withholdings.Select(w => (Key: (w.Nature, w.Reference, w.Rate), Amount: w.Amount(p))))
			.GroupBy(x => x.Key)
			.ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
		var restored = reversals
			.SelectMany(p => p.Withholdings.Select(w => (Key: (w.Nature, w.Reference, w.Rate), Amount: w.Amount(p))))
			.GroupBy(x => x.Key)
			.ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
		foreach (var entry in used)
		{
			Require(available.ContainsKey(entry.Key) && entry.Value - restored.GetValueOrDefault(entry.Key) <= available[entry.Key], "Retained pension contribution budget");
		}
	}

	/// <summary>
	/// The copy is a JSON round trip, so only members that System.Text.Json serializes are carried
	/// over.
	/// </summary>
	static T DeepCopy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));

	/// <summary>
	/// Companies are matched by country and VAT number only.
	/// </summary>
	static bool SameCompany(Company actual, Company previous) =>
		actual.Nazione == previous.Nazione && actual.PartitaIva == previous.PartitaIva;

	static (string, string) WorkAllocationKey(WorkAllocation allocation) => (allocation.SalId, allocation.RowId);

	static (decimal, string, string, bool) AdvanceTaxAmountKey(AdvanceTaxAmount amount) =>
		(amount.Rate, amount.Nature, amount.Reference, amount.Withholding);

	/// <summary>
	/// Finds the first matching descendant at any depth, or returns an empty string when there is
	/// none.
	/// </summary>
	static string ReadElementText(XContainer container, string name) =>
		container.Descendants(name).FirstOrDefault()?.Value ?? string.Empty;

	static void Require(bool condition, string message)
	{
		if (!condition) throw new UserActionException(message);
	}

	private static List<ArchivedInvoice> LoadWarningFree(InvoiceArchive archive)
	{
		// The check runs after loading because the warnings are read from the archive afterwards.
		var issued = archive.Load(false);
		Require(archive.Warnings.Count == 0, "Leggibilità dell'archivio");
		return issued;
	}

	public static bool Issued(InvoiceArchive archive, ArchivedInvoice invoice)
	{
		// The invoice counts as issued when an event was recorded for it.
		return invoice.Status != "EDITING" && archive.Events().Any(e => e.InvoiceId == invoice.Id);
	}

	private static void RejectIfSdiErrors(InvoiceArchive archive, ArchivedInvoice invoice)
	{
		// Only invoices being edited are checked, and only their last event is looked at for a
		// retryable SDI error.
		if (invoice.Status == "EDITING")
		{
			var last = archive.Events().LastOrDefault(e => e.InvoiceId == invoice.Id);
			if (last?.SdiErrors.Any(e => e.Retryable) == true)
				throw new UserActionException("Ristampare la notifica errore rilevante dopo un tentativo centrale");
		}
	}

	private static ArchivedInvoice FindByHash(InvoiceArchive archive, string baseHash)
	{
		// Exactly 64 uppercase hex characters are accepted, as InvoiceArchive.FileHash writes them.
		Require(Regex.IsMatch(baseHash, "^[0-9A-F]{64}$"), "Hash della fattura di origine");
		// Every archived file is hashed on each call, and exactly one match is required, so both
		// duplicates and no match are rejected.
		var matches = LoadWarningFree(archive).Where(i => InvoiceArchive.FileHash(i.XmlPath) == baseHash).ToList();
		Require(matches.Count == 1, "Unica fattura corrente");
		return matches[0];
	}

	public static FatturaData Base(InvoiceArchive archive, string hash)
	{
		var previous = FindByHash(archive, hash);
		Require(Issued(archive, previous), "Fattura esistente nel flusso");
		var previousData = EditableInvoice.ReadForVariation(previous.XmlPath);
		// The earlier invoice must already be a note, carry work allocations, or be of type TD26
		// or TD27.
		Require(previousData.AllocationNote is not null || previousData.WorkAllocations?.Count > 0 || previousData.Documento.TipoDocumento == "TD26" || previousData.Documento.TipoDocumento == "TD27", "Change the allocation for an intermediate variation");
		Require(previousData.Documento.Divisa == "EUR", "EUR linea withholding");
		// Within each nature, reference and rate group, IncludeContributions must be the same for
		// every withholding.
		Require(previousData.Withholdings.GroupBy(w => (w.Nature, w.Reference, w.Rate)).All(g => g.All(w => w.IncludeContributions) || g.All(w => !w.IncludeContributions)), "Homogeneous retention contribution flag");
		previousData.InvoicedAdvances = previousData.InvoicedAdvances.Select(a => ResolveInvoicedAdvance(archive, a)).ToList();
		if (previousData.WorkAllocations?.Count > 0) WorkProgressLedger.Validate(archive, previousData, previous.XmlPath, false);
		// Every archived movement except those with RC_RECEIVED or null status is scanned.
		foreach (var movement in LoadWarningFree(archive).Where(i => i.Status is not ("RC_RECEIVED" or null)))
		{
			Require(File.Exists(movement.XmlPath), "Readable SDI movement");
			var previousXml = InvoiceXmlValidator.Read(movement.XmlPath);
			// A movement is considered only when it has no SchemaValidationErrors element, or only
			// ones marked retryable="false".
			if (!previousXml.Descendants("SchemaValidationErrors").Any(e => e.Attribute("retryable")?.Value != "false"))
			{
				var destination = previousXml.Root.Element("FatturaElettronicaHeader");
				// Only movements for the same seller VAT number, buyer VAT number and buyer fiscal
				// code are checked.
				if (ReadElementText(destination.Element("CedentePrestatore"), "IdCodice") == previousData.Cedente.PartitaIva &&
					ReadElementText(destination.Element("CessionarioCommittente"), "IdCodice") == previousData.Cessionario.PartitaIva &&
					ReadElementText(destination.Element("CessionarioCommittente"), "CodiceFiscale") == previousData.Cessionario.EffectiveCodiceFiscale)
				{
					// Such a movement must not already list this invoice's number and date among
					// the documents it modifies.
					Require(!previousXml.Descendants("DatiFatturaBodyDaModificare").Any(d => ReadElementText(d, "IdDocumento") == previousData.Documento.Numero && ReadElementText(d, "Data") == previousData.Documento.Data.ToString("yyyy-MM-dd")), "Coherence with the movements associated with the invoice");
				}
			}
		}
		return previousData;
	}
}
