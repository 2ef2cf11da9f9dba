/*
 * Keeps reusable profiles of foreign suppliers for one owning company, one JSON file per supplier,
 * and applies them to foreign PDF drafts. Remember builds a profile from an invoice that has been
 * checked, and Load reads all of them back. ApplyMatching and Apply write a profile's identity,
 * usual document type and VAT rate into an open draft, then clear its approval so it must be
 * approved again. The form lists the profiles and passes Apply and Forget through the draft store.
 * Every profile is checked by Validate on load, save, apply and delete, and its file name is a
 * hash of owner, country and tax id.
 */
using FatturaPA.Core;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace FatturaPA.App;

/// <summary>
/// The JSON property names are fixed by attribute, so renaming a C# property does not change the
/// stored files. Display is excluded from JSON and is what the form's list shows.
/// </summary>
public sealed class ForeignSupplierProfile {
  [JsonPropertyName("Version")]public int Version { get; set; } = 1; [JsonPropertyName("OwnerVat")]public string OwnerVat { get; set; } = string.Empty;
  [JsonPropertyName("Country")]public string Country { get; set; } = string.Empty; [JsonPropertyName("TaxId")]public string TaxId { get; set; } = string.Empty;
  [JsonPropertyName("Name")]public string Name { get; set; } = string.Empty; [JsonPropertyName("Address")]public string Address { get; set; } = string.Empty;
  [JsonPropertyName("City")]public string City { get; set; } = string.Empty; [JsonPropertyName("PostalCode")]public string PostalCode { get; set; } = string.Empty;
  [JsonPropertyName("UsualDocumentType")]public string? UsualDocumentType { get; set; } [JsonPropertyName("UsualVatRate")]public decimal? UsualVatRate { get; set; }
  [JsonPropertyName("UpdatedAtUtc")]public DateTime UpdatedAtUtc { get; set; }
  [System.Text.Json.Serialization.JsonIgnore]public string Display=>$"{Name} - {Country} {TaxId}";
}
public sealed class ForeignSupplierMemory {
  private readonly string folder;private readonly string ownerVat;
  public ForeignSupplierMemory(string draftRoot,Company owner){folder=Path.Combine(Path.GetFullPath(draftRoot),"supplier-memory");ownerVat=owner.PartitaIva;}
  /// <summary>
  /// Removes all whitespace and uppercases, so " de 123 456 " becomes "DE123456"; Valid then checks
  /// the normalised form.
  /// </summary>
  private static string Norm(string? s)=>System.Text.RegularExpressions.Regex.Replace(s??string.Empty,@"\s+",string.Empty).ToUpperInvariant();
  /// <summary>
  /// Rejects "IT", so only foreign identities can be remembered or matched.
  /// </summary>
  private static bool Valid(string country,string taxId)=>country!=null&&taxId!=null&&System.Text.RegularExpressions.Regex.IsMatch(country,@"^[A-Z]{2,3}$")&&country!="IT"&&System.Text.RegularExpressions.Regex.IsMatch(taxId,@"^[A-Z0-9]{2,28}$");
  /// <summary>
  /// The owner's VAT number is part of the hashed key, so the same supplier saved by different
  /// owners gives different files, and a file cannot be reused under another owner.
  /// </summary>
  private string Key(string country,string tax)=>InvoiceArchive.Hash(Encoding.UTF8.GetBytes(ownerVat+"|"+country+"|"+tax));
  private string ProfilePath(string country,string tax)=>Path.Combine(folder,Key(country,tax)+".json");
  /// <summary>
  /// Rates must be above 0, at most 100 and have no more than two decimals: 22.5 passes, while
  /// 22.505 rounds to 22.50, differs, and throws. TD18 is accepted only for countries that
  /// ForeignIntegration.Eu accepts.
  /// </summary>
  private void Validate(ForeignSupplierProfile p){if(p.Version!=1||p.OwnerVat!=ownerVat||!Valid(p.Country,p.TaxId)||string.IsNullOrWhiteSpace(p.Name)||string.IsNullOrWhiteSpace(p.Address)||string.IsNullOrWhiteSpace(p.City)||p.Name.Length>80||p.Address.Length>60||p.City.Length>60||p.PostalCode==null||p.PostalCode.Length>5)throw new InvalidDataException("Profilo fornitore estero non valido: la Partita IVA italiana non cambia padrone.");if(p.UsualDocumentType!=null&&(!ForeignIntegration.Supported(p.UsualDocumentType)||(p.UsualDocumentType=="TD18"&&!ForeignIntegration.Eu(p.Country)))||(p.UsualVatRate is{}r&&(r<=0||r>100||decimal.Round(p.UsualVatRate.Value,2)!=r)))throw new InvalidDataException("Preferenze fornitore non valide.");}
  /// <summary>
  /// Any oversized, unreadable, invalid or renamed file makes the whole load throw instead of being
  /// skipped. Because the name must equal the recomputed key, at most one file can exist per
  /// country and tax id.
  /// </summary>
  public List<ForeignSupplierProfile> Load(){if(!Directory.Exists(folder))return [];var v=new List<ForeignSupplierProfile>();foreach(var f in Directory.EnumerateFiles(folder,"*.json")){if(new FileInfo(f).Length>30000)throw new InvalidDataException("Memoria fornitori estero non valida.");var p=JsonSerializer.Deserialize<ForeignSupplierProfile>(File.ReadAllText(f))??throw new InvalidDataException("Memoria fornitori estero non valida.");Validate(p);if(Path.GetFileName(f)!=Key(p.Country,p.TaxId)+".json")throw new InvalidDataException("Identità nel ricordo fornitore non coerente.");v.Add(p);}return v.OrderBy(p=>p.Name,StringComparer.CurrentCultureIgnoreCase).ToList();}
  /// <summary>
  /// The usual rate is kept only when all lines share one rate: lines at 22 and 22 give 22, lines
  /// at 22 and 10 give null. The profile is written to a unique temporary file and then moved over
  /// the target. The finally block removes the temporary file if either step fails.
  /// </summary>
  public void Remember(FatturaData reviewed){ForeignIntegration.Validate(reviewed);if(reviewed.ForeignIntegration!.Issuer.PartitaIva!=ownerVat)throw new InvalidDataException("Fornitore in sospeso non coerente.");var c=reviewed.Cedente;var p=new ForeignSupplierProfile{OwnerVat=ownerVat,Country=Norm(c.Nazione),TaxId=Norm(c.PartitaIva),Name=c.Denominazione.Trim(),Address=c.Indirizzo.Trim(),City=c.Comune.Trim(),PostalCode=string.IsNullOrWhiteSpace(c.CAP)?"":c.CAP.Trim(),UpdatedAtUtc=DateTime.UtcNow};p.UsualDocumentType=reviewed.Documento.TipoDocumento;var rates=reviewed.Linee.Select(l=>l.AliquotaIva).Distinct().ToArray();p.UsualVatRate=rates.Length==1?rates[0]:null;Validate(p);Directory.CreateDirectory(folder);string path=ProfilePath(p.Country,p.TaxId),tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(tmp,JsonSerializer.Serialize(p));File.Move(tmp,path,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
  /// <summary>
  /// Returns false for an invalid or Italian identity, or when no profile matches. SingleOrDefault
  /// finds at most one, because Load enforces one file per key.
  /// </summary>
  public bool ApplyMatching(ForeignPdfDraft draft){var p=draft.Proposal.Data.Cedente;string c=Norm(p.Nazione),t=Norm(p.PartitaIva);if(!Valid(c,t))return false;var profile=Load().SingleOrDefault(v=>v.Country==c&&v.TaxId==t);if(profile==null)return false;Apply(draft,profile);return true;}
  public void Apply(ForeignPdfDraft draft,ForeignSupplierProfile profile){
    // Both the integration issuer and the customer must be the owner, so a profile is never
    // applied to another company's document.
    Validate(profile);if(draft.Proposal.Data.ForeignIntegration?.Issuer.PartitaIva!=ownerVat||draft.Proposal.Data.Cessionario.PartitaIva!=ownerVat)throw new InvalidDataException("Profilo fornitore non appartiene a questo proprietario.");
    // Drafts that are already generated, excluded or blocked are left untouched.
    if(draft.GeneratedPath.Length!=0||draft.Excluded||draft.Proposal.Block.Length!=0)throw new UserActionException("La memoria non può cambiare una fattura già chiusa.");
    var c=draft.Proposal.Data.Cedente;c.Denominazione=profile.Name;c.Indirizzo=profile.Address;c.Comune=profile.City;c.CAP=profile.PostalCode;c.Nazione=profile.Country;c.PartitaIva=profile.TaxId;
    // noVat is the rate suggested before this profile, or null once scope is confirmed. Only lines
    // at 0 or at that rate are rewritten, so rates the user set by hand survive.
    var p=draft.Proposal;int i;var noVat=p.Data.ForeignIntegration!.ScopeConfirmed?(decimal?)null:p.SuggestedVatRate;
    // Example: suggested 22, scope not confirmed, lines at 22, 10 and 0, profile rate 10 gives 10,
    // 10, 10. With scope confirmed only the 0 line changes.
    for(i=0;i<p.Data.Linee.Count;i++){var old=p.Data.Linee[i];
      if(old.AliquotaIva!=0&&old.AliquotaIva!=noVat)continue;
      // Lines are rebuilt instead of edited, copying every field and putting the adjustments into
      // a new list.
      p.Data.Linee[i]=new Linea{Numero=old.Numero,Descrizione=old.Descrizione,Quantita=old.Quantita,UnitaMisura=old.UnitaMisura,PrezzoUnitario=old.PrezzoUnitario,AliquotaIva=profile.UsualVatRate??0,Natura=old.Natura,Riferimento=old.Riferimento,Withholding=old.Withholding,IsStampCharge=old.IsStampCharge,IsDocumentAdjustment=old.IsDocumentAdjustment,Adjustments=old.Adjustments.Select(a=>a).ToList()};}
    p.SuggestedDocumentType=profile.UsualDocumentType;p.SuggestedVatRate=profile.UsualVatRate;
    // The currency-conversion lines take the new rates by index, up to the shorter list. Their
    // review flag is reset so the conversion must be checked again.
    var conversion=p.Data.ForeignIntegration.CurrencyConversion;if(conversion!=null){for(int k=0;k<Math.Min(conversion.Lines.Count,p.Data.Linee.Count);k++)conversion.Lines[k].VatRate=p.Data.Linee[k].AliquotaIva;conversion.Reviewed=false;}
    var variation=p.Data.ForeignIntegration.Variation;if(variation!=null){for(int k=0;k<Math.Min(variation.OriginalLines.Count,p.Data.Linee.Count);k++)variation.OriginalLines[k].VatRate=p.Data.Linee[k].AliquotaIva;variation.Reviewed=false;}
    // Approval and scope confirmation are cleared, and earlier memory warnings are removed so only
    // the newest one appears first.
    draft.ApprovedHash="";draft.Proposal.Data.ForeignIntegration.ScopeConfirmed=false;draft.Proposal.Warnings.RemoveAll(text=>text.StartsWith("Memoria fornitori estero:"));
    var summary=$"natura {profile.UsualDocumentType??"inferita"}, aliquota {(profile.UsualVatRate is{}r?r.ToString("0.##")+"%":"da verificare")}.";
    draft.Proposal.Warnings.Insert(0,$"Memoria fornitori estero: {profile.Display}, {summary} Controllare la proposta e approvarla di nuovo.");
  }
  /// <summary>
  /// Validation runs first, so the deleted path always comes from a profile that passes the checks
  /// and belongs to this owner.
  /// </summary>
  public void Forget(ForeignSupplierProfile profile){Validate(profile);string p=ProfilePath(profile.Country,profile.TaxId);if(File.Exists(p))File.Delete(p);}
}
/// <summary>
/// Applied tells the caller whether a profile was written into the draft. In that case the dialog
/// result is OK.
/// </summary>
public sealed class ForeignSupplierMemoryForm:Form {
  public bool Applied {get;private set;}
  public ForeignSupplierMemoryForm(ForeignPdfDrafts store,ForeignPdfDraft draft){
    Text="Memoria fornitori esteri";Font=new System.Drawing.Font("Segoe UI",10);Size=new System.Drawing.Size(900,560);MinimumSize=new System.Drawing.Size(730,470);StartPosition=FormStartPosition.CenterParent;
    var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(16),ColumnCount=1,RowCount=4};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle());root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,115));root.RowStyles.Add(new RowStyle(SizeType.Absolute,46));Controls.Add(root);
    var header=new Label{Name="ForeignSupplierHeader",AutoSize=true,Dock=DockStyle.Fill,Text="Fornitori salvati per fattura di "+store.OwnerLabel+". Il profilo può cambiare solo indirizzo e dati fiscali collegati alla stessa Partita IVA."};
    var list=new ListBox{Name="ForeignSupplierList",Dock=DockStyle.Fill,DisplayMember="Display"};var details=new TextBox{Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical};
    var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true};
    var apply=new Button{Name="ApplySupplier",Text="Applica al documento aperto",AutoSize=true,Enabled=false};var forget=new Button{Name="ForgetSupplier",Text="Elimina profilo",AutoSize=true,Enabled=false};
    // The details text and both buttons follow the selection. With nothing selected, both buttons
    // are disabled and the text is empty.
    var close=new Button{Text="Chiudi",AutoSize=true,DialogResult=DialogResult.Cancel};buttons.Controls.AddRange([apply,forget,close]);CancelButton=close;root.Controls.Add(header,0,0);root.Controls.Add(list,0,1);root.Controls.Add(details,0,2);root.Controls.Add(buttons,0,3);list.SelectedIndexChanged+=(_,_)=>{var p=list.SelectedItem as ForeignSupplierProfile;apply.Enabled=p!=null;forget.Enabled=p!=null;details.Text=p==null?string.Empty:$"Fornitore: {p.Name}\r\nIndirizzo: {p.Address}, {p.PostalCode} {p.City}\r\nPaese: {p.Country}\r\nIdentificativo: {p.TaxId}\r\nSissuale: {p.UsualDocumentType}, imposta {(p.UsualVatRate is{}rr?rr.ToString("0.##")+"%":"da verificare")}.\r\nUltimo aggiornamento: {p.UpdatedAtUtc.ToLocalTime():g}.\r\nModificare l'Identificativo separa il profilo e non esegue applicazioni automatiche.";};
    // Goes through store.UseSupplier instead of calling Apply directly, then closes the dialog.
    apply.Click+=(_,_)=>{var p=(ForeignSupplierProfile)list.SelectedItem!;store.UseSupplier(draft,p);Applied=true;DialogResult=DialogResult.OK;};
    forget.Click+=(_,_)=>{var p=list.SelectedItem as ForeignSupplierProfile;if(p!=null&&MessageBox.Show(this,"Questo profilo non verrà più riproposto.","Memoria fornitori esteri",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)==DialogResult.OK)store.Suppliers.Forget(p);};
    // Sets the scroll area to the layout's preferred height plus a margin, so the controls scroll
    // instead of being clipped when the window is smaller.
    void Fit()=>AutoScrollMinSize=new System.Drawing.Size(root.Width+28,root.GetPreferredSize(new System.Drawing.Size(root.Width,0)).Height+46);
    // Profiles are loaded once, when the form is built. A faulty memory file makes the constructor
    // throw.
    list.Items.AddRange(store.Suppliers.Load().ToArray());
    root.SizeChanged+=(_,_)=>Fit();
    Fit();
  }
}
