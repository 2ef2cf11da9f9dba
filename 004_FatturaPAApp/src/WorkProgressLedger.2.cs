using System.Security.Cryptography;
using System.Xml.Linq;
using FatturaPA.Core;
using FatturaPA.Core.Rendering;
using Cfg = FatturaPA.App.CommandLine.AppConfiguration;
namespace FatturaPA.App;

public static class WorkProgressLedger
{
    private static IEnumerable<XElement> LinkChildren(FatturaData data, int rowIndex, bool reversal)
    {
        // SingleOrDefault throws when two work allocations share this row id; a missing list or no
        // match yields no link elements.
        var allocation = data.WorkAllocations?.SingleOrDefault(allocation => allocation.RowId == rowIndex);
        if (allocation is not null)
        {
            // The SalId element precedes the row id element, and both come from the same
            // allocation.
            yield return new XElement(Cfg.__N(624593330),
                new XElement(Cfg.__N(624595898), Cfg.__S(624629446)),
                new XElement(Cfg.__N(624595849), allocation.SalId));
            yield return new XElement(Cfg.__N(624593330),
                new XElement(Cfg.__N(624595898), Cfg.__S(624485447)),
                new XElement(Cfg.__N(624595849), allocation.RowId));
        }
    }
}
