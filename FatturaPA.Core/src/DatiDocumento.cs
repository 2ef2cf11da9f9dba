namespace FatturaPA.Core;

/// <summary>
/// Represents the document data for generating an invoice.This class contains information about the document type, currency, date and number.
/// </summary>
public class DatiDocumento
{
    /// <summary>
    /// New documents default to type TD01 in euro, dated today.
    /// </summary>
    private string _tipoDocumento = "TD01";
    private string _divisa = "EUR";
    private DateTime _data = DateTime.Today;
    /// <summary>
    /// The default number is "1/" followed by the current year, fixed when the object is created.
    /// </summary>
    private string _numero = "1/" + DateTime.Today.Year;
    private string _modalitaPagamento;
    private string _condizioniPagamento;

    /// <summary>
    /// Header fields are init-only, while the payment fields below stay settable after creation.
    /// </summary>
    public string TipoDocumento
    {
        get => _tipoDocumento;
        init => _tipoDocumento = value;
    }

    public string Divisa
    {
        get => _divisa;
        init => _divisa = value;
    }

    public DateTime Data
    {
        get => _data;
        set => _data = value;
    }

    public string Numero
    {
        get => _numero;
        init => _numero = value;
    }

    public string ModalitaPagamento
    {
        get => _modalitaPagamento;
        set => _modalitaPagamento = value;
    }

    public string CondizioniPagamento
    {
        get => _condizioniPagamento;
        set => _condizioniPagamento = value;
    }
}
