/*
 * Fills the invoice being edited with data from other invoices and runs the product-licence
 * screens. ApplyInvoiceData copies unit prices into the lines grid by position. AllocateAdvances
 * scans the archive for advances from the same sender and customer, and CreateVariation rebuilds
 * the form from one selected archived invoice. All three change shared form state
 * (invoicedAdvances, documentRounding and the stamp, VAT, withholding and contribution settings)
 * and then call UpdateTotals followed by ClearSelection. The licence methods share the license and
 * hasLicense fields, and the remaining methods build and style the controls these screens use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using FatturaPA.Core;

namespace FatturaPA.App {
  public partial class MainForm : Form {
    void ApplyInvoiceData(FatturaPA.Core.FatturaData data) {
      // Rows whose Tag is set are left out of both the count and the copy.
      var rows = linesGrid.Rows.Cast<DataGridViewRow>().Where(row => row.Tag is null).ToList();
      // The count check comes before any cell is written, so a mismatch such as two rows against
      // three lines leaves the grid unchanged.
      if (rows.Count != data.Linee.Count) throw new UserActionException("Per attingere da un'altra fattura accodata devono coincidere righe e ordine dei prodotti");
      // For each matched row, the Tag on cell 6 is cleared and cell 3 takes the source unit price.
      for (var i = 0; i < rows.Count; i++) {
        rows[i].Cells[6].Tag = null;
        rows[i].Cells[3].Value = data.Linee[i].PrezzoUnitario;
      }
      // The rounding is assigned before UpdateTotals so that the recomputed totals already use it.
      documentRounding = data.DocumentRounding;
      UpdateTotals();
      ClearSelection();
    }

    /* Choose (or correct) prior invoices with the same sender and customer. */
    void AllocateAdvances() {
      // The current form data supplies the document type and the sender and customer identities
      // that archived invoices are matched against.
      var current = EffectiveInvoiceData();
      var type = current.Documento.TipoDocumento;
      // Only TD24, TD25 and TD26 may take advances; any other document type is rejected before the
      // archive is read.
      if (type is not ("TD24" or "TD25" or "TD26")) throw new UserActionException("L'attingimento simultaneo è usato su acconti, bozze, note di credito o aggiungi, non su nota integrativa o utilizzo");
      // Each candidate advance is stored together with the amount still available from it, as
      // reported by PartialAdvanceLedger.
      var allGross = new List<(FatturaPA.Core.InvoicedAdvance Advance, FatturaPA.Core.InvoicedAdvance Remaining)>();
      // Simulated invoices are skipped, and archive entries whose XML file no longer exists are
      // skipped without any error.
      foreach (var archived in archive.Load(false).Where(item => !item.IsSimulation)) {
        if (!File.Exists(archived.XmlPath)) continue;
        var previous = EditableInvoice.ReadForVariation(archived.XmlPath);
        // The sender VAT number is compared ignoring case, and the customer is compared through
        // MatchesTaxIdentity. An invoice must match on both to be offered.
        if (!string.Equals(previous.Cedente.PartitaIva, current.Cedente.PartitaIva, StringComparison.OrdinalIgnoreCase) || !previous.Cessionario.MatchesTaxIdentity(current.Cessionario)) continue;
        // Invoices that TryReadAdvance cannot read as an advance are skipped.
        if (!EditableInvoice.TryReadAdvance(archived.XmlPath, out var advance)) continue;
        // The path of the invoice being edited, or null when there is none, is passed to the
        // ledger when it computes the remaining amount.
        allGross.Add((advance!, PartialAdvanceLedger.Remaining(archive, advance!, editableInvoice?.Path)));
      }
      // The callback lets the dialog push a selection into invoicedAdvances and refresh the totals
      // while it is still open.
      using var dialog = new AdvanceAllocationDialog(allGross, invoicedAdvances, advances => {invoicedAdvances = advances; UpdateTotals();});
      // Only OK replaces the advances with dialog.Result. On any other result nothing is
      // reassigned here, so only what the dialog already pushed through the callback remains.
      if (dialog.ShowDialog(this) == DialogResult.OK) {invoicedAdvances = dialog.Result; UpdateTotals(); ClearSelection();}
    }

    /* Configure a note of variation from the selected archived invoice. */
    void CreateVariation() {
      // An invoice must be selected in the archive. The checks that follow all throw before the
      // form is touched.
      var source = SelectedInvoice ?? throw new UserActionException("Selezionare prima una fattura dall'archivio");
      // Simulations and invoices whose status ends in "fallback" cannot be used as a source.
      if (source.IsSimulation || source.Status.EndsWith("fallback")) throw new UserActionException("Una simulazione o fattura non accettata non può alimentare la variazione");
      // The XML is checked against the stored company only when requiresCompanyCheck is set.
      if (requiresCompanyCheck) RequireInvoiceCompany(source.XmlPath, appStorage.LoadCompany());
      var data = EditableInvoice.ReadForVariation(source.XmlPath);
      // The file hash of the source XML is passed together with its data to build the advance
      // record.
      var advance = InvoicedAdvanceRules.FromInvoice(data, InvoiceArchive.FileHash(source.XmlPath));
      var remaining = PartialAdvanceLedger.Remaining(archive, advance, null);
      // Rejects the source when nothing is left to draw, for example when earlier variations have
      // already used its whole net amount.
      if (remaining.Net <= 0) throw new UserActionException("L'imponibile attingibile di questa fattura è già zero");
      // The default button is No. Any answer other than Yes returns with the form still unchanged.
      if (MessageBox.Show(this, "I dati di questa fattura sostituiranno quelli già compilati. Continuare?", "Attingimento", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
      BeginNewInvoice(data.Cessionario);
      // A TD01 source also selects TD01 in the picker. This throws if the picker holds no TD01
      // item. For any other type, the picker keeps whatever BeginNewInvoice set.
      if (data.Documento.TipoDocumento == "TD01") documentTypePicker.SelectedItem = documentTypePicker.Items.Cast<object>().First(item => item is DocType kind && kind.Code == "TD01");
      // Any earlier advances are replaced by a single selection of the full remaining net. For
      // example, with 800 remaining, all 800 is drawn.
      invoicedAdvances = new List<FatturaPA.Core.InvoicedAdvance> {PartialAdvanceLedger.Select(advance, remaining, remaining.Net)};
      vatPayment = data.VatPayment.Copy(); stampDuty = data.Stamp.Copy();
      // Automatic stamp mode is switched to Unrecoverable. Any other mode is kept as copied.
      if (stampDuty.Mode == FatturaPA.Core.StampMode.Automatic) stampDuty.Mode = FatturaPA.Core.StampMode.Unrecoverable;
      withholdings = data.Withholdings.Select(item => item.Copy()).ToList(); pensionContributions = data.Contributions.Select(item => item.Copy()).ToList();
      // Manual bases are cleared on the copies, so no manual base carries over from the source.
      foreach (var extra in withholdings) extra.ManualBase = null;
      foreach (var extra in pensionContributions) extra.ManualBase = null;
      statusLabel2.Text = "Variazione generata dalla fattura selezionata. Modificare righe e manutenzioni prima di creare il file";
      UpdateTotals();
      ClearSelection();
    }

    /// <summary>
    /// Wires the licence controls and adds both buttons to the container. When gated is false it
    /// stops there: no license object is created and the refresh timer is not started.
    /// </summary>
    void SetupLicenseControls(Control container, bool gated) {
      hasLicense = gated;
      // Clicking the hint renews when the licence can already operate, and opens activation
      // otherwise, including when license is null.
      hintLabel.Click += (_, _) => {if (license?.CanOperate(null) == true) RenewLicense(); else ActivateLicense();};
      licenseButton.Click += (_, _) => ActivateLicense();
      hintLabel.SizeChanged += OnHintLayoutChanged;
      refreshTimer.Tick += OnRefreshHints;
      Disposed += OnRefreshTimerDisposed;
      activateButton = new Button {Name = "btnChooseDocumentType", Text = "Premium", Width = 152, Height = 42, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = InactiveNavColor, Margin = new Padding(0, 12, 0, 0)};
      activateButton.Click += OnReloadRequested;
      container.Controls.Add(activateButton); container.Controls.Add(licenseButton);
      if (!gated) return;
      // If creation fails, license stays null. RefreshLicenseStatus then treats the licence as not
      // allowed and shows the same "Licenza non disponibile" text.
      try {license = ProductLicense.Create();} catch {activateButton.Text = "Licenza non disponibile";}
      RefreshLicenseStatus(); refreshTimer.Start(); Shown += OnAsyncExportClick;
    }
    /// <summary>
    /// A licence counts as allowed when licensing is not gated or when license reports it can
    /// operate. A null license is not allowed.
    /// </summary>
    void RefreshLicenseStatus() {
      var allowed = !hasLicense || license?.CanOperate(null) == true;
      if (activateButton is not null) activateButton.Text = allowed ? "Aggiorna dati e regole" : "Licenza non disponibile";
      // The renewal reminder is only checked for a gated licence that is already allowed.
      var renewalDue = allowed && hasLicense && license?.RenewalReminder(DateTimeOffset.Now) == true;
      hintLabel.ForeColor = allowed ? Color.FromArgb(130, 85, 0) : Color.Firebrick;
      // The hint is shown either for a blocked licence or for a due renewal. The licence button is
      // shown only when licensing is gated.
      hintLabel.Visible = !allowed || renewalDue; licenseButton.Visible = hasLicense;
      // The renewal text relies on ExpiresAt having a value whenever RenewalReminder returns true.
      hintLabel.Text = !allowed
        ? (license?.Status ?? "non verificata") + ". Cliccare per inserire attivazione e acquisto"
        : (renewalDue ? $"La licenza scade il {license!.ExpiresAt!.Value.ToLocalTime():dd/MM/yyyy}. Il rinnovo annuale prevede attivazioni illimitate. Cliccare per rinnovare." : string.Empty);
    }
    /// <summary>
    /// Returns true at once when licensing is not gated or the licence already operates. Otherwise
    /// it opens the modal activation dialog and checks again once it closes.
    /// </summary>
    bool EnsureLicensed() {
      RefreshLicenseStatus();
      if (!hasLicense || license?.CanOperate(null) == true) return true;
      ActivateLicense();
      return license?.CanOperate(null) == true;
    }
    /// <summary>
    /// Does nothing when licensing is not gated. The license object is created only if it is still
    /// null, and if creation fails a message is shown and no form opens.
    /// </summary>
    void PurchaseLicense() {
      if (!hasLicense) return;
      try {license ??= ProductLicense.Create();} catch {MessageBox.Show(this, "Plugin di licenza non disponibile in questo ambiente", "Premium"); return;}
      using var form = new LicensePurchaseForm(license); form.ShowDialog(this); RefreshLicenseStatus();
    }
    /// <summary>
    /// Follows the same lazy creation as PurchaseLicense, and passes RenewLicense and
    /// PurchaseLicense as callbacks to the activation form.
    /// </summary>
    void ActivateLicense() {
      if (!hasLicense) return;
      try {license ??= ProductLicense.Create();} catch {MessageBox.Show(this, "Plugin di licenza non disponibile in questo ambiente", "Premium"); return;}
      using var form = new LicenseActivationForm(license, RenewLicense, PurchaseLicense); form.ShowDialog(this); RefreshLicenseStatus();
    }
    /// <summary>
    /// Builds three lines of text: the sender, the payment link and a fixed notice about the
    /// subscription.
    /// </summary>
    internal static string RenewalText(string senderAddress, string paymentUrl) => $"Mittente associato: {senderAddress}{Environment.NewLine}" + $"Link pagamento Stripe per questa tenancy: {paymentUrl}{Environment.NewLine}" + "Premium è abbonamento: per continuare il collegamento SDI usare la conferma Link PagoPA ricevuta dallo striscione Xpay. Le attestazioni del pagamento PagoPA non vengono usate al posto di Stripe.";
    void RenewLicense() {
      SdiConfig config;
      // An unreadable configuration falls back to a new default SdiConfig, so the dialog still
      // opens.
      try {config = SdiConfigManager.Load();} catch {config = new SdiConfig();}
      using var form = CreateLicenseRenewalDialog(config, Path.Combine(FatturaPA.Storage.Paths.BaseDir, "pagamenti"), null);
      form.ShowDialog(this);
    }
    /// <summary>
    /// send is passed unchanged to LicenseRenewalRequest.SendAsync; callers here pass null.
    /// </summary>
    internal Form CreateLicenseRenewalDialog(SdiConfig settings, string paymentDir, Func<SdiConfig, MimeKit.MimeMessage, Task>? send = null) {
      // The returned form is not disposed here. The caller owns it, as RenewLicense does with
      // using.
      var form = new Form {Name = "LicenseRenewalDialog", Text = "Premium: rinnovo", Size = new Size(790, 650), MinimumSize = new Size(680, 570), StartPosition = FormStartPosition.CenterParent, Font = Font};
      var layout = new TableLayoutPanel {Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 5};
      // The layout has five rows. Four have fixed heights (100, 34, 100 and 76), and the third
      // row, which holds the editable text, takes all remaining height.
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute,100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,34)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,76));
      // If the sender cannot be resolved, "non impostato" is shown in its place.
      string sender; try {sender = LicenseRenewalRequest.Sender(settings);} catch {sender = "non impostato";}
      layout.Controls.Add(new Label {Name = "renewalSenderLabel", Text = "Mittente per lo sblocco: " + sender + ". Questa apertura integra i modelli PagoPA precaricati invece di usarli come sostituto.", Dock = DockStyle.Fill}, 0, 0);
      layout.Controls.Add(new TextBox {Text = "Usare ancora per quindici giorni l'ultimo link disponibile se presente; appena arriva il nuovo oppure al termine accreditare prima del download.", ReadOnly = true, Dock = DockStyle.Fill}, 0, 1);
      // The editable text starts from RenewalText, filled with two values from
      // previousLicenseEmail, and is capped at 20000 characters.
      var renewInvoice = new TextBox {Name = "renewalInbound", Text = RenewalText(previousLicenseEmail("LicenseInboundEmailAddress"), previousLicenseEmail("LicenseRenewalReplyAddress")), Multiline = true, MaxLength=20000, ScrollBars=ScrollBars.Vertical, Dock = DockStyle.Fill};
      layout.Controls.Add(renewInvoice, 0, 2);
      var renewButtons = new FlowLayoutPanel {Dock = DockStyle.Fill, WrapContents = true};
      var renew = new Button {Name = "renewalDownload", Text = "Scarica e apri link Stripe", Width = 245, Height = 38};
      var preview = new Button {Name = "renewalPreview", Text = "Anteprima", AutoSize=true, Height=38};
      var save = new Button {Text = "Salva copia", AutoSize=true, Height=38};
      var close = new Button {Text = "Rimanda", AutoSize=true, Height=38, DialogResult=DialogResult.Cancel};
      var renewNotice = new Label {Name = "renewalStatus", Text = "Prima del download viene creato un backup nella stessa cartella del metodo di pagamento activate.json", Dock = DockStyle.Fill, ForeColor=Color.DarkBlue};
      // The request object is created once and reused for every click. The renewing flag is shared
      // by all the buttons.
      var request = new LicenseRenewalRequest(settings, paymentDir); var renewing = false;
      // Runs a save or a send. Errors are shown in renewNotice instead of being thrown, and the
      // form stays open.
      async Task RunRenewal(bool saveOnly) {
        // A click that arrives while a run is still in progress returns immediately, so two sends
        // never overlap.
        if (renewing) return; renewing=true;
        try {
          // Blank text is rejected through the UserActionException catch below, so its message
          // appears in the status label.
          if (string.IsNullOrWhiteSpace(renewInvoice.Text)) throw new UserActionException("Incollare almeno la fattura di reinoltro");
          // Saving always comes first: the save-only path persists the request, and SendAsync
          // persists it before sending.
          if (saveOnly) {request.Save(renewInvoice.Text); renewNotice.Text="Metodo di pagamento salvato con backup."; return;}
          await request.SendAsync(renewInvoice.Text, send);
          renewNotice.Text="Comunicazione inviata alla casella Premium.";
        }
        catch (UserActionException error){renewNotice.Text=error.Message;} catch (Exception error){SupportReport.Default.Record(error,ErrorArea.Interface); renewNotice.Text="Errore durante la comunicazione/scaricamento: " + error.Message + "; è possibile riprovare senza cambiare dati.";}
        finally {renewing=false;}
      }
      // Closing the form sets renewing, so any RunRenewal that starts afterwards returns at once.
      // The preview goes through RunSafely so that a failure shows a warning.
      form.FormClosing += (_, _) => renewing=true; renew.Click += async (_,_)=>await RunRenewal(false); save.Click += async (_,_)=>await RunRenewal(true); preview.Click += (_,_)=>RunSafely(() => MessageBox.Show(form, renewInvoice.Text, "Anteprima"));
      // With close as CancelButton, pressing Escape also closes the dialog with Cancel.
      renewButtons.Controls.AddRange(new Control[] {renew,preview,save,close}); layout.Controls.Add(renewButtons,0,3); layout.Controls.Add(renewNotice,0,4); form.Controls.Add(layout); form.CancelButton=close; return form;
    }
    /// <summary>
    /// Every click goes through RunSafely. A primary button uses the accent colour with white text.
    /// </summary>
    Button CreateActionButton(string text, Action action, bool primary) {
      var button = new Button {Text = text, AutoSize = true, Height = 38, MinimumSize = new Size(110, 38), Padding = new Padding(12, 3, 12, 3), Margin = new Padding(0, 0, 8, 0), FlatStyle = FlatStyle.Flat, BackColor = primary ? accentColor : Color.White, ForeColor = primary ? Color.White : InactiveNavColor, Cursor = Cursors.Hand};
      button.FlatAppearance.BorderColor = Color.FromArgb(215, 222, 232);
      button.Click += (_, _) => RunSafely(action);
      return button;
    }
    /// <summary>
    /// Any exception is recorded under ErrorArea.Interface and shown as a warning, and it is not
    /// rethrown.
    /// </summary>
    void RunSafely(Action action) {
      try {action();}
      catch (Exception error) {SupportReport.Default.Record(error, ErrorArea.Interface); MessageBox.Show(this, error.Message, "Errore", MessageBoxButtons.OK, MessageBoxIcon.Warning);}
    }
    /// <summary>
    /// Gives an existing button the same flat look as CreateActionButton, but with a minimum width
    /// of 100 and a horizontal padding of 10.
    /// </summary>
    void StyleButton(Button button, bool primary) {
      button.AutoSize = true; button.AutoSizeMode = AutoSizeMode.GrowAndShrink; button.MinimumSize = new Size(100, 38); button.Height = 38;
      button.Padding = new Padding(10, 3, 10, 3); button.Margin = new Padding(0, 0, 8, 0); button.FlatStyle = FlatStyle.Flat;
      button.FlatAppearance.BorderColor = Color.FromArgb(215, 222, 232);
      button.BackColor = primary ? accentColor : Color.White; button.ForeColor = primary ? Color.White : InactiveNavColor;
    }
    /// <summary>
    /// Splits the width equally, so three columns get 33.33 percent each.
    /// </summary>
    static TableLayoutPanel CreateColumnLayout(int columns) {
      var layout = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = columns, BackColor = Color.White, Padding = new Padding(14), Margin = new Padding(0, 0, 0, 12)};
      for (var i = 0; i < columns; i++) layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
      return layout;
    }
    /// <summary>
    /// The caption is docked to the top at 24 pixels and the control is placed at y 27. The panel's
    /// SizeChanged handler keeps the control's width equal to the panel's client width.
    /// </summary>
    static void AddLabeledField(TableLayoutPanel table, string caption, Control control, int column, int row) {
      var panel = new Panel {Dock = DockStyle.Fill, Margin = new Padding(0, 0, 14, 4), Size = new Size(100, 65)};
      panel.Controls.Add(new Label {Text = caption, Dock = DockStyle.Top, Height = 24, ForeColor = Color.FromArgb(83, 99, 120)});
      control.Dock = DockStyle.None; control.SetBounds(0, 27, 100, 30);
      control.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; control.Margin = Padding.Empty;
      panel.SizeChanged += (_, _) => control.Width = panel.ClientSize.Width;
      panel.Controls.Add(control); control.BringToFront();
      table.Controls.Add(panel, column, row);
    }
    /// <summary>
    /// Applies one fixed look to the grid: no row headers, horizontal separators only, 36-pixel
    /// rows, and columns filled to the grid's width.
    /// </summary>
    static void StyleGrid(DataGridView grid) {
      grid.BorderStyle = BorderStyle.None; grid.BackgroundColor = Color.White; grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersHeight = 40;
      grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(239, 243, 249); grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(83, 99, 120);
      grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold); grid.DefaultCellStyle.Font = new Font("Segoe UI", 10f);
      grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(224, 235, 252); grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(27, 42, 65);
      grid.RowTemplate.Height = 36; grid.GridColor = Color.FromArgb(233, 238, 244); grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
      grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(249, 251, 254); grid.RowHeadersVisible = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
    }
  }
}
