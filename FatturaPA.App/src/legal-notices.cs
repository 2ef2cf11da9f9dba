/*
 * Loads the embedded license and privacy texts, fingerprints them, and opens the bundled PDF. Read
 * pulls the English and Italian text of one document through Resource. It shows only the English
 * text, but it hashes both languages together, so a change to either translation changes the hash.
 * Current builds both documents in a fixed order, eula first and then privacy. OpenPdf writes the
 * PDF into a per-content cache folder under the global data directory and asks the shell to open
 * it.
 */
using System.Security.Cryptography;

namespace FatturaPA.App;
internal sealed record LegalDocument(string Id, string Title, string Version, string Text, string Hash)
{
   /// <summary>
   /// Only the eula document asks for terms consent and only privacy asks for privacy consent; any
   /// other Id needs neither.
   /// </summary>
   internal bool RequiresTermsConsent => Id == "eula";
   internal bool RequiresPrivacyConsent => Id == "privacy";
}
internal static class LegalDocuments
{
   /// <summary>
   /// Both documents share one edition string, so changing it changes both reported versions at
   /// once.
   /// </summary>
   internal const string Edition = "2026-10-24.1";
   internal const string EulaVersion = Edition;
   internal const string PrivacyVersion = Edition;
   /// <summary>
   /// The name is appended to the bundle prefix as given, and a missing resource throws
   /// InvalidDataException instead of returning null.
   /// </summary>
   internal static byte[] Resource(string name)
   {
      using Stream source = typeof(LegalDocuments).Assembly.GetManifestResourceStream(EmbeddedResource.Bundle + name) ??
        throw new InvalidDataException("Legal resources are missing.");
      using MemoryStream copy = new();
      source.CopyTo(copy);
      return copy.ToArray();
   }
   internal static LegalDocument Read(string id)
   {
      string basename = id switch { "eula" => "Eula", "privacy" => "Privacy", _ => throw new ArgumentException("Unknown legal document.") };
      byte[] english = Resource(basename + "-en-US.txt");
      byte[] italian = Resource(basename + "-it-IT.txt");
      using MemoryStream transcript = new();
      // Each section is written as a 4-byte length in the machine's byte order, then its bytes, so
      // moving bytes between the English and Italian parts still changes the hash; for example,
      // sections of 3 and 5 bytes give a 16-byte transcript.
      foreach (byte[] section in new[] { english, italian })
      {
         transcript.Write(BitConverter.GetBytes(section.Length));
         transcript.Write(section);
      }
      return new LegalDocument(id,
        id == "eula" ? "Software license agreement" : "Privacy notice",
        id == "eula" ? LegalDocuments.EulaVersion : LegalDocuments.PrivacyVersion,
        System.Text.Encoding.UTF8.GetString(english).TrimStart('\uFEFF'),
        Convert.ToHexString(SHA256.HashData(transcript.ToArray())));
   }
   internal static LegalDocument[] Current() => [Read("eula"), Read("privacy")];
   internal static void Save(string destination, string name = "Licenza-e-privacy.pdf") => File.WriteAllBytes(destination, Resource(name));
   internal static void OpenPdf()
   {
      var bytes = Resource("Licenza-e-privacy.pdf");
      string digest = Convert.ToHexString(SHA256.HashData(bytes));
      string folder = Path.Combine(FatturaPA.Storage.Paths.GlobalDir, EmbeddedResource.AutomationFolder, "legal");
      Directory.CreateDirectory(folder);
      // Putting the digest in the name gives each PDF edition its own file, so a new edition is
      // written beside older ones.
      string cached = Path.Combine(folder, "legal-" + digest + ".pdf");
      // The filename is only a cache key; a colliding or same-named file must not bypass
      // checksum validation and be handed to the operating system as the legal document.
      if (!File.Exists(cached) || !SHA256.HashData(File.ReadAllBytes(cached)).SequenceEqual(SHA256.HashData(bytes)))
         File.WriteAllBytes(cached, bytes);
      // UseShellExecute hands the path to the default viewer for PDF files instead of starting it
      // as a program.
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(cached) { UseShellExecute = true });
   }
}
internal sealed record LegalReceipt(int Schema, string Product, DateTimeOffset ConfirmedUtc, string ApplicationVersion,
  string UserReference, string Context, LegalAction[] Actions);
