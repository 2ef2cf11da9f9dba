/*
 * Holds the issuing company's identity, address, contacts, tax regime and stamp setting, and
 * validates them. CompanyValidator.Validate first requires non-blank text in each mandatory field.
 * It then checks the optional PEC as a mail address and the optional recipient code format, and
 * returns every message in one list. IdentificativoFiscale is computed on each read, not stored.
 */
using System.Net.Mail;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FatturaPA.Core;

/// <summary>
/// Represents a company data for generating an invoice.This class contains information about the company name, address, contact information and fiscal data.
/// </summary>
public class Company
{
    private bool _chargeStampToCustomer;
    /// <summary>
    /// A blank CodiceFiscale falls back to PartitaIva. For example, CodiceFiscale null with
    /// PartitaIva "123" gives "123".
    /// </summary>
    public string IdentificativoFiscale => string.IsNullOrWhiteSpace(CodiceFiscale) ? PartitaIva : CodiceFiscale;
    private string _denominazione = string.Empty;
    private string _partitaIva = string.Empty;
    /// <summary>
    /// CodiceFiscale, Telefono, Email, Iban and Pec start as null. The other text fields start
    /// empty or with a default from FatturaPaDefaults.
    /// </summary>
    private string _codiceFiscale;
    private string _indirizzo = string.Empty;
    private string _cap = string.Empty;
    private string _comune = string.Empty;
    private string _provincia = string.Empty;
    private string _nazione = FatturaPaDefaults.ItalyCountryCode;
    private string _telefono;
    private string _email;
    private string _iban;
    private string _pec;
    private string _codiceDestinatario = FatturaPaDefaults.ItalyRecipientCode;
    private string _regimeFiscale = FatturaPaDefaults.OrdinaryRegimeCode;

    public bool ChargeStampToCustomer
    {
        get => _chargeStampToCustomer;
        set => _chargeStampToCustomer = value;
    }


    public string Denominazione
    {
        get => _denominazione;
        set => _denominazione = value;
    }

    public string PartitaIva
    {
        get => _partitaIva;
        set => _partitaIva = value;
    }

    public string CodiceFiscale
    {
        get => _codiceFiscale;
        set => _codiceFiscale = value;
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

    public string Email
    {
        get => _email;
        set => _email = value;
    }

    public string Iban
    {
        get => _iban;
        set => _iban = value;
    }

    public string Pec
    {
        get => _pec;
        set => _pec = value;
    }

    public string CodiceDestinatario
    {
        get => _codiceDestinatario;
        set => _codiceDestinatario = value;
    }

    public string RegimeFiscale
    {
        get => _regimeFiscale;
        set => _regimeFiscale = value;
    }

    public string ClientRegime { get; set; } = string.Empty;
}


public sealed class CompanyValidator : IValidator<Company>
{
    /// <summary>
    /// Unlike the client rules, Provincia is required whatever the Nazione. CodiceFiscale is not
    /// checked here.
    /// </summary>
    public List<string> Validate(Company company)
    {
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(company.Denominazione)) issues.Add("Cedente/Prestatore: denominazione obbligatoria.");
        if (string.IsNullOrWhiteSpace(company.PartitaIva)) issues.Add("Cedente/Prestatore: partita IVA obbligatoria.");
        if (string.IsNullOrWhiteSpace(company.Indirizzo)) issues.Add("Cedente/Prestatore: indirizzo obbligatorio.");
        if (string.IsNullOrWhiteSpace(company.CAP)) issues.Add("Cedente/Prestatore: CAP obbligatorio.");
        if (string.IsNullOrWhiteSpace(company.Comune)) issues.Add("Cedente/Prestatore: comune obbligatorio.");
        if (string.IsNullOrWhiteSpace(company.Provincia)) issues.Add("Cedente/Prestatore: provincia obbligatoria.");
        if (string.IsNullOrWhiteSpace(company.Nazione)) issues.Add("Cedente/Prestatore: nazione obbligatoria.");
        if (!string.IsNullOrWhiteSpace(company.Pec) && (!TryCreate(company.Pec, out var mailAddress) || mailAddress.Address != company.Pec))
            issues.Add("Cedente/Prestatore: PEC non valida.");
        // The code is not trimmed before matching, unlike the client check, so "ABC1234 " with a
        // trailing space fails.
        if (!string.IsNullOrWhiteSpace(company.CodiceDestinatario) && !Regex.IsMatch(company.CodiceDestinatario, "^(?:[A-Z0-9]{7}|XXXXXXX)$"))
            issues.Add("Cedente/Prestatore: codice destinatario non valido.");
        return issues;
    }

    /// <summary>
    /// Turns the FormatException from MailAddress into a false result with a null out value. The
    /// caller only passes non-blank text.
    /// </summary>
    static bool TryCreate(string address, out MailAddress? result)
    {
        try { result = new MailAddress(address); return true; }
        catch (FormatException) { result = null; return false; }
    }
}
