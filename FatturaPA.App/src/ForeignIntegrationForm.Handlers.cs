using FatturaPA.Core;

namespace FatturaPA.App;

public sealed partial class ForeignIntegrationForm
{
   /// <summary>
   /// Keeps a new document's date on the date the rules require: the receipt date when the receipt
   /// rule applies (EU supplier, or TD19 from FR), otherwise the operation date.
   /// </summary>
   private void SyncDocumentDate()
   {
      if ( editedInvoice is not null ) return;
      var country = supplierCountry.Text.Trim().ToUpperInvariant();
      documentDate.Value = ForeignIntegration.Eu(country) ||
         (SelectedDocumentType() == "TD19" && country == "FR") ?
         receivedDate.Value.Date : operationDate.Value.Date;
   }

   /// <summary>
   /// Fills the blank supplier and original-document fields from the text of the loaded original.
   /// </summary>
   private void ApplyOriginal(string text)
   {
      var proposal = ForeignPdfProposal.Parse(text, issuer, sourcePath, sourceHash);
      var read = proposal.Data;
      if ( string.IsNullOrWhiteSpace(supplierName.Text) ) supplierName.Text = read.Cedente.Denominazione;
      if ( string.IsNullOrWhiteSpace(supplierVatId.Text) )
      { supplierCountry.Text = read.Cedente.Nazione; supplierVatId.Text = read.Cedente.PartitaIva; }
      if ( string.IsNullOrWhiteSpace(originalNumber.Text) )
      { originalNumber.Text = read.ForeignIntegration.OriginalNumber;
        originalDate.Value = read.ForeignIntegration.OriginalDate; }
      if ( string.IsNullOrWhiteSpace(originalTotal.Text) && proposal.OriginalTotal is { } total )
         originalTotal.Text = total.ToString(System.Globalization.CultureInfo.CurrentCulture);
      detailsBox.Text = string.Join(Environment.NewLine, proposal.Warnings);
   }

   private sealed partial class FormState
   {
      public void OnLinesChanged(object? sender, EventArgs e) => Owner.RefreshSummary();

      public void OnAddLineClick(object? sender, EventArgs e)
      {
         var index = Owner.lines.Rows.Add(string.Empty, 1, string.Empty, 22);
         Owner.lines.CurrentCell = Owner.lines.Rows[index].Cells[0];
      }

      /// <summary>
      /// Takes the original document (XML or PDF) as the source, fingerprinted as it is now.
      /// </summary>
      public void OnBrowseClick(object? sender, EventArgs e)
      {
         using var dialog = new OpenFileDialog { Filter = "Documento originale (*.xml;*.pdf)|*.xml;*.pdf" };
         if ( dialog.ShowDialog(Owner) != DialogResult.OK ) return;
         Owner.sourcePath = dialog.FileName;
         Owner.sourceHash = InvoiceArchive.FileHash(dialog.FileName);
         Owner.detailsBox.Text = Owner.sourcePath;
      }

      public void OnPrimaryActionClick(object? sender, EventArgs e) => Owner.RefreshSummary();

      public void OnReceivedDateChanged(object? sender, EventArgs e) => Owner.SyncDocumentDate();

      public void OnOperationDateChangedInForm(object? sender, EventArgs e) => Owner.SyncDocumentDate();

      public void OnCountryChanged(object? sender, EventArgs e) => Owner.SyncDocumentDate();

      public void OnDocumentTypeChanged(object? sender, EventArgs e) => Owner.SyncDocumentDate();

      public void OnDocumentTypeRefresh(object? sender, EventArgs e) => Owner.RefreshSummary();

      /// <summary>
      /// Any edit makes the last summary stale.
      /// </summary>
      public void OnFieldTextChanged(object? sender, EventArgs e) => Owner.summaryLabel.Text = string.Empty;

      public void OnFieldDateChanged(object? sender, EventArgs e) => Owner.summaryLabel.Text = string.Empty;

      /// <summary>
      /// In review mode the built data is handed to ApproveReview; otherwise it is saved to the
      /// archive, which needs the licence check to pass. Both close the form on success.
      /// </summary>
      public void OnActionClick(object? sender, EventArgs e)
      {
         try
         {
            if ( ReviewText is null && !Owner.isAllowed() ) return;
            Owner.ClearErrors();
            var data = Owner.Build();
            if ( ReviewText is not null )
            {
               ApproveReview?.Invoke(data);
               Owner.ReviewedData = data;
            }
            else
               Owner.GeneratedPath = ForeignIntegrationDocuments.Save(Owner.invoiceArchive, data,
                  Owner.outputDirectory, Owner.editedInvoice, Owner.isCorrection);
            Owner.DialogResult = DialogResult.OK;
         }
         catch ( Exception exception ) { Owner.ShowError(exception); }
      }
   }

   private sealed partial class LayoutHost
   {
      /// <summary>
      /// Adds a labelled field in the next cell of the two-column data layout, label first so
      /// AssociatedLabel finds it.
      /// </summary>
      public void AddField(string label, Control control)
      {
         var cell = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true,
            FlowDirection = FlowDirection.TopDown, WrapContents = false };
         cell.Controls.Add(new Label { Text = label, AutoSize = true });
         control.Width = 360;
         cell.Controls.Add(control);
         conversionLayout.Controls.Add(cell, nextRow % 2, nextRow / 2);
         nextRow++;
      }

      public void OnMainLayoutResized(object? sender, EventArgs e) => conversionLayout.PerformLayout();
   }

   private sealed partial class ConversionPanel
   {
      public void AddField(string label, Control control)
      {
         layout.Controls.Add(new Label { Text = label, AutoSize = true });
         layout.Controls.Add(control);
      }

      /// <summary>
      /// Loads an original PDF as the source and shows its text for review.
      /// </summary>
      public void OnLoadOriginalPdfClick(object? sender, EventArgs e)
      {
         try
         {
            using var dialog = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf" };
            if ( dialog.ShowDialog(form) != DialogResult.OK ) return;
            notesBox.Text = ForeignPdfText.Read(dialog.FileName);
            form.sourcePath = dialog.FileName;
            form.sourceHash = InvoiceArchive.FileHash(dialog.FileName);
         }
         catch ( Exception exception ) { form.ShowError(exception); }
      }

      /// <summary>
      /// The rate fields only apply to a currency other than EUR.
      /// </summary>
      public void UpdateRateFieldsEnabled()
      {
         var foreign = form.currency.Text.Length > 0 && form.currency.Text != "EUR";
         foreach ( var control in new Control[] { form.rate, form.rateDate, form.dateBasis,
                  form.rateSource, form.previousDateReason, form.conversionReviewed } )
            control.Enabled = foreign;
      }

      /// <summary>
      /// Any change to the conversion data voids its confirmation.
      /// </summary>
      private void Changed() => form.conversionReviewed.Checked = false;

      public void OnCurrencyChanged(object? sender, EventArgs e) { Changed(); UpdateRateFieldsEnabled(); }
      public void OnUnitsChanged(object? sender, EventArgs e) => Changed();
      public void OnRateDateChanged(object? sender, EventArgs e) => Changed();
      public void OnDateBasisChanged(object? sender, EventArgs e) => Changed();
      public void OnRateSourceChanged(object? sender, EventArgs e) => Changed();
      public void OnPreviousReasonChanged(object? sender, EventArgs e) => Changed();
      public void OnOriginalTotalChanged(object? sender, EventArgs e) => Changed();
   }

   private sealed partial class Callbacks
   {
      /// <summary>
      /// New grid rows start at quantity 1 and 22%; from the "apply" button the text of the loaded
      /// original is applied to its form.
      /// </summary>
      public void OnRowDefaultsOrApplyOriginal(object? sender, EventArgs e)
      {
         if ( e is DataGridViewRowEventArgs row )
         {
            row.Row.Cells["Quantita"].Value = 1;
            row.Row.Cells["Aliquota IVA"].Value = 22;
         }
         else if ( sender is Control control && control.FindForm() is ForeignIntegrationForm form &&
                  form.Controls.Find("reviewed-original", true).FirstOrDefault() is TextBox original )
            form.ApplyOriginal(original.Text);
      }
   }

   private sealed partial class RateRefreshPanel
   {
      /// <summary>
      /// Looks up the ECB rate for the basis date (the original document's date when that basis is
      /// chosen, otherwise the operation date). On request the rate fields are filled; the
      /// automatic check fills them only while no rate is entered and otherwise compares.
      /// </summary>
      public async Task CheckEcbRateAsync(bool automatic)
      {
         var key = form.RateKey();
         if ( form.rateCheckRunning || (automatic && form.checkedRateKey == key) ) return;
         var currency = form.currency.Text;
         if ( currency.Length == 0 || currency == "EUR" ) return;
         form.rateCheckRunning = true; refreshButton.Enabled = false;
         try
         {
            var basis = form.dateBasis.SelectedIndex == 2 ? form.originalDate.Value.Date :
               form.operationDate.Value.Date;
            var quote = await EcbExchangeRates.GetAsync(currency, basis);
            if ( !automatic || form.rate.Value == 0 )
            {
               form.rate.Value = quote.UnitsPerEuro; form.rateDate.Value = quote.RateDate;
               form.rateSource.Text = quote.Source; form.previousDateReason.Text = quote.PreviousReason;
            }
            form.rateCheckPassed = form.rate.Value == quote.UnitsPerEuro && form.rateDate.Value.Date == quote.RateDate;
            form.checkedRateKey = key;
            noteLabel.Text = $"BCE {quote.RateDate:d}: {quote.UnitsPerEuro} {currency} per 1 EUR" +
               (form.rateCheckPassed ? "." : "; il cambio inserito è diverso.");
         }
         catch ( Exception exception ) { noteLabel.Text = exception.Message; }
         finally { form.rateCheckRunning = false; refreshButton.Enabled = true; }
      }

      private void Changed() => form.rateCheckPassed = false;

      public async void OnShown(object? sender, EventArgs e) => await CheckEcbRateAsync(true);
      public void OnCurrencySelected(object? sender, EventArgs e) => Changed();
      public void OnOriginalDateChanged(object? sender, EventArgs e) => Changed();
      public void OnOperationDateChanged(object? sender, EventArgs e) => Changed();
      public void OnDateBasisSelected(object? sender, EventArgs e) => Changed();
      public void OnRateUnitsChanged(object? sender, EventArgs e) => Changed();
      public void OnRateSourceTextChanged(object? sender, EventArgs e) => Changed();
      public void OnRateDateChangedInPanel(object? sender, EventArgs e) => Changed();
      public void OnPreviousReasonTextChanged(object? sender, EventArgs e) => Changed();
   }

   private sealed partial class VariationPanel
   {
      public void AddField(string label, Control control)
      {
         layout.Controls.Add(new Label { Text = label, AutoSize = true });
         layout.Controls.Add(control);
      }

      /// <summary>
      /// Lists the archived foreign integrations a variation can refer to.
      /// </summary>
      public void OnListTargetsClick(object? sender, EventArgs e)
      {
         try
         {
            form.variationTarget.Items.Clear();
            form.variationTarget.Items.AddRange(form.invoiceArchive.Load(false)
               .Where(invoice => ForeignIntegration.Supported(invoice.DocumentType))
               .Select(invoice => (object)new InvoiceKey(invoice)).ToArray());
         }
         catch ( Exception exception ) { form.ShowError(exception); }
      }

      public void OnVariationTargetChanged(object? sender, EventArgs e)
      {
         if ( form.variationTarget.SelectedItem is not InvoiceKey key ) return;
         try { form.LinkVariation(key.Invoice.XmlPath); }
         catch ( Exception exception ) { form.ShowError(exception); }
      }

      /// <summary>
      /// Kind and reason changes void the review of the original amounts.
      /// </summary>
      public void OnVariationKindChanged(object? sender, EventArgs e) => form.variationReviewed.Checked = false;
      public void OnVariationReasonChanged(object? sender, EventArgs e) => form.variationReviewed.Checked = false;
   }

   private sealed partial class ControlWatcher
   {
      public void OnDateChanged(object? sender, EventArgs e) => form.ClearError(control);
      public void OnNumberChanged(object? sender, EventArgs e) => form.ClearError(control);
      public void OnComboChanged(object? sender, EventArgs e) => form.ClearError(control);
      public void OnTextChanged(object? sender, EventArgs e) => form.ClearError(control);
   }

   private sealed partial class CheckBoxWatcher
   {
      public void OnCheckedChanged(object? sender, EventArgs e) => form.ClearError(checkBox);
   }
}
