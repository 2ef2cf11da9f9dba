/*
 * Checks detached CAdES/CMS signatures on received invoice containers and keeps the verdicts on
 * disk beside the archive. Refresh walks every supported attachment under .files and confirms that
 * its name still equals its content hash. It then extracts the payloads and hands each one to
 * Store, which writes a JSON record under .signatures/<XML hash>. Read later gathers the records
 * for one invoice and drops any whose attachment has vanished or no longer matches its hash.
 * Verify is what turns each signer into a PurchaseSignature, and content hashes used as file names
 * tie these steps together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace FatturaPA.App;

/// <summary>Verdict on one detached CAdES/CMS signer of a received invoice.</summary>
public sealed record PurchaseSignature(string Integrity, string Certificate, string Signer,
    System.DateTimeOffset CheckedAt, string Detail)
{
    /// <summary>
    /// Once integrity passes, Summary reports the certificate verdict, such as "valido" or "non
    /// verificabile"; otherwise it shows the integrity word alone.
    /// </summary>
    public string Summary => Integrity == "valido" ? "Firma digitale valida · certificato " + Certificate : Integrity;

    /// <summary>
    /// Verify sets Integrity to "valido" whenever the CMS content check passes, so Valid can be
    /// true even when the certificate chain is "non verificabile".
    /// </summary>
    public bool Valid => Integrity == "valido";
}

/// <summary>Cryptographic CAdES verification and durable storage of its verdicts. CMS integrity
/// is checked locally and the certificate chain is built from the signer's embedded certificates,
/// optionally completed online. Stored verdicts are only returned while the stored attachment
/// still hashes to its name, so they never outlive the bytes they describe.</summary>
public static class PurchaseSignatures
{
    /// <summary>Verifies every detached CAdES signer of one container.</summary>
    public static List<PurchaseSignature> Verify(SignedCms cms, bool online = false)
    {
        // One timestamp is shared by every signer checked in this call.
        DateTimeOffset now = DateTimeOffset.Now;
        var checks = new List<PurchaseSignature>();
        foreach (SignerInfo signer in cms.SignerInfos)
        {
            X509Certificate2? certificate = signer.Certificate;
            // A signer with no embedded certificate gets an empty name rather than null.
            string name = certificate?.GetNameInfo(X509NameType.SimpleName, false) ?? "";
            try
            {
                // The argument true checks only the signature values, not certificates. This call
                // covers the whole container, so one failing signer marks every signer in the loop
                // as "incoerente".
                cms.CheckSignature(true);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                checks.Add(new PurchaseSignature("incoerente", "", name, now,
                    "firma detached non concorde con il contenuto"));
                continue;
            }
            if (certificate == null)
            {
                checks.Add(new PurchaseSignature("valido", "", name, now,
                    "firma detached integra (certificato non incluso nel CAdES)"));
                continue;
            }
            using var chain = new X509Chain();
            // The certificates embedded in the container are offered as intermediates so the chain
            // can be completed from the CAdES itself.
            chain.ChainPolicy.ExtraStore.AddRange(cms.Certificates);
            chain.ChainPolicy.RevocationMode = online ? X509RevocationMode.Online : X509RevocationMode.Offline;
            // Revocation is checked for the leaf and intermediates but not for the root.
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            // Offline, revocation is judged only from data already available locally.
            chain.ChainPolicy.UrlRetrievalTimeout = System.TimeSpan.FromSeconds(5);
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            X509KeyUsageExtension? keyUsage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            // A certificate without a key-usage extension counts as a signing certificate. With
            // the extension, either NonRepudiation or DigitalSignature is enough; a key marked
            // only KeyEncipherment gives 0 and fails.
            bool signingUsage = keyUsage == null || (keyUsage.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) != 0;
            bool chained = false;
            string reason;
            try
            {
                // A chain that builds still ends up unchained when the key usage is not a signing
                // usage.
                chained = chain.Build(certificate) && signingUsage;
                // The reason lists every chain status message joined by "; ", so it is empty when
                // Build reports no status at all.
                reason = string.Join("; ", chain.ChainStatus.Select(status => status.StatusInformation.Trim()));
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // If Build throws, chained stays false and the verdict becomes "non verificabile".
                reason = "la catena del certificato non si costruisce";
            }
            if (!signingUsage)
            {
                reason += "; uso della chiave non di firma";
            }
            string integrity = chained ? "valido" : "non verificabile";
            // Integrity has already passed at this point, so the first field is fixed and the
            // chain outcome goes into the Certificate field.
            checks.Add(new PurchaseSignature("valido", integrity,
                name, now, (online ? "catena online" : "catena locale")
                 + " (" + reason + ") · valido dal " + certificate.NotBefore.ToString("dd/MM/yyyy")
                 + " al " + certificate.NotAfter.ToString("dd/MM/yyyy")));
        }
        return checks;
    }

    /// <summary>Stores one container's verdicts next to its attachment, recording the
    /// attachment hash so stale verdicts are detectable on the next read.</summary>
    public static void Store(PurchasesArchive archive, string container, PurchasePayload payload)
    {
        // Payloads without XML or without signer verdicts leave nothing on disk.
        if (payload.Xml == null || payload.Signatures.Count == 0)
        {
            return;
        }
        string xmlHash = InvoiceArchive.Hash(payload.Xml);
        string folder = Path.Combine(archive.Root, ".signatures", xmlHash);
        Directory.CreateDirectory(folder);
        // A container named abc.p7m is stored as abc-firme.json, in the folder named after the
        // hash of its XML.
        string path = Path.Combine(folder, Path.GetFileNameWithoutExtension(container) + "-firme.json");
        string temp = path + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(new SignatureRecord(
                Path.GetFileName(container), xmlHash, payload.Signatures)));
            // Writing to a .tmp file and then moving it over the target replaces earlier verdicts
            // without ever leaving a half-written JSON file.
            File.Move(temp, path, true);
        }
        finally
        {
            // This only finds the temp file when the write or the move failed, and it removes the
            // leftover.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>Stored verdicts for one invoice, skipping those whose attachment is missing
    /// or no longer hashes to its name.</summary>
    public static List<PurchaseSignature> Read(PurchasesArchive archive, string xmlPath)
    {
        // The invoice XML's file stem is taken to be its content hash, which is the same key Store
        // used for the folder name.
        string xmlHash = Path.GetFileNameWithoutExtension(xmlPath);
        string folder = Path.Combine(archive.Root, ".signatures", xmlHash);
        var checks = new List<PurchaseSignature>();
        if (!Directory.Exists(folder))
        {
            return checks;
        }
        foreach (string file in Directory.EnumerateFiles(folder, "*-firme.json"))
        {
            try
            {
                SignatureRecord? record = JsonSerializer.Deserialize<SignatureRecord>(File.ReadAllText(file));
                // The hash inside the record must match the folder. The container must be a bare
                // file name, so the later Combine stays inside .files.
                if (record == null || record.XmlHash != xmlHash || Path.GetFileName(record.Container) != record.Container)
                {
                    continue;
                }
                string attachment = Path.Combine(archive.Root, ".files", record.Container);
                // Verdicts are dropped once the attachment is gone or its bytes no longer hash to
                // its name.
                if (!File.Exists(attachment) || InvoiceArchive.FileHash(attachment) != Path.GetFileNameWithoutExtension(attachment))
                {
                    continue;
                }
                checks.AddRange(record.Checks);
            }
            catch (System.Exception e) when (e is IOException or JsonException or System.UnauthorizedAccessException)
            {
                // Unreadable verdict; verification never blocks the document.
            }
        }
        return checks;
    }

    /// <summary>
    /// This is the JSON shape that Store writes and Read parses back.
    /// </summary>
    private sealed record SignatureRecord(string Container, string XmlHash, List<PurchaseSignature> Checks);

    /// <summary>Verifies the CAdES of every stored attachment, rebuilding its verdicts; optionally
    /// completes certificate chains against the network. Returns a summary for the UI.</summary>
    public static string Refresh(PurchasesArchive archive, bool online, System.Threading.CancellationToken token)
    {
        string files = Path.Combine(archive.Root, ".files");
        if (!Directory.Exists(files))
        {
            return "there are no attachments to verify";
        }
        int inspected = 0;
        var problems = new List<string>();
        foreach (string container in Directory.EnumerateFiles(files))
        {
            // Cancellation is checked between attachments. The resulting exception is not caught
            // by the filter below and ends the refresh.
            token.ThrowIfCancellationRequested();
            if (!PurchaseFiles.Supported(container))
            {
                continue;
            }
            try
            {
                byte[] bytes = PurchaseFiles.Read(container);
                // Attachments are named by their content hash, so a mismatch means the bytes
                // changed after storage.
                if (InvoiceArchive.Hash(bytes) != Path.GetFileNameWithoutExtension(container))
                {
                    throw new InvalidDataException("attachment altered after storage");
                }
                // One container can yield several payloads. Those carrying an Error are reported,
                // and the rest are stored.
                foreach (PurchasePayload payload in PurchaseFiles.Extract(Path.GetFileName(container), bytes, token, online))
                {
                    if (payload.Error != null)
                    {
                        problems.Add(payload.Error);
                        continue;
                    }
                    Store(archive, container, payload);
                }
                // The attachment counts as inspected even when some of its payloads reported
                // errors.
                inspected++;
            }
            catch (System.Exception e) when (e is IOException or InvalidDataException or System.Security.Cryptography.CryptographicException)
            {
                // Only I/O, data and cryptographic failures are collected here; any other
                // exception propagates to the caller.
                problems.Add(Path.GetFileName(container) + ": " + e.Message);
            }
        }
        return $"verified the signatures of {inspected} attachments"
             + string.Join("; ", problems) + ".";
    }
}
