/*
 * Writes a one-line plain-text invoice summary to the given path: number, date, supplier, client,
 * tax identifiers and each line's net amount.
 */
namespace FatturaPA.App;

public sealed class SimplePdfGenerator : FatturaPA.Core.IPdfGenerator
{
    public void Generate(FatturaPA.Core.FatturaData fattura, string pdfPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(pdfPath)!);
        // The date is formatted dd/MM/yyyy and amounts to two decimals.
        File.WriteAllText(pdfPath, $"PDF semplificato {fattura.Documento.Numero} del {fattura.Documento.Data:dd/MM/yyyy} - {fattura.Cedente.Denominazione} - P.IVA {fattura.Cedente.PartitaIva} - Cliente {fattura.Cessionario.Denominazione} - CF/P.IVA {fattura.Cessionario.IdentificativoFiscale} - Voci: {string.Join(", ", fattura.Linee.ConvertAll(l => $"{l.Descrizione}: {l.NetAmount:0.00} euro"))}.");
    }
}
