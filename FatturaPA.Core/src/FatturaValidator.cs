/*
 * Collects the names of missing required invoice fields (number, currency, type, date, lines)
 * together with the seller and buyer validators' messages; an empty list means nothing was found.
 */
using System.Collections.Generic;

namespace FatturaPA.Core
{
    public sealed class FatturaValidator : IValidator<FatturaData>
    {
        private readonly CompanyValidator _companyValidator = new CompanyValidator();
        private readonly ClientValidator _clientValidator = new ClientValidator();

        public List<string> Validate(FatturaData f)
        {
            var e= new List<string>();
            if (string.IsNullOrWhiteSpace(f.Documento.Numero)) e.Add("numero");
            if (string.IsNullOrWhiteSpace(f.Documento.Divisa)) e.Add("divisa");
            if (string.IsNullOrWhiteSpace(f.Documento.TipoDocumento)) e.Add("tipo");
            // The default DateTime is treated as an unset date.
            if (f.Documento.Data == default) e.Add("data");

            e.AddRange(_companyValidator.Validate(f.Cedente));
            e.AddRange(_clientValidator.Validate(f.Cessionario));

            if (f.Linee == null || f.Linee.Count == 0) e.Add("linee");

            return e;
        }
    }
}
