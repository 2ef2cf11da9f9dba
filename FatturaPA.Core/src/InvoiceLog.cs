using System;
namespace FatturaPA.Core { public record InvoiceLog(string Numero, int Year, DateTime Data, string XmlPath, string Cliente, decimal Totale); }
