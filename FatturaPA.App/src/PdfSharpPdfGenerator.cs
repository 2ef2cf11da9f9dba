using FatturaPA.Core;
using PdfGenerator = FatturaPA.App.PdfGenerator;

#nullable disable
namespace FatturaPA.App;

/// <summary>
/// The PDFsharp back end behind the IPdfGenerator seam; it delegates to the shared renderer.
/// </summary>
public sealed class PdfSharpPdfGenerator : IPdfGenerator
{
	/// <summary>
	/// All layout and output rules come from the aliased App PdfGenerator class; this class only
	/// adapts it to IPdfGenerator.
	/// </summary>
	public void Generate(FatturaData fattura, string pdfPath)
	{
		// Delegates to the existing renderer.
		PdfGenerator.Generate(fattura, pdfPath);
	}
}
