namespace FatturaPA.App;

public static class ForeignPdfPrivacy
{
    /// <summary>
    /// Folder beside the program that holds the local OCR language data; nothing is read from the
    /// network.
    /// </summary>
    public const string OcrDataFolder = "ocr";
}
