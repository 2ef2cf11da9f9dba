/*
 * Imports and serves CAdES-signed copies of invoice XML for invoices whose root attribute marks
 * them as needing a signature. Import checks the envelope with Inspect, copies any earlier signed
 * file and its JSON attestation into a new backup folder, then writes the signed bytes and the
 * attestation through a temporary file moved into place. Prepare returns the plain XML for
 * unsigned invoices. For signed ones it re-inspects the signed file and matches it against the
 * attestation and the current XML hash, so Import must run first.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FatturaPA.App;
public static partial class OutgoingSignedInvoice
{
    /// <summary>
    /// False when the root or the attribute is missing.
    /// </summary>
    public static bool RequiresSignature(string path) => InvoiceXmlValidator.Read(path).Root?.Attribute(StringTable.Get("ZeptDtjlwY4txzs="))?.Value == StringTable.Get("sOinaBg=");
    public static void Import(string xmlPath, byte[] signed, bool qualifiedSignatureChecked)
    {
        if (!RequiresSignature(xmlPath)) throw new UserActionException(StringTable.Get("USjgzExIwKlwI2VQ2q3F6Q=="));
        // Inspect runs before the qualified-signature flag is checked, so an invalid envelope is
        // reported first.
        var check = Inspect(xmlPath, signed);
        if (!qualifiedSignatureChecked) throw new UserActionException(StringTable.Get("49QZYaqMmYTytb0SEG4S0Q=="));
        var signedPath = xmlPath + StringTable.Get("LRfpDoI8aB3jxAS0nhcd4aKa3g==");
        var attestationPath = signedPath + StringTable.Get("Dw3d9rRwRJ/WWEhsvdSX4ItfbvCrI+glpsB9oud0lP0=");
        // The GUID suffix gives each import its own backup folder, so repeated imports never
        // overwrite earlier backups.
        if (File.Exists(signedPath)) { var backup = xmlPath + StringTable.Get("dKeDTNAJWNi1ABwJWo2rLmU=") + Guid.NewGuid().ToString("N"); Directory.CreateDirectory(backup); File.Copy(signedPath, Path.Combine(backup, Path.GetFileName(signedPath))); if (File.Exists(attestationPath)) File.Copy(attestationPath, Path.Combine(backup, Path.GetFileName(attestationPath))); }
        // One temporary path serves both writes, and the finally block removes it if a step throws
        // before its move.
        var tmp = signedPath + StringTable.Get("A0V4EfPQFvemAJmWmvIlJ/ClAP0wrZ4=") + Guid.NewGuid().ToString("N") + StringTable.Get("ZpY3tXElz8dOImv8R2Y2QkL+iX8Nx4c2KA==");
        try
        {
            File.WriteAllBytes(tmp, signed);
            // Hashing the XML again catches an edit made after Inspect, so the attestation never
            // pairs a changed XML with this signature.
            if (InvoiceArchive.FileHash(xmlPath) != check.XmlHash) throw new UserActionException(StringTable.Get("T0AJM4ONNTq4mZw2xA/1dY6B+j0the6gXJlo+WyvSV+Dvf2DYVs="));
            File.Move(tmp, signedPath, true);
            // The flag is stored as true because a false flag already threw above.
            File.WriteAllText(tmp, JsonSerializer.Serialize(new SignatureRecord(check.XmlHash, check.PayloadHash, true, DateTimeOffset.Now, check.Signers)));
            File.Move(tmp, attestationPath, true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    public static PreparedInvoiceAttachment Prepare(string xmlPath) { var xml = File.ReadAllBytes(xmlPath); var xmlHash = InvoiceArchive.Hash(xml); if (!RequiresSignature(xmlPath)) return new PreparedInvoiceAttachment(Path.GetFileName(xmlPath), xmlHash, xml); var path = xmlPath + StringTable.Get("LRfpDoI8aB3jxAS0nhcd4aKa3g==");
        // Both the signed file and its attestation must exist.
        var attestationPath = path + StringTable.Get("Dw3d9rRwRJ/WWEhsvdSX4ItfbvCrI+glpsB9oud0lP0="); if (!File.Exists(path) || !File.Exists(attestationPath)) throw new UserActionException(StringTable.Get("8gbxsNWvXp1wn4Ja3Q4EKlT22NFjCTNpaG/jSoMQAqM="));
        // A JSON literal null deserializes to null and is rejected on the next line.
        SignatureRecord? attestation; try { attestation = JsonSerializer.Deserialize<SignatureRecord>(File.ReadAllText(attestationPath)); } catch (JsonException) { throw new UserActionException(StringTable.Get("rAXaEowcIHfluGw70eEAUwaWakXQNGZireI2tbR93GjuK5TAlCmoRA==")); }
        // The attestation must match both the current XML hash and the hash of the signed bytes on
        // disk, so editing either file after Import fails here.
        var signed = File.ReadAllBytes(path); var actual = Inspect(xmlPath, signed); if (attestation is null || !attestation.QualifiedSignatureChecked || attestation.XmlHash != xmlHash || attestation.PayloadHash != actual.PayloadHash) throw new UserActionException(StringTable.Get("CQ707/tyTdu7GJJ7qad/lxT4GCAVk3a/C/D353V4pvs="));
        return new PreparedInvoiceAttachment(Path.GetFileName(path), xmlHash, signed);
    }
    /// <summary>
    /// Checks that the signed file is a CAdES envelope whose signatures hold and whose content is
    /// exactly the current XML; returns both hashes and the signer names.
    /// </summary>
    public static OutgoingSignatureCheck Inspect(string xmlPath, byte[] signed)
    {
        var xml = File.ReadAllBytes(xmlPath);
        var cms = new System.Security.Cryptography.Pkcs.SignedCms();
        // With true, CheckSignature verifies the signatures but not the certificate chains.
        try { cms.Decode(signed); cms.CheckSignature(true); }
        catch (CryptographicException) { throw new UserActionException("Il file firmato non è una firma CAdES valida."); }
        // The XML must be embedded in the envelope, not detached, and must match the current file
        // byte for byte.
        if (cms.Detached || cms.SignerInfos.Count == 0 || !cms.ContentInfo.Content.SequenceEqual(xml)) throw new UserActionException("Il file firmato non contiene la fattura XML corrente.");
        // A signer without a certificate adds an empty name between the separators.
        var signers = string.Join("; ", cms.SignerInfos.Cast<System.Security.Cryptography.Pkcs.SignerInfo>().Select(signer => signer.Certificate?.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false) ?? string.Empty));
        // For example, two signers give the text "2 firme integre".
        return new OutgoingSignatureCheck(InvoiceArchive.Hash(xml), InvoiceArchive.Hash(signed), signers, cms.SignerInfos.Count + " firme integre");
    }
    /// <summary>
    /// SignedAt is stored under the JSON name "At", and Prepare reads it back with this same
    /// record.
    /// </summary>
    private sealed record SignatureRecord(string XmlHash, string PayloadHash, bool QualifiedSignatureChecked, [property: JsonPropertyName("At")] DateTimeOffset SignedAt, string Signers);
}
