/*
 * Carries text read from a PDF with its warnings, the OCR page count and an optional OCR
 * confidence.
 */
namespace FatturaPA.App;

public sealed class ForeignPdfReadResult
{
    public string Text { get; set; } = string.Empty;
    public List<string> Warnings { get; set; } = new();
    public int OcrPages { get; set; }
    public double? OcrConfidence { get; set; }
}
