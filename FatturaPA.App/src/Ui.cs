/*
 * Holds the fixed Italian text of the invoice PDF as constants, grouped by section: titles,
 * separators, foreign integration, parties, payment, references, lines and totals. Many values
 * begin or end with a space, comma or parenthesis, and those edges are part of the printed text;
 * trimming or adding a space changes every line built from them. Several names hold the same text,
 * and each name affects only its own uses.
 */
namespace FatturaPA.App;

/// <summary>Labels and separators of the invoice PDF.</summary>
public static class Ui
{
    // Titles
    public const string Fattura = "Fattura";
    /// <summary>
    /// The document-type titles are plain nouns with no trailing punctuation.
    /// </summary>
    public const string NotaCredito = "Nota di credito";
    public const string NotaCreditoFinanziaria = "Nota di credito finanziaria";
    public const string Autofattura = "Autofattura";
    public const string FatturaParziale = "Fattura parziale";
    public const string NotaVariazioneTemporale = "Nota di variazione temporale";
    public const string NotaVariazioneFinanziaria = "Nota di variazione finanziaria";
    /// <summary>
    /// Trailing space, so a number joined directly after it reads "n. 12".
    /// </summary>
    public const string N = "n. ";
    /// <summary>
    /// Capitalised and with a trailing space only; Del below is lowercase with a space on both
    /// sides.
    /// </summary>
    public const string DelF = "Del ";
    public const string Pagina = "Pagina ";
    public const string NotaCreditoPer = "Nota di credito relativa alla fattura n. ";

    // Separators
    public const string Del = " del ";
    public const string Spazio = " ";
    /// <summary>
    /// Same single space as Spazio; editing one leaves the other unchanged.
    /// </summary>
    public const string Sep = " ";
    public const string Virg = ", ";
    /// <summary>
    /// Closes a parenthesis and adds a comma; SpProv opens one with a leading space.
    /// </summary>
    public const string Virg2 = "), ";
    public const string SpProv = " (";
    /// <summary>
    /// Same text as Virg.
    /// </summary>
    public const string Virgola = ", ";
    public const string CapoPunto = ". ";
    public const string TrattoVert = " | ";
    public const string Spaziatrattino = " - ";
    public const string Percent = "%";
    /// <summary>
    /// Arr, Obl and F are single characters; F closes a parenthesis left open elsewhere, as in
    /// AEsenteIva.
    /// </summary>
    public const string Arr = "→";
    public const string Obl = "/";
    public const string F = ")";

    // Foreign integration and reverse charge
    public const string AutofatturaPer = "Autofattura per conto di ";
    /// <summary>
    /// Ends in a space, so the name follows directly.
    /// </summary>
    public const string ComputoPer = "Integrazione IVA a cura di ";
    public const string FxRiferimento = "Documento estero n. ";
    public const string FxDel = "del ";
    public const string FxRicezione = "ricevuto il ";
    public const string FxOperazione = "operazione del ";
    public const string ScadenzaCalcolata = "Scadenza calcolata: ";
    /// <summary>
    /// Lowercase with no edge spaces, so any joining punctuation comes from elsewhere.
    /// </summary>
    public const string CambiGiorniPrecedenti = "cambi BCE del giorno precedente";
    public const string ImportiConvertiti = "Importi convertiti in euro";
    public const string Riga = "Riga";
    public const string DaprimaRiga = "Riga originale";

    // Parties
    public const string Emittente = "Cedente / prestatore";
    /// <summary>
    /// Emittente and Destinatario head the two party blocks.
    /// </summary>
    public const string Destinatario = "Cessionario / committente";
    /// <summary>
    /// No trailing space, unlike Cf, which differs from CF only by that space.
    /// </summary>
    public const string P = "P.IVA";
    public const string CF = "C.F.";
    public const string Cf = "C.F. ";
    public const string Iva = "IVA ";
    public const string Email = "Email: ";
    public const string Pec = "PEC: ";
    public const string Iban = "IBAN";
    /// <summary>
    /// The code values follow these labels directly after the colon and space.
    /// </summary>
    public const string Sdi = "Codice destinatario: ";
    public const string CuUfficio = "Codice univoco ufficio: ";

    // Advances and payment
    public const string ScorpAnticipo = "Scorporo degli acconti già fatturati";
    public const string ImponibileScorp = "Imponibile scorporato ";
    public const string IvaScorp = "IVA scorporata ";
    /// <summary>
    /// Complete sentences ending in a full stop, printed as they stand.
    /// </summary>
    public const string RecuperoStraordinario = "Recupero degli acconti sui SAL: gli importi detratti seguono lo stato di avanzamento dei lavori.";
    public const string DetrazioneSignificativa = "Acconti detratti in proporzione ai lavori fatturati.";
    public const string DetrazioneSeInferiore = "Acconti detratti per intero, fino all'importo della presente fattura.";
    public const string DetrazioneBase = "La detrazione riduce imponibile e IVA della presente fattura.";
    public const string Modalita = "Modalità di pagamento: ";
    public const string PagamentoRateale = "pagamento a rate";
    public const string PagamentoAcconto = "pagamento con anticipo";
    public const string Rimessa = "pagamento completo";
    /// <summary>
    /// Acconto and Saldo end in a colon and space, ready for an amount.
    /// </summary>
    public const string Acconto = "Acconto: ";
    public const string Saldo = "Saldo: ";
    public const string AVista = " a vista";
    public const string NotaAcconto = "Acconto e saldo sono compresi nel netto a pagare.";
    public const string Rate = "Rate";
    public const string Rata = "Rata";
    /// <summary>
    /// Al and Di carry a leading space, so they follow a preceding value.
    /// </summary>
    public const string Al = " al";
    public const string Di = " euro";

    // References
    public const string ProgettoScorp = " progetto ";
    /// <summary>
    /// Same text as Righe.
    /// </summary>
    public const string LineaPerLinea = " righe ";
    public const string Cig = "CIG ";
    public const string Cup = "CUP ";
    public const string ComIvzScorp = "Codice commessa/convenzione: ";
    public const string EdilizioScorp = "Progetto: ";
    public const string Righe = " righe ";
    public const string Tutte = " (tutte le righe)";
    /// <summary>
    /// "SAL n. " and PhaseSal combine with a number and a phase; PhaseSal has spaces on both sides.
    /// </summary>
    public const string Sal = "SAL n. ";
    public const string PhaseSal = " fase ";
    public const string SuImponibileDi = " su imponibile di ";
    public const string Detratti = " detratti";
    public const string Fasi = "Fasi: ";
    public const string DDT = "DDT n. ";
    public const string AlSaldoScorp = "Fattura differita per le consegne fino al ";

    // Lines
    public const string Dettaglio = "Descrizione";
    /// <summary>
    /// Column headers of the line table, written without edge spaces.
    /// </summary>
    public const string U = "Q.tà";
    public const string UM = "U.M.";
    public const string Prezzo = "Prezzo";
    public const string Aliquota = "IVA %";
    public const string Importo = "Importo";
    public const string Sgr = "sconto ";
    public const string Mag = "maggiorazione ";
    public const string SpSogg = " (soggetta a ritenuta)";
    /// <summary>
    /// Opens a parenthesis it does not close.
    /// </summary>
    public const string AEsenteIva = " (senza IVA, natura ";
    public const string Cfr = " - rif. ";

    // Totals
    public const string Corpo = "Riepilogo IVA";
    /// <summary>
    /// Spaces on both sides separate a preceding value from the amount that follows.
    /// </summary>
    public const string SpzNat = " natura ";
    public const string SpzImp = " imponibile ";
    public const string SpzOss = " imposta ";
    public const string ContrScalItaliaViva = "Contributo previdenziale ";
    public const string DiIvaVir = ", aliquota IVA ";
    public const string SoggRit = ", soggetto a ritenuta";
    public const string Ritenuta = "Ritenuta ";
    public const string Imponibile = " Imponibile ";
    public const string RecuperoSul = "Ritenute già operate sugli acconti: ";
    public const string CheEsclusoDal = " euro, escluse dal calcolo della ritenuta.";
    public const string PagAnticRif = "Acconto rif. fattura n. ";
    public const string EsclusoImponibile = ": escluso dall'imponibile ";
    public const string SuTotale = " su un totale di ";
    public const string Bollo = "Imposta di bollo: ";
    /// <summary>
    /// Starts with "euro" without a leading space, so the preceding amount must end in one.
    /// </summary>
    public const string EA = "euro, addebitata al cliente";
    public const string PrevidenzaNetta = "Contributo previdenziale netto: ";
    public const string SplitImposta = "IVA in scissione dei pagamenti, versata dal committente: ";
    public const string ArR = "Arrotondamento: ";
    public const string TotaleFattura = "Totale documento: ";
    public const string IvaCaricoCli = "IVA a carico del committente: ";
    /// <summary>
    /// Begins with " euro", following the amount given after IvaCaricoCli.
    /// </summary>
    public const string Cfr2 = " euro, da non versare al cedente.";
    public const string SenzaIvaens = "Operazione in inversione contabile: l'IVA non è dovuta al cedente.";
    public const string SenzaIvaArt72 = "IVA integrata dal committente, non esposta dal fornitore estero: ";
    public const string ImportiIvaArt72 = "Variazione dell'IVA integrata dal committente: ";
    public const string RequisitoFatturaElettronica = "Documento da trasmettere allo SdI entro il giorno 15 del mese successivo alla ricezione della fattura estera.";
    public const string RequisitoRiferimenti = "La variazione riporta i riferimenti del documento integrato.";
    /// <summary>
    /// Ends in a colon with no trailing space, unlike TotaleFattura.
    /// </summary>
    public const string TotaleCompl = "Netto a pagare:";
}
