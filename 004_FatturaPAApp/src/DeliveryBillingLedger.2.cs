using System.Security.Cryptography;
using System.Xml.Linq;
using FatturaPA.Core;
using Cfg = FatturaPA.App.CommandLine.AppConfiguration;
namespace FatturaPA.App;

public static class DeliveryBillingLedger
{
    private static IEnumerable<XElement> LinkChildren(FatturaData data, int rowIndex, bool reversal)
    {
        // SingleOrDefault throws when two allocations share this row id; a missing list or no
        // matching row yields no link elements.
        var allocation = data.DeliveryAllocations?.SingleOrDefault(allocation => allocation.RowId == rowIndex);
        if (allocation is not null)
        {
            // The document id and the row id go out as two sibling elements, document id first.
            yield return new XElement(Cfg.__N(624593330), 
                new XElement(Cfg.__N(624595898), Cfg.__S(624565878)),
                new XElement(Cfg.__N(624595849), allocation.DocumentId));
            yield return new XElement(Cfg.__N(624593330), 
                new XElement(Cfg.__N(624595898), Cfg.__S(624565862)), 
                new XElement(Cfg.__N(624595849), allocation.RowId));
        }
    }
}
