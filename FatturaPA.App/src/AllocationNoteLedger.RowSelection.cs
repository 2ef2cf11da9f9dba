/*
 * Checks the rows of an allocation note against the rows its base invoice still offers in the
 * archive, and builds such rows and their invoice lines. ValidateAllocationNote rebuilds the rows
 * and budget from the archive. It then requires that the note's stored descriptions and budget
 * serialize to the same JSON. SelectRow turns one option into a partial row by amount or by
 * quantity, and BuildAllocationData uses it to take a scaled amount from each available row.
 * BuildLineItems renders the note's rows as signed invoice lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>
/// Budget controls for allocation-note lines.
/// </summary>
public static partial class AllocationNoteLedger
{
	private static void ValidateAllocationNote(InvoiceArchive archive, FatturaData data, AllocationNote note)
	{
		// A note without rows has nothing to compare, so it passes without rows or a budget being
		// built.
		if (note.Rows == null) return;
		var rows = BuildAllocationRows(archive, data, note.BaseHash);
		ValidateRowsAgainstNotes(rows, note.Rows!);
		var budget = BuildBudget(archive, data, note.BaseHash, rows, note.Rows!);
		// Descriptions are compared as serialized JSON, so any differing field or a different row
		// order fails the check.
		Require(JsonSerializer.Serialize(note.RowDescriptions) == JsonSerializer.Serialize(BuildRowDescriptions(rows, note.Rows!)), "Row descriptions do not match the available rows.");
		Require(SerializeBudget(budget) == SerializeBudget(NoteBudget(note)), "Budget does not match the allocation note.");
	}

	/// <summary>Returns a row that takes the given part of the option, by amount or by quantity.</summary>
	public static AllocationNoteRow SelectRow(RowOption r, string mode, decimal value)
	{
		Require(value > 0 && (mode is "ImportoPartita" or "QuantitaPartita"), "Invalid partial mode or value.");
		var selected = new AllocationNoteRow { Id = r.Id, Mode = mode };
		if (mode == "ImportoPartita")
		{
			Require(value == FatturaData.RoundAmount(value), "Partial amount is not rounded.");
			selected.Net = value;
			// Taking exactly the remaining net reuses the remaining quantity as it is; otherwise
			// quantity is scaled from the full line without rounding, e.g. FullQuantity 10,
			// FullNet 200 and amount 50 give quantity 2.5.
			selected.Quantity = value == r.Net ? r.Quantity : r.FullQuantity * value / r.FullNet;
		}
		else
		{
			Require(decimal.Round(value, 8) == value, "Partial quantity has more than eight decimals.");
			selected.Quantity = value;
			// Taking exactly the remaining quantity reuses the remaining net; otherwise net is
			// scaled from the full line and passed through RoundAmount, e.g. quantity 3 of
			// FullQuantity 10 and FullNet 200 gives 60.
			selected.Net = value == r.Quantity ? r.Net : FatturaData.RoundAmount(value * r.FullNet / r.FullQuantity);
		}
		// The new row is checked against its own option with the same routine that checks whole
		// notes.
		ValidateRowsAgainstNotes([r], [selected]);
		return selected;
	}

	/// <summary>Prepares allocation data from the rows still available for the base.</summary>
	private static FatturaData? BuildAllocationData(InvoiceArchive archive, string path, string type, decimal percent, string reason, string number, DateTime date, string cumulativeBaseHash)
	{
		var checkedInvoice = ResolveCheckedInvoice(archive, path, type, cumulativeBaseHash);
		// A TD04 document is itself the base and is identified by its file hash; other types take
		// the base hash from the resolved invoice's note, which may be null.
		var baseHash = type == "TD04" ? InvoiceArchive.FileHash(path) : checkedInvoice.AllocationNote?.BaseHash;
		// No allocation data is prepared when the base needs no advance match, has no adjustments
		// or advances, has no row already allocated and no archived note points to it.
		if (!RequiresAdvanceMatch(Base(archive, baseHash ?? "")) && !HasAdjustmentsOrAdvances(Base(archive, baseHash ?? "")) && !BuildAllocationRows(archive, Base(archive, baseHash ?? ""), baseHash ?? "").Any(r => r.AlreadyAllocated) && !Entries(archive, null).Any(e => e.Data.AllocationNote?.BaseHash == baseHash)) return null;
		// Advance rows are skipped, and each row's amount is its net times percent over its
		// remaining quantity; a percent equal to the quantity takes the whole net. Rows whose
		// amount is zero or less are dropped.
		var rows = AvailableRows(archive, path, type, null, cumulativeBaseHash).Where(r => !r.Id.StartsWith("advance:")).Select(r => (r, amount: r.Quantity == percent ? r.Net : FatturaData.RoundAmount(r.Net * percent / r.Quantity))).Where(x => x.amount > 0).Select(x => SelectRow(x.r, "ImportoPartita", x.amount)).ToList();
		return PrepareRows(archive, path, type, rows, reason, number, date, cumulativeBaseHash);
	}

	/// <summary>
	/// Each note row copies its description from the option with the same id; First throws if a row
	/// id is not among the options.
	/// </summary>
	private static List<AllocationNoteRowDescription> BuildRowDescriptions(List<RowOption> options, IReadOnlyList<AllocationNoteRow> rows)
	=> rows.Select(r => options.First(o => o.Id == r.Id)).Select(o => new AllocationNoteRowDescription { Id = o.Id, Description = o.Description, Unit = o.Unit, Rate = o.Rate, Nature = o.Nature, Reference = o.Reference, Withholding = o.Withholding, FiscalSign = o.FiscalSign }).ToList();

	/// <summary>Checks the note's rows against the rows still available for its base.</summary>
	private static void CheckAvailableRows(InvoiceArchive archive, string path, FatturaData data, string excluded)
	{
		var note = data.AllocationNote!;
		var rows = BuildAllocationRows(archive, Base(archive, note.BaseHash), note.BaseHash);
		var entries = Entries(archive, excluded);
		// The check is skipped when the note has no rows and no entry outside the excluded one
		// points to the same base.
		if (note.Rows == null && !entries.Any(e => e.Data.AllocationNote?.BaseHash == note.BaseHash)) return;
		ValidateRowsAgainstNotes(AvailableRows(archive, path, data.Documento.TipoDocumento, excluded, note.BaseHash), MatchNoteRows(note, rows));
	}

	/// <summary>Builds the invoice lines for the note's rows, each with its fiscal sign.</summary>
	private static List<Linea> BuildLineItems(FatturaData data, AllocationNote note)
	{
		var lines = new List<Linea>();
		foreach (var row in note.Rows!)
		{
			if (row.Id.StartsWith("advance:") || row.Id.StartsWith("reusable::")) continue;
			if (!UsesWorkSource(note) && row.Id.StartsWith("advance:adj_")) continue;
			var description = note.RowDescriptions?.SingleOrDefault(d => d.Id == row.Id);
			Require(description != null, "Allocation note row lacks a printable description.");
			// The sign starts from the description's fiscal sign, defaulting to 1, and is flipped
			// when the id has a source hash prefix and the note uses the work source.
			int sign = (description!.FiscalSign ?? 1) * ((IsSourceHashPrefixed(row.Id) && UsesWorkSource(note)) ? -1 : 1);
			decimal unit = decimal.Round(row.Net / row.Quantity, 8, MidpointRounding.AwayFromZero);
			// A quantity-mode row prints as quantity times unit price only when the eight-decimal
			// unit price multiplies back to the net, e.g. net 12 over quantity 3 gives unit 4;
			// otherwise the line shows quantity 1 at the full net.
			bool partial = row.Mode == "QuantitaPartita" && decimal.Round(row.Quantity, 8) == row.Quantity && FatturaData.RoundAmount(unit * row.Quantity) == row.Net;
			lines.Add(new Linea
			{
				Numero = lines.Count + 1,
				Descrizione = $"{(note.Kind == "Advance" ? "Advance" : "Notice")} {description.Description} {row.Quantity:0.########} {description.Unit}: {note.Reason}",
				Quantita = partial ? row.Quantity : 1m,
				UnitaMisura = partial ? description.Unit : "n.a.",
				PrezzoUnitario = sign * (partial ? unit : row.Net),
				Withholding = description.Withholding,
				AliquotaIva = description.Rate,
				Natura = description.Nature,
				Riferimento = description.Reference
			});
		}
		// When every row was skipped, one zero-priced line keeps the document from being empty,
		// taking rate, nature and reference from the first description.
		if (lines.Count == 0)
		{
			var d = note.RowDescriptions!.First();
			lines.Add(new Linea { Numero = 1, Descrizione = (note.Rows!.Any(r => r.Id.StartsWith("advance:")) ? "Advance " : "Notice ") + note.Reason, Quantita = 1m, UnitaMisura = "n.a.", PrezzoUnitario = 0m, AliquotaIva = d.Rate, Natura = d.Nature, Riferimento = d.Reference });
		}
		return lines;
	}

	/// <summary>
	/// Matches only ids that begin with advance: followed by adj_, tax_ or pen_; null is treated as
	/// empty and does not match.
	/// </summary>
	internal static bool IsValidCode(string id) => Regex.IsMatch(id ?? "", @"^advance:(adj|tax|pen)_");

	/// <summary>
	/// Zero values add nothing; the amount is stored unsigned with its sign in Direction, e.g. -25
	/// gives Amount 25 and Direction -1.
	/// </summary>
	private static void AddComponent(string id, decimal v, List<AllocationNoteComponent> components) { if (v != 0) components.Add(new AllocationNoteComponent { Id = id, Amount = Math.Abs(v), Direction = Math.Sign(v) }); }

	/// <summary>
	/// The anonymous object compares by value; the date is cut to its day's ticks so time of day is
	/// ignored, and line numbers are joined into one string.
	/// </summary>
	internal static object ReferenceKey(InvoiceDocumentReference r) => new { r.Kind, r.Id, Date = r.Date?.Date.Ticks, r.Item, r.Project, r.Cig, r.Cup, Lines = string.Join(",", r.LineNumbers) };

	internal static object WithholdingSummary(FatturaData d, Withholding w) => new { w.Type, w.Reason, w.Rate, Amount = w.Amount(d) };

	internal static object PensionSummary(FatturaData d, PensionContribution p) => new { p.Type, p.Rate, p.VatRate, p.Nature, p.SubjectToWithholding, Amount = p.Amount(d), Base = FatturaData.RoundAmount(p.Base(d)) };

	/// <summary>
	/// Each list is sorted before serializing, so two budgets with the same entries in a different
	/// order give the same string.
	/// </summary>
	internal static string SerializeBudget(Budget b) => JsonSerializer.Serialize(new
	{
		Work = b.Work.OrderBy(w => w.SalId).ThenBy(w => w.RowId),
		Advances = b.Advances.OrderBy(a => a.SourceHash),
		Components = b.Components.OrderBy(c => c.Id)
	});
}
