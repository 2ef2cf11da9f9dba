/*
 * Keeps the pension components of an invoiced advance consistent with its tax amounts. Both are
 * matched on the key (rate, nature, reference, withholding). Select splits a source's pensions
 * across a portion in proportion to the portion's share of each key's amount. Normalize fills in
 * pensions and withholding IncludePensions flags the portion lacks, taking them from the source.
 * Validate, Shift and Nonnegative check or apply portions against a source or target.
 */
using FatturaPA.Core;
using System.Text.Json;
namespace FatturaPA.App;
public static class AdvancePensionLedger
{
    public const string Id = "Advance:pension";
    public static(decimal Rate,string Nature,string Reference,bool Withholding)Key(AdvancePension c)=>(c.VatRate,c.Nature,c.Reference,c.Withholding);
    private static(decimal Rate,string Nature,string Reference,bool Withholding)Key(AdvanceTaxAmount a)=>(a.Rate,a.Nature,a.Reference,a.Withholding);
    public static List<AdvancePension>? Select(InvoicedAdvance available,InvoicedAdvance portion)
    {
        if(available.Pensions is not {})return null;
        List<AdvancePension>r=[];
        foreach(var group in available.Pensions.GroupBy(Key))
        {
            var totalNatural=available.Amounts.Where(a=>Key(a)==group.Key).Sum(a=>a.Amount);
            var partNatural=portion.Amounts.Where(a=>Key(a)==group.Key).Sum(a=>a.Amount);
            // Keys with no amount in the portion get no pensions at all.
            if(partNatural==0)continue;
            var remaining=partNatural;
            foreach(var original in group)
            {
                // When the portion takes the whole base, pension amounts are copied exactly so
                // rounding cannot drift. Otherwise, with base 1000, part 250 and pensions 40 and
                // 60, the shares are 10 and 15.
                var c=original.Copy();c.Amount=partNatural==totalNatural?original.Amount:FatturaData.RoundAmount(original.Amount*partNatural/totalNatural);
                // Caps each share at what is left of the portion's base, so a key's pensions never
                // sum above it. After 10 and 15, remaining is 225.
                c.Amount=Math.Min(c.Amount,remaining);remaining-=c.Amount;
                if(c.Amount>0)r.Add(c);
            }
        }
        return r;
    }
    public static InvoicedAdvance Normalize(InvoicedAdvance source,InvoicedAdvance portion)
    {
        if(source.Pensions is not {})return portion;
        // Pensions the portion already carries are kept. Only a null list is rebuilt from the
        // source.
        var r=portion.Copy();r.Pensions??=Select(source,portion);
        // Single throws unless exactly one source withholding has the same type and reason.
        foreach(var w in r.Withholdings)w.IncludePensions??=source.Withholdings.Single(x=>x.Type==w.Type&&x.Reason==w.Reason).IncludePensions;
        return r;
    }
    public static void Validate(InvoicedAdvance source,InvoicedAdvance portion)
    {
        if(portion.Pensions is not {})return;
        if(portion.Pensions.Select(p=>p.Number).Distinct().Count()!=portion.Pensions.Count)throw new UserActionException("Numero progressivo della quota non unico.");
        foreach(var p in portion.Pensions)
        {
            var s=source.Pensions?.SingleOrDefault(x=>x.Number==p.Number);
            if(s is null||p.Amount<=0||p.Amount>s.Amount||p.Amount!=FatturaData.RoundAmount(p.Amount))throw new UserActionException("Quota pensioni non coincidente con l'originale.");
            // Restores the source amount on a copy and compares the JSON, so any difference other
            // than the amount is rejected.
            var expected=p.Copy();expected.Amount=s.Amount;if(JsonSerializer.Serialize(expected)!=JsonSerializer.Serialize(s))throw new UserActionException("La quota può modificare solo l'importo pensioni.");
        }
        foreach(var g in portion.Pensions.GroupBy(Key))if(g.Sum(p=>p.Amount)>portion.Amounts.Where(a=>Key(a)==g.Key).Sum(a=>a.Amount))throw new UserActionException("Le quote pensioni superano la base anticipata.");
    }
    public static void Shift(InvoicedAdvance target, InvoicedAdvance part, decimal sign)
    {
        foreach(var p in Normalize(target,part).Pensions??[])
        {
            // Sign is added times each normalized pension amount. A pension number the target
            // lacks stops the whole shift with an error.
            var tp=target.Pensions?.SingleOrDefault(x=>x.Number==p.Number)??throw new UserActionException("Quota pensioni del documento da regolare inesistente.");
            tp.Amount+=sign*p.Amount;
        }
    }
    public static bool Nonnegative(InvoicedAdvance p)=>p.Pensions is null||(p.Pensions.All(c=>c.Amount>=0)&&p.Pensions.GroupBy(Key).All(g=>g.Sum(c=>c.Amount)<=p.Amounts.Where(a=>Key(a)==g.Key).Sum(a=>a.Amount)));
}
