namespace FatturaPA.App;

/// <summary>Names of the embedded resources and of the program's own folder.</summary>
internal static class EmbeddedResource
{
   /// <summary>Prefix of the embedded legal documents.</summary>
   internal const string Bundle = "FatturaPA.App.Legal.";
   /// <summary>Folder under the global data directory for files the program writes for itself.</summary>
   internal const string AutomationFolder = "Automation";
}

internal static class LegalTerms
{
   internal const string Link = "Contratto di licenza e informativa privacy";
}

/// <summary>Management of the confirmed legal documents.</summary>
internal static class ReportForm
{
   /// <summary>Opens the folder holding the confirmation receipts.</summary>
   internal static void OpenManager()
   {
      string folder = Path.Combine(FatturaPA.Storage.Paths.GlobalDir, "Consensi", "Legal");
      Directory.CreateDirectory(folder);
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
   }
}
