/*
 * Holds the data of an invoice counterparty, which is its name, fiscal identifiers, address and
 * delivery codes, and checks that data before use. Client computes its display name, effective tax
 * code and fiscal summary from its properties on each read, and none of these are serialized.
 * MatchesTaxIdentity compares two clients by any non-blank identifier they share.
 * ClientValidator.Validate runs the name, destination and FiscalIdentifierValidator checks and
 * then the address rules, and merges their messages into one list. An empty list means no rule
 * failed.
 */
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using FatturaPA.Core;

namespace FatturaPA.Core;

/// <summary>
/// Represents a customer or supplier data for generating an invoice.
/// </summary>
public class Client
{
    private bool _isPublicAdministration;
    private string _nome = string.Empty;
    private string _cognome = string.Empty;
    /// <summary>
    /// Uses Denominazione when it has non-blank text, else "Cognome Nome" trimmed. A client with
    /// only Nome "Anna" therefore gives "Anna" without the leading space.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Denominazione) ? $"{Cognome} {Nome}".Trim() : Denominazione.Trim();
    private string _denominazione = string.Empty;
    private string _identificativoFiscale = string.Empty;
    private string _codiceFiscale = string.Empty;
    private string _partitaIva = string.Empty;
    /// <summary>
    /// Legacy fallback: IdentificativoFiscale stands in only when both CodiceFiscale and PartitaIva
    /// are blank. Otherwise CodiceFiscale is used even when it alone is blank, so a client with
    /// only PartitaIva yields an empty string.
    /// </summary>
    [JsonIgnore]
    public string EffectiveCodiceFiscale => string.IsNullOrWhiteSpace(CodiceFiscale) && string.IsNullOrWhiteSpace(PartitaIva)
        ? (IdentificativoFiscale ?? string.Empty).Trim()
        : (CodiceFiscale ?? string.Empty).Trim();

    /// <summary>
    /// Joins only the non-blank parts with " / ". For example, CF "ABC" and P.IVA "123" give "CF
    /// ABC / P.IVA 123", P.IVA alone gives "P.IVA 123", and neither gives an empty string.
    /// </summary>
    [JsonIgnore]
    public string FiscalSummary => string.Join(" / ", new[]
    {
        string.IsNullOrWhiteSpace(EffectiveCodiceFiscale) ? string.Empty : $"CF {EffectiveCodiceFiscale}",
        string.IsNullOrWhiteSpace(PartitaIva) ? string.Empty : $"P.IVA {PartitaIva}",
    }.Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>
    /// True when any pair matches: the effective tax codes, the partite IVA, or a side's legacy
    /// IdentificativoFiscale against the other side's PartitaIva. The legacy pair counts only when
    /// that side has no CodiceFiscale and no PartitaIva. Blank values never match, so two clients
    /// without identifiers do not match. other is dereferenced without a null check.
    /// </summary>
    public bool MatchesTaxIdentity(Client other)
    {
        var thisUsesLegacyCodiceFiscale = string.IsNullOrWhiteSpace(CodiceFiscale) && string.IsNullOrWhiteSpace(PartitaIva);
        var otherUsesLegacyCodiceFiscale = string.IsNullOrWhiteSpace(other.CodiceFiscale) && string.IsNullOrWhiteSpace(other.PartitaIva);

        return SameValue(EffectiveCodiceFiscale, other.EffectiveCodiceFiscale)
            || SameValue(PartitaIva, other.PartitaIva)
            || (thisUsesLegacyCodiceFiscale && SameValue(IdentificativoFiscale, other.PartitaIva))
            || (otherUsesLegacyCodiceFiscale && SameValue(PartitaIva, other.IdentificativoFiscale));
    }

    /// <summary>
    /// Trims both values and ignores case, so " abc " equals "ABC". A null, empty or whitespace
    /// value on either side gives false, so missing data can never produce a match.
    /// </summary>
    private static bool SameValue(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left)
            && !string.IsNullOrWhiteSpace(right)
            && string.Equals(left.Trim(), right.Trim(), System.StringComparison.OrdinalIgnoreCase);

    private string _indirizzo = string.Empty;
    private string _cap = string.Empty;
    private string _comune = string.Empty;
    private string _provincia = string.Empty;
    private string _nazione = FatturaPaDefaults.ItalyCountryCode;
    /// <summary>
    /// Telefono, Pec and Iban start as null, unlike the other text fields, which start empty or
    /// with a default.
    /// </summary>
    private string _telefono;
    private string _pec;
    private string _iban;
    /// <summary>
    /// ValidateDestination rejects exactly this default for a public administration, so such a
    /// client must have its own office code set.
    /// </summary>
    private string _codiceDestinatario = FatturaPaDefaults.ItalyRecipientCode;

    public bool IsPublicAdministration
    {
        get => _isPublicAdministration;
        set => _isPublicAdministration = value;
    }

    public string Nome
    {
        get => _nome;
        set => _nome = value;
    }

    public string Cognome
    {
        get => _cognome;
        set => _cognome = value;
    }

    public string Denominazione
    {
        get => _denominazione;
        set => _denominazione = value;
    }

    /// <summary>
    /// Compatibilità con JSON precedenti; i nuovi documenti usano dati fiscali esplicitamente.
    /// </summary>
    public string IdentificativoFiscale
    {
        get => _identificativoFiscale;
        set => _identificativoFiscale = value;
    }

    public string CodiceFiscale
    {
        get => _codiceFiscale;
        set => _codiceFiscale = value;
    }

    public string PartitaIva
    {
        get => _partitaIva;
        set => _partitaIva = value;
    }

    public string Indirizzo
    {
        get => _indirizzo;
        set => _indirizzo = value;
    }

    public string CAP
    {
        get => _cap;
        set => _cap = value;
    }

    public string Comune
    {
        get => _comune;
        set => _comune = value;
    }

    public string Provincia
    {
        get => _provincia;
        set => _provincia = value;
    }

    public string Nazione
    {
        get => _nazione;
        set => _nazione = value;
    }

    public string Telefono
    {
        get => _telefono;
        set => _telefono = value;
    }

    public string Pec
    {
        get => _pec;
        set => _pec = value;
    }

    public string Iban
    {
        get => _iban;
        set => _iban = value;
    }

    public string CodiceDestinatario
    {
        get => _codiceDestinatario;
        set => _codiceDestinatario = value;
    }
}

/// <summary>
/// Returns messages rather than throwing. Every rule checked here is reported, not just the first
/// one that fails.
/// </summary>
public sealed class ClientValidator : IValidator<Client>
{
    /// <summary>
    /// The code is trimmed before it is checked, so " ABC123 " passes as "ABC123". A public
    /// administration needs exactly six uppercase letters or digits other than the default
    /// recipient code, a Nazione equal to the Italian code ignoring case, and a non-blank effective
    /// tax code. For other clients a blank code is accepted, and a non-blank one must be seven
    /// uppercase letters or digits.
    /// </summary>
    public static List<string> ValidateDestination(Client client)
    {
        var issues = new List<string>();
        var destinationCode = (client.CodiceDestinatario ?? string.Empty).Trim();
        if (client.IsPublicAdministration)
        {
            // Example: "ABC123" passes, while "ABC12" (five characters) and "abc123" (lowercase)
            // both fail.
            if (!Regex.IsMatch(destinationCode, "^[A-Z0-9]{6}$") || destinationCode == FatturaPaDefaults.ItalyRecipientCode)
                issues.Add("Codice Univoco Ufficio obbligatorio per Pubblica Amministrazione.");
            if (!string.Equals(client.Nazione, FatturaPaDefaults.ItalyCountryCode, System.StringComparison.OrdinalIgnoreCase))
                issues.Add("Codice Ufficio disponibile soltanto per destinazione IT.");
            if (string.IsNullOrWhiteSpace(client.EffectiveCodiceFiscale))
                issues.Add("Cliente PA senza CF.");
        }
        else if (destinationCode.Length > 0 && !Regex.IsMatch(destinationCode, "^(?:[A-Z0-9]{7}|XXXXXXX)$"))
            issues.Add("Codice Destinatario SDI con formato non valido.");

        return issues;
    }

    /// <summary>
    /// Requires either Denominazione alone or both Nome and Cognome. Nome without Cognome fails the
    /// second rule, and Denominazione with Cognome fails the first.
    /// </summary>
    public static List<string> ValidateName(Client client)
    {
        var issues = new List<string>();
        bool hasCompanyName = !string.IsNullOrWhiteSpace(client.Denominazione);
        bool hasPersonName = !string.IsNullOrWhiteSpace(client.Nome);
        bool hasSurname = !string.IsNullOrWhiteSpace(client.Cognome);
        if (hasCompanyName && (hasPersonName || hasSurname)) issues.Add("Indicare alternativamente Denominazione oppure Nome/Cognome.");
        if (!hasCompanyName && !(hasPersonName && hasSurname)) issues.Add("Cliente: indicare Denominazione oppure Nome e Cognome.");
        // Lengths are measured after trimming, so a 61-character Nome fails but 60 characters plus
        // trailing spaces pass.
        if ((client.Nome?.Trim().Length ?? 0) > 60 || (client.Cognome?.Trim().Length ?? 0) > 60) issues.Add("Nome e Cognome sono limitati a 60 caratteri.");
        if ((client.Denominazione?.Trim().Length ?? 0) > 80) issues.Add("Denominazione cliente è limitata a 80 caratteri.");
        return issues;
    }

    /// <summary>
    /// Messages appear in check order: name, destination, fiscal identifiers, then address.
    /// </summary>
    public List<string> Validate(Client client)
    {
        var issues = new List<string>();
        issues.AddRange(ValidateName(client));
        issues.AddRange(ValidateDestination(client));
        // Only the Message text of each fiscal issue is kept.
        foreach (var issue in FiscalIdentifierValidator.Validate(client))
            issues.Add(issue.Message);
        if (string.IsNullOrWhiteSpace(client.Indirizzo)) issues.Add("Cliente: indirizzo obbligatorio.");
        if (string.IsNullOrWhiteSpace(client.CAP)) issues.Add("Cliente: CAP obbligatorio.");
        if (string.IsNullOrWhiteSpace(client.Comune)) issues.Add("Cliente: comune obbligatorio.");
        // Provincia is required only when the trimmed Nazione equals the Italian code. A blank
        // Nazione skips this rule and is reported by the next one instead.
        if (string.Equals(client.Nazione?.Trim(), FatturaPaDefaults.ItalyCountryCode, System.StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(client.Provincia))
            issues.Add("Cliente: clienti italiani richiedono la provincia.");
        if (string.IsNullOrWhiteSpace(client.Nazione)) issues.Add("Cliente: nazione obbligatoria.");
        return issues;
    }
}
