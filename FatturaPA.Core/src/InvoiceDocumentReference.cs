/*
 * Holds one per-line document reference. Kind names the related-document element and defaults to
 * DatiOrdineAcquisto. LineNumbers lists the invoice lines it applies to. Copy gives an independent
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FatturaPA.Core {
    /// <summary>Riferimento documentale per linea con i campi del DatiDocumentoCorrelato usati dall'app.</summary>
    public sealed record InvoiceDocumentReference {
        public InvoiceDocumentReference() { }
        /// <summary>
        /// Stores the given list as is, so later changes by the caller show through.
        /// </summary>
        public InvoiceDocumentReference(string kind, string id, DateTime? date, string item, string project, string cig, string cup, List<int> lineNumbers) { Kind = kind; Id = id; Date = date; Item = item; Project = project; Cig = cig; Cup = cup; LineNumbers = lineNumbers; }
        public string Kind { get; set; } = "DatiOrdineAcquisto";
        public string Id { get; set; } = string.Empty;
        public DateTime? Date { get; set; }
        public string Item { get; set; } = string.Empty;
        public string Project { get; set; } = string.Empty;
        public string Cig { get; set; } = string.Empty;
        public string Cup { get; set; } = string.Empty;
        public List<int> LineNumbers { get; set; } = [];
        /// <summary>
        /// A record with-expression would share the LineNumbers list. ToList gives the copy its own
        /// list.
        /// </summary>
        public InvoiceDocumentReference Copy() => new() { Kind = Kind, Id = Id, Date = Date, Item = Item, Project = Project, Cig = Cig, Cup = Cup, LineNumbers = LineNumbers.ToList() };
    }
}
