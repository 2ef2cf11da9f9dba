/*
 * Adds four buttons to a client form's panel and reaches the form's fields only through the get
 * and set delegates, by client property name. Cerca dati runs an online lookup, lets the user pick
 * results in a ClientImportForm and writes them back through set. The two invoice buttons check
 * the fiscal classification and regime before opening an invoice for a recipient built from the
 * fields; Cerca SDI opens a public web page.
 */
using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>Safe asynchronous online client lookup for client forms.</summary>
public static partial class ClientLookupActions
{
    /// <summary>Adds the online lookup, invoice and SDI buttons to a button panel.</summary>
    public static void Add(FlowLayoutPanel panel, Form owner, Func<string,string> get, Action<string,string> set)
    {
        Button lookup = ClientSearchForm.CreateButton("Cerca dati", false);
        Button invoice = ClientSearchForm.CreateButton("Emetti fattura", false);
        Button invoiceOnly = ClientSearchForm.CreateButton("Invio aggiuntivo", false);
        Button sdi = ClientSearchForm.CreateButton("Cerca SDI", false);
        lookup.Name = "btnOnlineLookup";
        invoice.Name = "btnInvoiceFromClient";
        invoiceOnly.Name = "btnInvoiceFromClientOnly";
        sdi.Name = "btnSdiPublicLookup";
        lookup.Click += async (_,_) => await BusyAsync();
        invoice.Click += (_,_) => RequestInvoiceOwnerKind("FatturaPA.SendToAdditionalRecipient");
        invoiceOnly.Click += (_,_) => RequestInvoiceOwnerKind("FatturaPA.SendToAdditionalRecipientOnly");
        sdi.Click += (_,_) => SdiPublicLookup(owner, get);
        panel.Controls.Add(lookup); panel.Controls.Add(invoice); panel.Controls.Add(invoiceOnly); panel.Controls.Add(sdi);
        async Task BusyAsync()
        {
            // The lookup ends after 25 seconds or when the owner form closes, whichever comes
            // first.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            FormClosedEventHandler closed = (_,_) => timeout.Cancel();
            owner.FormClosed += closed;
            // Disabled while running, so the button can't start a second lookup at the same time.
            lookup.Enabled = false;
            lookup.Text = "Ricerca...";
            try
            {
                var result = await ClientDataSources.LookupAsync(get("NomeFile"), get("PartitaIva"), timeout.Token);
                if (!owner.IsDisposed) Show(result);
            }
            catch(Exception error)
            {
                if (!owner.IsDisposed) ShowError(error);
            }
            finally
            {
                // Unsubscribed in finally, before the using disposes the token source, so a later
                // close never cancels a disposed source.
                owner.FormClosed -= closed;
                if (!lookup.IsDisposed) { lookup.Enabled = true; lookup.Text = "Cerca dati"; }
            }
        }
        void RequestInvoiceOwnerKind(string local)
        {
            // Azienda and SoloP pass unless RegimeFiscale is RF19, Privato always passes, and any
            // other classification fails.
            var respectsFiscalRegime = Fiscal.ClassifyInputType(get("CodiceFiscale"), get("PartitaIva"), get("NomeCognome")) switch
            {
                FiscalInputType.Azienda or FiscalInputType.SoloP => get("RegimeFiscale") != "RF19",
                FiscalInputType.Privato => true,
                _ => false
            };
            // The additional-recipient flow needs the check above; the recipient-only flow is
            // refused just for RF19, whatever the classification.
            if (local == "FatturaPA.SendToAdditionalRecipient" && !respectsFiscalRegime)
                MessageBox.Show("Il regime fiscale RF19 non è previsto nel flusso con cedente od aggiuntivo; invio annullato.", "Già accettata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (local == "FatturaPA.SendToAdditionalRecipientOnly" && get("RegimeFiscale") == "RF19")
                MessageBox.Show("RF19 non è ammesso per la trasmissione diretta ad SDI senza FatturaPA.", "Già accettata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if(Invoice.Show(local==LocalIntegration.SendToAdditionalRecipient?"FatturaPA.SendToAdditionalRecipient":"FatturaPA.SendToAdditionalRecipientOnly", owner, 0, Invoice.Recipient(get("Denominazione"),get("NomeCognome"),get("CodiceFiscale"),get("PartitaIva"),get("CodiceDestinatario"),get("Email"),get("Pec"))) is { DialogResult: DialogResult.OK } invoiceForm)
                invoiceForm.Dispose();
        }
        void Show(ClientLookupResult result)
        {
            using var dialog = new ClientImportForm(result, get);
            if (dialog.ShowDialog(owner) != DialogResult.OK) return;
            // Each chosen value goes through set, keyed by property name.
            foreach (var item in dialog.SelectedFields) set(item.Key, item.Value);
        }
        void ShowError(Exception error) => ClientModuleOperation.Fail(owner, new[]{"Configura i certificati e il PIN di firma digitale.","Verifica che la smart card sia inserita.","Verifica la connessione internet."}, error);
    }

    /// <summary>Opens the Agenzia delle Entrate's public VAT number check.</summary>
    private static void SdiPublicLookup(Form owner, Func<string,string> get)
    {
        try { ClientSearchForm.Open(ClientDataSources.AdeUrl); }
        catch (Exception error) { ClientModuleOperation.Fail(owner, new[] { "Verifica la connessione internet." }, error); }
    }
}
