/// <summary>
/// Plain data models for an invoicing app. The immutable summary record holds one invoice's number,
/// year, date, XML file path, client and total. The mutable classes hold mail, seller and buyer
/// settings, each with defaults for unset values. A shared documents path and indented-JSON options
/// sit alongside them.
/// </summary>
internal static class InvoiceModels
{
    private static readonly string DocumentsDir = FatturaPA.Storage.Paths.DocumentsDir;
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public sealed record InvoiceSummary(string Numero, int Year, System.DateTime Data, string XmlPath, string Cliente, decimal Totale)
    {
        /// <summary>
        /// Writes the label InvoiceRecord instead of the record's type name, then whatever
        /// PrintMembers appends; PrintMembers returns true when it wrote any member, which adds the
        /// space before the closing brace, giving e.g. InvoiceRecord { Numero = A1, ... }.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder a = new("InvoiceRecord");
            a.Append(" { ");
            if (PrintMembers(a))
            {
                a.Append(' ');
            }
            a.Append('}');
            return a.ToString();
        }
    }

    public sealed class MailSettings
    {
        public string SmtpHost { get; set; } = string.Empty;
        /// <summary>
        /// Port 465 is paired with UseSsl true, so settings given only a host and credentials
        /// assume an implicit SSL connection.
        /// </summary>
        public int SmtpPort { get; set; } = 465;
        public bool UseSsl { get; set; } = true;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string SdiPecAddress { get; set; } = string.Empty;
    }

    public sealed class SellerInfo
    {
        /// <summary>
        /// These seller fields are nullable but start empty, so a new instance has empty strings;
        /// CodiceFiscale alone starts null.
        /// </summary>
        public string? Denominazione { get; set; } = string.Empty;
        public string? PartitaIva { get; set; } = string.Empty;
        public string? Indirizzo { get; set; } = string.Empty;
        public string? CAP { get; set; } = string.Empty;
        public string? Comune { get; set; } = string.Empty;
        public string? Provincia { get; set; } = string.Empty;
        public string Nazione { get; set; } = "IT";
        public string? Telefono { get; set; } = string.Empty;
        public string? Email { get; set; } = string.Empty;
        public string? Iban { get; set; } = string.Empty;
        public string? Pec { get; set; } = string.Empty;
        public string CodiceDestinatario { get; set; } = "0000000";
        public string RegimeFiscale { get; set; } = "RF01";
        public string? CodiceFiscale { get; set; }
    }

    public sealed class BuyerInfo
    {
        /// <summary>
        /// Buyer fields, unlike the seller's, are non-nullable and start empty, except Nazione and
        /// CodiceDestinatario.
        /// </summary>
        public string Denominazione { get; set; } = string.Empty;
        public string IdentificativoFiscale { get; set; } = string.Empty;
        public string Indirizzo { get; set; } = string.Empty;
        public string CAP { get; set; } = string.Empty;
        public string Comune { get; set; } = string.Empty;
        public string Provincia { get; set; } = string.Empty;
        public string Nazione { get; set; } = "IT";
        public string Pec { get; set; } = string.Empty;
        public string CodiceDestinatario { get; set; } = "0000000";
        public string Telefono { get; set; } = string.Empty;
        public string Iban { get; set; } = string.Empty;
    }
}
