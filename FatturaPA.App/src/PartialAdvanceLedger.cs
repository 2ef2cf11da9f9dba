/*
 * Computes how much of an invoiced advance is still free to draw on, checks new partial portions
 * against that balance, and splits a chosen net amount into a new portion. Remaining starts from a
 * copy of the source advance. It subtracts the portion recorded in each matching archived invoice
 * XML and in each active work-coverage record, then lets allocation notes adjust the result.
 * RequireAvailable compares a selection with that balance, and Select and SelectAmounts build
 * portions that ValidatePortion then checks. Portions are tied to their source by SourceHash, Date
 * and Number, and lines inside them are matched by key tuples, so those keys must stay unique
 * within a portion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FatturaPA.App;
public static class PartialAdvanceLedger
{
    /// <summary>
    /// Returns string.Empty when the container is null or has no descendant of that name, so a
    /// missing element compares equal only to an empty field.
    /// </summary>
    private static string FirstValue(System.Xml.Linq.XContainer container,string name){return container?.Descendants(name).FirstOrDefault()?.Value??string.Empty;}
    /// <summary>
    /// Key used to reject duplicate tax lines in a portion; it uses the same four fields as the
    /// line lookups below.
    /// </summary>
    private static(decimal,string,string,bool)TaxAmountKey(FatturaPA.Core.AdvanceTaxAmount amount) => (amount.Rate,amount.Nature,amount.Reference,amount.Withholding);
    /// <summary>
    /// Includes Rate, while the lookups below match withholdings by Type and Reason (plus
    /// IncludePensions), so two lines differing only in Rate pass the duplicate check.
    /// </summary>
    private static(string,string,decimal)WithholdingKey(FatturaPA.Core.AdvanceWithholding withholding) => (withholding.Type,withholding.Reason,withholding.Rate);
    /// <summary>
    /// All four header identifiers must equal the advance's fields exactly.
    /// </summary>
    private static bool MatchesHeaderParties(System.Xml.Linq.XDocument doc,FatturaPA.Core.InvoicedAdvance advance){var header=doc.Root.Element(StringTable.aph(624588687));var buyer=header.Element(StringTable.aph(624588629));return FirstValue(header.Element(StringTable.aph(624588654)),StringTable.aph(624588614))==advance.SellerVat&&FirstValue(buyer,StringTable.aph(624588614))==advance.BuyerVat&&FirstValue(buyer,StringTable.aph(624588594))==advance.BuyerCf&&FirstValue(buyer.Element(StringTable.aph(624565813)),StringTable.aph(624601095))==advance.BuyerCountry;}
    /// <summary>
    /// Passes if at least one element of that name matches all six party fields.
    /// </summary>
    private static bool MatchesPartyDetails(System.Xml.Linq.XDocument doc,FatturaPA.Core.InvoicedAdvance advance)=>doc.Descendants(StringTable.aph(624594437)).Any(y=>{var c=y.Element(StringTable.aph(624565813));return FirstValue(y.Element(StringTable.aph(624588629)),StringTable.aph(624588614))==advance.BuyerVat&&FirstValue(y.Element(StringTable.aph(624588629)),StringTable.aph(624588594))==advance.BuyerCf&&FirstValue(c,StringTable.aph(624601095))==advance.BuyerCountry&&FirstValue(c,StringTable.aph(624588614))==advance.SellerVatCountry&&FirstValue(y.Element(StringTable.aph(624588305)),StringTable.aph(624565163))==advance.SellerCountry&&FirstValue(y.Element(StringTable.aph(624574588)),StringTable.aph(624588614))==advance.TaxRepresentativeVatCountry;});
    /// <summary>
    /// A non-partial portion must equal the source. A partial one may differ only in its divisible
    /// parts, and each part must stay within the matching source line.
    /// </summary>
    public static void ValidatePortion(FatturaPA.Core.InvoicedAdvance source,FatturaPA.Core.InvoicedAdvance portion)
    {
        portion=AdvancePensionLedger.Normalize(source,portion);
        AdvancePensionLedger.Validate(source,portion);
        if(!portion.IsPartial)
        {
            // JSON comparison means any field difference, including list order, rejects the
            // portion.
            if(System.Text.Json.JsonSerializer.Serialize(source)!=System.Text.Json.JsonSerializer.Serialize(portion))throw new UserActionException(StringTable.aph(624437452));
            return;
        }
        // Restores the source's divisible fields and clears the partial markers on a copy. The
        // comparison below then tests only fields a portion is not allowed to change.
        var copy=portion.Copy();copy.Pensions=source.Pensions;copy.Amounts=source.Amounts;copy.Withholdings=source.Withholdings;copy.Rounding=source.Rounding;copy.IsPartial=false;copy.OriginalNet=0;
        if(System.Text.Json.JsonSerializer.Serialize(copy)!=System.Text.Json.JsonSerializer.Serialize(source)||portion.OriginalNet!=source.Net||portion.Net<=0||portion.Net>source.Net||portion.Amounts.Select(TaxAmountKey).Distinct().Count()!=portion.Amounts.Count||portion.Withholdings.Select(WithholdingKey).Distinct().Count()!=portion.Withholdings.Count)throw new UserActionException(StringTable.aph(624437359));
        // SingleOrDefault throws if two source lines share the key. Each line must be positive,
        // unchanged by RoundAmount, and no larger than its source line.
        foreach(var a in portion.Amounts){var s=source.Amounts.SingleOrDefault(x=>x.Rate==a.Rate&&x.Nature==a.Nature&&x.Reference==a.Reference&&x.Withholding==a.Withholding);if(s==null||a.Net<=0||a.Net!=FatturaPA.Core.FatturaData.RoundAmount(a.Net)||a.Net>s.Net)throw new UserActionException(StringTable.aph(624437307));}
        // IncludePensions is not part of the lookup, but it must agree with the source line.
        foreach(var w in portion.Withholdings){var s=source.Withholdings.SingleOrDefault(x=>x.Type==w.Type&&x.Reason==w.Reason);if(s==null||s.IncludePensions!=w.IncludePensions||w.Amount<=0||w.Amount!=FatturaPA.Core.FatturaData.RoundAmount(w.Amount)||w.Amount>s.Amount)throw new UserActionException(StringTable.aph(624437759));}
        // Rounding must be zero, or share the source's sign and not exceed its magnitude; with a
        // source value of -0.03, -0.02 passes and 0.01 fails.
        if(portion.Rounding!=FatturaPA.Core.FatturaData.RoundAmount(portion.Rounding)||Math.Abs(portion.Rounding)>Math.Abs(source.Rounding)||portion.Rounding!=0&&Math.Sign(portion.Rounding)!=Math.Sign(source.Rounding))throw new UserActionException(StringTable.aph(624437677));
    }
    /// <summary>
    /// exclude names an invoice whose portion, together with every invoice it corrects, is not
    /// subtracted. This lets a caller re-check an invoice against the balance without counting it
    /// twice.
    /// </summary>
    public static FatturaPA.Core.InvoicedAdvance Remaining(InvoiceArchive archive,FatturaPA.Core.InvoicedAdvance source,string? exclude=null)
    {
        // A load that produced warnings stops here, so the balance is never computed from a
        // partial archive.
        var all=archive.Load(false);if(archive.Warnings.Count>0)throw new UserActionException(StringTable.aph(624437601));
        // The loop follows CorrectionOfId from the excluded id and adds each id to seen. It stops
        // at an unknown id, at the end of the chain, or on a repeat. Example: C corrects B, and B
        // corrects A, so seen becomes {C, B, A}.
        var seen=new HashSet<string>();var excluded=exclude==null?string.Empty:InvoiceArchive.Identity(exclude);
        while(excluded.Length>0&&seen.Add(excluded))excluded=all.FirstOrDefault(x=>x.Id==excluded)?.CorrectionOfId??string.Empty;
        var remaining=source.Copy();
        foreach(var r in all.Where(x=>x.Status!=StringTable.aph(624436250)&&!seen.Contains(x.Id)))
        {
            // A missing XML file stops the operation instead of silently leaving its portion
            // unsubtracted.
            if(!File.Exists(r.XmlPath))throw new UserActionException(StringTable.aph(624437548));var doc=InvoiceXmlValidator.Read(r.XmlPath);
            if(!MatchesHeaderParties(doc,source)||!MatchesPartyDetails(doc,source))continue;
            // Records with this status consume nothing, unless the last event for the record
            // carries the matching SDI error, which stops the operation.
            if(r.Status==StringTable.aph(624595912))
            {
                var e=archive.Events().LastOrDefault(x=>x.InvoiceId==r.Id);
                if(e?.SdiErrors.Any(x=>x.Code=="<emptyxmlelementname>"&&x.FileName=="<emptyxmlelementname>")==true)
                    throw new UserActionException(StringTable.aph(624438002));
                continue;
            }
            // Skips the document when an element of that name holds the record's own Id.
            if(doc.Descendants(StringTable.aph(624595898)).Any(x=>x.Value==r.Id))continue;
            if(FirstValue(doc,StringTable.aph(624590101))==StringTable.aph(624597883))throw new UserActionException(StringTable.aph(624437897));
            var documentType=FirstValue(doc,StringTable.aph(624590101));
            // Only these three document types consume advances; one other type, tested just above,
            // aborts instead.
            if(documentType!=StringTable.aph(624569307)&&
                documentType!=StringTable.aph(624569254)&&
                documentType!=StringTable.aph(624564498))continue;
            // When a snapshot file sits beside the XML, its stored hash must match the XML's
            // current hash.
            if(File.Exists(r.XmlPath+StringTable.aph(624564268)))
            {
                var snap=System.Text.Json.JsonSerializer.Deserialize<EditableInvoice.Snapshot>(File.ReadAllText(r.XmlPath+StringTable.aph(624564268)));
                if(snap==null||snap.Hash!=InvoiceArchive.FileHash(r.XmlPath))throw new UserActionException(StringTable.aph(624437796));
            }
            // Single requires exactly one metadata element under the root, and exactly one entry
            // in it must refer to this source.
            var current=InvoicedAdvanceRules.ReadMetadata(doc.Root.Elements(StringTable.aph(624684613)).Single())
                .Where(x=>x.SourceHash==source.SourceHash&&x.Date==source.Date&&x.Number==source.Number).ToList();
            if(current.Count!=1)throw new UserActionException(StringTable.aph(624438209));
            var portion=AdvancePensionLedger.Normalize(source,current[0]);ValidatePortion(source,portion);
            // Shift with -1 removes the pension part. Amounts, withholdings and rounding are then
            // subtracted line by line using the same keys ValidatePortion already checked.
            AdvancePensionLedger.Shift(remaining,portion,-1);
            foreach(var a in portion.Amounts)remaining.Amounts.Single(x=>
                x.Rate==a.Rate&&x.Nature==a.Nature&&x.Reference==a.Reference&&
                x.Withholding==a.Withholding).Net-=a.Net;
            foreach(var w in portion.Withholdings)remaining.Withholdings.Single(x=>
                x.Type==w.Type&&x.Reason==w.Reason&&
                x.IncludePensions==w.IncludePensions).Amount-=w.Amount;
            remaining.Rounding-=portion.Rounding;
        }
        // Portions held in active work-coverage records consume the advance in the same way as
        // archived invoices.
        foreach(var record in WorkCoverageLedger.Active(archive))
            foreach(var portion in record.Data.InvoicedAdvances.Where(x=>
                x.SourceHash==source.SourceHash&&x.Date==source.Date&&
                x.Number==source.Number))
            {
                ValidatePortion(source,portion);
                AdvancePensionLedger.Shift(remaining,AdvancePensionLedger.Normalize(source,portion),-1);
                foreach(var a in portion.Amounts)remaining.Amounts.Single(x=>x.Rate==a.Rate&&x.Nature==a.Nature&&x.Reference==a.Reference&&x.Withholding==a.Withholding).Net-=a.Net;
                foreach(var w in portion.Withholdings)remaining.Withholdings.Single(x=>x.Type==w.Type&&x.Reason==w.Reason&&x.IncludePensions==w.IncludePensions).Amount-=w.Amount;
                remaining.Rounding-=portion.Rounding;
            }
        // Allocation notes may further change the remainder, with the same exclusion applied.
        AllocationNoteLedger.ApplyAdvance(archive,source,remaining,exclude);
        // A tolerance of 0.0005 absorbs tiny negative residues. The rounding bounds apply only
        // when nothing is excluded.
        if(!AdvancePensionLedger.Nonnegative(remaining)||
            remaining.Amounts.Any(x=>x.Net<-.0005m)||
            remaining.Withholdings.Any(x=>x.Amount<-.0005m)||
            (exclude==null&&(Math.Abs(remaining.Rounding)>Math.Abs(source.Rounding)||
                remaining.Rounding!=0&&Math.Sign(remaining.Rounding)!=Math.Sign(source.Rounding))))
            throw new UserActionException(StringTable.aph(624438127));
        return remaining;
    }
    /// <summary>
    /// The selection is normalized and validated first. Each of its lines, and its rounding
    /// magnitude, must then fit within the balance computed without the excluded invoice; the error
    /// message reports the available net.
    /// </summary>
    public static void RequireAvailable(InvoiceArchive archive,FatturaPA.Core.InvoicedAdvance source,FatturaPA.Core.InvoicedAdvance selected,string exclude)
    {
        selected=AdvancePensionLedger.Normalize(source,selected);ValidatePortion(source,selected);
        var available=Remaining(archive,source,exclude);AdvancePensionLedger.Validate(available,selected);
        if(selected.Amounts.Any(x=>x.Net>available.Amounts.Single(y=>y.Rate==x.Rate&&y.Nature==x.Nature&&y.Reference==x.Reference&&y.Withholding==x.Withholding).Net)||
            selected.Withholdings.Any(x=>x.Amount>available.Withholdings.Single(y=>y.Type==x.Type&&y.Reason==x.Reason&&y.IncludePensions==x.IncludePensions).Amount)||
            Math.Abs(selected.Rounding)>Math.Abs(available.Rounding))
            throw new UserActionException(StringTable.aph(624598376)+source.Number+StringTable.aph(624438017)+available.Net.ToString(StringTable.aph(624598546))+StringTable.aph(624436462));
    }
    public static FatturaPA.Core.InvoicedAdvance Select(FatturaPA.Core.InvoicedAdvance source,
        FatturaPA.Core.InvoicedAdvance available,decimal net)
    {
        if(net<=0||net!=FatturaPA.Core.FatturaData.RoundAmount(net)||net>available.Net)throw new UserActionException(StringTable.aph(624436402));
        var factor=net/available.Net;var amounts=available.Amounts.Select(x=>FatturaPA.Core.FatturaData.RoundAmount(x.Net*factor)).ToArray();
        // A negative value means the rounded lines overshoot, and cents are taken off instead.
        int cents=decimal.ToInt32((net-amounts.Sum())*100);
        foreach(var index in Enumerable.Range(0,amounts.Length).OrderByDescending(i=>amounts[i]).ThenBy(i=>i).Take(Math.Abs(cents)))
            amounts[index]+=Math.Sign(cents)*.01m;
        return SelectAmounts(source,available,amounts);
    }
    /// <summary>
    /// amounts lines up by index with available.Amounts; zero entries are allowed but are dropped
    /// from the result.
    /// </summary>
    public static FatturaPA.Core.InvoicedAdvance SelectAmounts(FatturaPA.Core.InvoicedAdvance source,
        FatturaPA.Core.InvoicedAdvance available,IReadOnlyList<decimal> amounts)
    {
        if(amounts.Count!=available.Amounts.Count||amounts.Where((x,i)=>x<0||x!=FatturaPA.Core.FatturaData.RoundAmount(x)||x>available.Amounts[i].Net).Any()||amounts.Sum()<=0)throw new UserActionException(StringTable.aph(624436295));
        var net=amounts.Sum();var factor=net/available.Net;
        var result=source.Copy();result.IsPartial=true;result.OriginalNet=source.Net;
        result.Amounts=available.Amounts.Select((a,i)=>new FatturaPA.Core.AdvanceTaxAmount{Net=amounts[i],Rate=a.Rate,Nature=a.Nature,Reference=a.Reference,Withholding=a.Withholding}).Where(a=>a.Net>0).ToList();
        result.Pensions=AdvancePensionLedger.Select(available,result);
        var withholdingOriginal=available.Amounts.Where(x=>x.Withholding).Sum(x=>x.Net);
        // Withholdings shrink by the selected share of withholding-subject net, or by the overall
        // factor when no line is subject. Example: 50 of 200 subject gives 0.25, so a withholding
        // of 40 becomes 10.
        var withholdingFactor=withholdingOriginal>0?result.Amounts.Where(x=>x.Withholding).Sum(x=>x.Net)/withholdingOriginal:factor;
        result.Withholdings=available.Withholdings.Select(w=>new FatturaPA.Core.AdvanceWithholding{Amount=FatturaPA.Core.FatturaData.RoundAmount(w.Amount*withholdingFactor),IncludePensions=w.IncludePensions,Rate=w.Rate,Reason=w.Reason,Type=w.Type}).Where(w=>w.Amount>0).ToList();
        // A full selection keeps rounding unchanged, so no cent is lost to scaling.
        result.Rounding=net==available.Net?available.Rounding:FatturaPA.Core.FatturaData.RoundAmount(available.Rounding*factor);
        // When the entire untouched source is selected, the result becomes the whole advance,
        // which ValidatePortion then requires to equal the source.
        if(net==source.Net&&System.Text.Json.JsonSerializer.Serialize(available.Amounts)==System.Text.Json.JsonSerializer.Serialize(source.Amounts)&&System.Text.Json.JsonSerializer.Serialize(available.Withholdings)==System.Text.Json.JsonSerializer.Serialize(source.Withholdings)&&available.Rounding==source.Rounding&&System.Text.Json.JsonSerializer.Serialize(available.Pensions)==System.Text.Json.JsonSerializer.Serialize(source.Pensions)){result.IsPartial=false;result.OriginalNet=0;}
        ValidatePortion(source,result);return result;
    }
    /// <summary>
    /// Allocation checks run only for documents that contain a non-matching element of that name.
    /// </summary>
    public static void RequireSendable(InvoiceArchive archive,string path)
    {
        var doc=InvoiceXmlValidator.Read(path);
        if(doc.Descendants(StringTable.aph(624595898)).Any(x=>x.Value!="<emptyxmlelementname>"))
            InvoiceAllocationLedger.Validate(archive,EditableInvoice.ReadForVariation(path),path);
    }
}
