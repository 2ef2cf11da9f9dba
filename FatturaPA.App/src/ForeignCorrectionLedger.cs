/*
 * Manages the ledger of corrections to foreign-currency integration documents kept in an invoice
 * archive: it builds a reversal of an accepted integration, then a replacement that points at the
 * accepted reversal, and checks every correction against the archive before it is saved or sent.
 * Almost every check starts from LoadOrThrow, so an archive with warnings blocks all correction
 * work. Accepted ties a file to its SdI id through the archive's PEC events by file hash.
 * ReadVerifiedOriginal re-reads the original integration and compares its hash and metadata with
 * the values stored in the correction. Managed lists the archived corrections that the duplicate
 * and dependency checks scan.
 */
using System.Security.Cryptography;
using System.Xml.Linq;
using Cfg = FatturaPA.App.CommandLine.AppConfiguration;
using FatturaPA.Core;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FatturaPA.App;

public static partial class ForeignCorrectionLedger
{
	/// <summary>
	/// Round-trips the data through JSON to set OverrideSection.OverridePath; the serialized data
	/// must contain an OverrideSection object, or the indexer on the null node throws.
	/// </summary>
	private static FatturaData ApplyPathOverride(FatturaData data, string path)
	{
		JsonNode node = JsonNode.Parse(JsonSerializer.Serialize(data))!;
		node["OverrideSection"]!["OverridePath"] = path;
		return JsonSerializer.Deserialize<FatturaData>(node)!;
	}

	/// <summary>
	/// Each line is copied through JSON, so changing the returned lines never touches the caller's
	/// list.
	/// </summary>
	private static List<Linea> CloneLines(List<Linea> lines)
	{
		return lines.Select(line => DeepCopy(line)).ToList();
	}

	private static T DeepCopy<T>(T value)
	{
		return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
	}

	/// <summary>
	/// Compares archive identities rather than raw path strings, so two spellings of the same
	/// archived file count as equal.
	/// </summary>
	private static bool SameIdentity(string left, string right)
	{
		return InvoiceArchive.Identity(left) == InvoiceArchive.Identity(right);
	}

	private static List<ArchivedInvoice> LoadOrThrow(InvoiceArchive archive)
	{
		// Any archive warning stops the caller, because later checks would otherwise run against
		// an incomplete list.
		List<ArchivedInvoice> invoices = archive.Load(false);
		if (archive.Warnings.Count > 0)
		{
			throw new UserActionException("Archivio con avvisi: risolvere gli avvisi prima di gestire le correzioni.");
		}
		return invoices;
	}

	public static string Accepted(InvoiceArchive archive, string path)
	{
		// The path must match an archived XmlPath exactly; SingleOrDefault also throws when two
		// entries share it.
		ArchivedInvoice invoice = LoadOrThrow(archive).SingleOrDefault(value => value.XmlPath == path) ?? throw new UserActionException("Correzione non trovata nell'archivio.");
		string hash = InvoiceArchive.FileHash(path);
		if (invoice.Status == FatturaPaStatus.Problematic)
		{
			throw new UserActionException("La correzione non può risultare fiscalmente accettata: SdI ha rifiutato definitivamente il file.");
		}

		List<PecEvent> events = archive.Events();
		// The newest event carrying this file's hash and a non-empty SdI id decides acceptance. A
		// certificate error on that same SdI id voids it, even if other events for that id exist.
		PecEvent? document = events.LastOrDefault(value => value.XmlHash == hash && value.SdiId.Length > 0);
		if (document == null || events.Any(value => value.SdiId == document.SdiId && value.Kind == PecEventKind.CertificateError))
		{
			throw new UserActionException("La correzione non risulta consegnata allo SdI: export, invio o dispatch mancano.");
		}
		return document.SdiId;
	}

	/// <summary>
	/// Lazy: the archive is loaded only when enumeration starts, and only documents whose
	/// correction is non-null are yielded.
	/// </summary>
	public static IEnumerable<(ArchivedInvoice Invoice, FatturaData Data)> Managed(InvoiceArchive archive)
	{
		foreach (ArchivedInvoice invoice in LoadOrThrow(archive).Where(value => ForeignIntegration.Supported(value.DocumentType)))
		{
			FatturaData data;
			try
			{
				data = ForeignIntegrationDocuments.Read(invoice.XmlPath);
			}
			catch (UserActionException exception) when (invoice.Status == FatturaPaStatus.Problematic && invoice.Note.StartsWith("Compatibilità SdI: Variazione FX estera ", StringComparison.Ordinal))
			{
				throw new UserActionException($"Integrazione {Path.GetFileName(invoice.XmlPath)} incoerente; corregga o annulli l'integrazione rifiutata prima di gestire correzioni. {exception.Message}", exception);
			}
			if (data.ForeignIntegration.Correction != null)
			{
				yield return (invoice, data);
			}
		}
	}

	public static void RequireNotCorrected(InvoiceArchive archive, string path)
	{
		// Compares TargetPath to path as an exact string, unlike Validate, which compares
		// identities.
		if (Managed(archive).Any(value => value.Data.ForeignIntegration.Correction!.Original.TargetPath == path))
		{
			throw new UserActionException("Integrazione estera già corretta nell’archivio: non creare una seconda correzione concorrente. Annulli ogni correzione non accettata, attenda SdI/certificato e lavori su quella accettata.");
		}
	}

	public static void RequireNoDependents(InvoiceArchive archive, string path)
	{
		// The correction stored at path itself is skipped, so a file may be deleted when it is the
		// only one naming itself.
		if (Managed(archive).Any(value => value.Invoice.XmlPath != path && value.Data.ForeignIntegration.Correction!.Original.TargetPath == path))
		{
			throw new UserActionException("Integrazione originale già riferita da un'altra correzione accettata. Cancellare questo file renderebbe il ledger non verificabile.");
		}
	}

	public static void RequireContext(InvoiceArchive archive, string path, FatturaData changed)
	{
		ForeignCorrection? current = ForeignIntegrationDocuments.Read(path).ForeignIntegration.Correction;
		ForeignCorrection? requested = changed.ForeignIntegration?.Correction;
		if (current == null && requested == null)
		{
			return;
		}
		if (current == null || requested == null)
		{
			throw new UserActionException("Bilanci in valuta e percorso/hash dell'integrazione accettata restano permanenti nella correzione collegata.");
		}
		// Both corrections are compared as JSON trees with SblocchiIntegrazione forced to false.
		// Only that flag may differ; any other field change throws. Both null passes, and exactly
		// one null throws.
		JsonNode left = JsonNode.Parse(JsonSerializer.Serialize(current))!;
		JsonNode right = JsonNode.Parse(JsonSerializer.Serialize(requested))!;
		left["SblocchiIntegrazione"] = false;
		right["SblocchiIntegrazione"] = false;
		if (!JsonNode.DeepEquals(left, right))
		{
			throw new UserActionException("Integrazione originale, archivio corrente e modello corretto non coincidono; correzione incompatibile con questo stato.");
		}
	}

	public static void RequireSendable(InvoiceArchive archive, string path)
	{
		System.Xml.Linq.XDocument document = InvoiceXmlValidator.Read(path);
		// Single throws when FormatoTrasmissione is missing or repeated; unsupported formats need
		// no correction checks.
		if (!ForeignIntegration.Supported(document.Descendants("FormatoTrasmissione").Single().Value))
		{
			return;
		}
		// A foreign body with ImponibileValuta, or with an Imposta that has Natura, AliquotaIva,
		// Ritenuta or RiferimentoAmministrazione, is checked as a correction. Any other document
		// only has to show that nobody has corrected it yet.
		if (document.Descendants("DatiFatturaBodyEstero").Any(node => node.Descendants("ImponibileValuta").Any() || node.Descendants("Imposta").Any(value => value.Elements("Natura").Any() || value.Elements("AliquotaIva").Any() || value.Elements("Ritenuta").Any() || value.Elements("RiferimentoAmministrazione").Any())))
		{
			if (LoadOrThrow(archive).SingleOrDefault(value => value.XmlPath == path)?.Status == FatturaPaStatus.Problematic)
			{
				throw new UserActionException("SdI ha rifiutato definitivamente questa correzione: usare “Annulla rifiuto” per ricominciare dal modello originale, non tentare il reinoltro diretto.");
			}
			Validate(archive, ForeignIntegrationDocuments.Read(path), path);
		}
		else
		{
			RequireNotCorrected(archive, path);
		}
	}

	private static FatturaData ReadVerifiedOriginal(InvoiceArchive archive, ForeignCorrection correction)
	{
		var original = correction.Original;
		// Accepted throws first when the original was never delivered, so the metadata comparison
		// below always has an SdI id.
		string originalSdiId = Accepted(archive, original.TargetPath);
		FatturaData old = ForeignIntegrationDocuments.Read(original.TargetPath);
		// A reversal needs an original that is an integration, not itself a variation, with a
		// positive taxable total.
		if (old.ForeignIntegration.Variation != null || old.TotaleImponibile <= 0)
		{
			throw new UserActionException("Correzione FX non valida: originale non integrativo o sbilancio non positivo.");
		}
		// The hash is compared case-insensitively because stored hashes may differ in case; each
		// metadata field must equal the ledger copy.
		if (!InvoiceArchive.FileHash(original.TargetPath).Equals(original.TargetHash, StringComparison.OrdinalIgnoreCase) || old.Documento.Numero != original.IntegrationNumber || old.Documento.Data != original.IntegrationDate || originalSdiId != original.IntegrationSdiId || old.ForeignIntegration.OriginalNumber != original.InvoiceNumber || old.ForeignIntegration.OriginalDate != original.InvoiceDate)
		{
			throw new UserActionException("Context integrazione originale incoerente: metadati o hash non coincidono con ledger/SdI.");
		}
		return old;
	}

	/// <summary>
	/// The reversal of an accepted original integration: same parties and document type, lines with
	/// the opposite sign, a new number and today's date, in the "Original" phase.
	/// </summary>
	public static FatturaData Reversal(InvoiceArchive archive, string path, string reason)
	{
		// The duplicate check runs before anything is built, so a second reversal of the same
		// original is refused early.
		RequireNotCorrected(archive, path);
		ForeignVariation original = ForeignVariationLedger.Link(archive, path, true);
		original.IntegrationSdiId = Accepted(archive, path);
		var correction = new ForeignCorrection { Phase = "Original", Original = original, Reason = reason };
		FatturaData old = ReadVerifiedOriginal(archive, correction);
		ForeignIntegration integration = DeepCopy(old.ForeignIntegration);
		// Copying keeps correction.Original unchanged while the variation's Kind, Reason and
		// Reviewed fields are set below.
		ForeignVariation variation = DeepCopy(original);
		variation.Kind = ForeignIntegration.VariationKind.Discount; variation.Reason = reason; variation.Reviewed = true;
		// Currency lines from the conversion are used when present; otherwise they are rebuilt
		// from the document lines.
		variation.OriginalLines = integration.CurrencyConversion?.Lines ?? old.Linee.Select(line => new ForeignCurrencyLine { Description = line.Descrizione, Quantity = line.Quantita, UnitPrice = line.PrezzoUnitario, VatRate = line.AliquotaIva }).ToList();
		integration.Variation = variation;
		integration.Correction = correction;
		// Lines are renumbered from 1 and only the unit price changes sign: quantity 2 at 100
		// becomes quantity 2 at -100, so the line total -200 cancels the original 200.
		return ForeignIntegrationDocuments.Create(integration.Issuer, old.Cedente, old.Documento.TipoDocumento, ForeignIntegrationDocuments.NextNumber(archive, DateTime.Today.Year), DateTime.Today, integration,
			old.Linee.Select((line, i) => new Linea { Numero = i + 1, Descrizione = line.Descrizione, Quantita = line.Quantita, UnitaMisura = line.UnitaMisura, PrezzoUnitario = -line.PrezzoUnitario, AliquotaIva = line.AliquotaIva, Natura = line.Natura, Riferimento = line.Riferimento }).ToList());
	}

	/// <summary>
	/// After the reversal at path is accepted, the replacement starts again from the original data
	/// in the "Approved" phase, pointing at the reversal.
	/// </summary>
	public static FatturaData Replacement(InvoiceArchive archive, string path)
	{
		FatturaData reversal = ForeignIntegrationDocuments.Read(path);
		// The correction is copied so that setting the phase and reversal fields never changes the
		// reversal data just read.
		ForeignCorrection correction = DeepCopy(reversal.ForeignIntegration.Correction ?? throw new UserActionException("Storno dell'integrazione estera non trovato."));
		FatturaData old = ReadVerifiedOriginal(archive, correction);
		ForeignIntegration integration = DeepCopy(old.ForeignIntegration);
		correction.Phase = "Approved";
		correction.ReversalPath = path;
		// The hash is stored in lower case; Validate later compares it case-insensitively.
		correction.ReversalHash = InvoiceArchive.FileHash(path).ToLowerInvariant();
		correction.ReversalNumber = reversal.Documento.Numero;
		correction.ReversalDate = reversal.Documento.Data;
		correction.ReversalSdiId = Accepted(archive, path);
		correction.Reviewed = false;
		integration.Variation = null;
		integration.Correction = correction;
		// An empty number is passed on, and the lines are deep copies of the original lines with
		// their original signs.
		return ForeignIntegrationDocuments.Create(integration.Issuer, old.Cedente, old.Documento.TipoDocumento, string.Empty, DateTime.Today, integration, CloneLines(old.Linee));
	}

	/// <summary>
	/// Checks a correction against the ledger: the original is still the accepted, unchanged file,
	/// no other correction of the same phase targets it, and an approved reversal is the accepted,
	/// unchanged file it names. excludePath is the document being revalidated.
	/// </summary>
	public static void Validate(InvoiceArchive archive, FatturaData f, string? excludePath = null)
	{
		ForeignCorrection correction = f.ForeignIntegration.Correction!;
		ReadVerifiedOriginal(archive, correction);
		// The same original may carry one correction per phase: a reversal and a replacement can
		// coexist, but not two reversals. The document at excludePath is skipped by identity so
		// that it does not collide with itself.
		if (Managed(archive).Any(value => (excludePath == null || !SameIdentity(value.Invoice.XmlPath, excludePath)) && value.Data.ForeignIntegration.Correction!.Original.TargetPath == correction.Original.TargetPath && value.Data.ForeignIntegration.Correction.Phase == correction.Phase))
		{
			throw new UserActionException("Correzione già presente nell'archivio per la stessa integrazione originale.");
		}
		// Only corrections that name a reversal re-hash it and re-check its SdI id; reversal-phase
		// corrections keep ReversalPath empty.
		if (correction.ReversalPath.Length > 0 && (!InvoiceArchive.FileHash(correction.ReversalPath).Equals(correction.ReversalHash, StringComparison.OrdinalIgnoreCase) || Accepted(archive, correction.ReversalPath) != correction.ReversalSdiId))
		{
			throw new UserActionException("Storno collegato modificato o non accettato dallo SdI.");
		}
	}

	/// <summary>
	/// Result of Outcome: the archive identity of the file and the phase string of its correction.
	/// </summary>
	public sealed record CorrectionOutcome(string Id, string Phase);

	/// <summary>
	/// The archive identity and phase of the foreign correction stored at path; null when the file
	/// is not a managed correction.
	/// </summary>
	public static CorrectionOutcome? Outcome(string path)
	{
		try
		{
			ForeignCorrection? correction = ForeignIntegrationDocuments.Read(path).ForeignIntegration.Correction;
			return correction == null ? null : new CorrectionOutcome(InvoiceArchive.Identity(path), correction.Phase);
		}
		catch (Exception exception) when (exception is UserActionException or IOException or JsonException)
		{
			return null;
		}
	}

    /// <summary>
    /// Yields each archived document of the configured type whose XML holds an element, under the
    /// configured descendant name, with one of the three configured local names, paired with its
    /// parsed data.
    /// </summary>
    private static IEnumerable<(ArchivedInvoice Source, FatturaData Data)> Documents(InvoiceArchive archive)
    {
        foreach (var source in LoadOrThrow(archive).Where(document => document.DocumentType is Cfg.SS_s647037158))
        {
            var document = InvoiceXmlValidator.Read(source.XmlPath);
            if (document.Descendants(Cfg.__N(624595898)).Any(element =>
                    element.Name.LocalName == Cfg.__S(624440028) || element.Name.LocalName == Cfg.__S(624439998) ||
                    element.Name.LocalName == Cfg.__S(624440040)))
            {
                yield return (source, ForeignIntegrationDocuments.Read(source.XmlPath));
            }
        }
    }
}
