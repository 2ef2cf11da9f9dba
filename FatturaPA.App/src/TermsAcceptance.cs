/*
 * Stores and checks the current user's confirmations of the legal documents in force, as receipts
 * encrypted with DPAPI for the current Windows user. Missing compares the documents supplied by
 * the injected source against every readable receipt carrying this user's reference. Confirm
 * writes a new receipt only for those missing documents, and only when the caller presents exactly
 * that set. TermsConsent.EnsureAccepted uses Missing as the gate, shows either a caller-supplied
 * approval step or the form to collect consent, and checks Missing again afterwards, so only a
 * written receipt counts as acceptance.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace FatturaPA.App;

/// <summary>Registro delle conferme dei documenti legali, protetto per l'utente corrente</summary>
internal sealed partial class TermsAcceptanceStore
{
    /// <summary>
    /// Extra entropy for ProtectedData; Protect and Unprotect must use the same bytes or every
    /// existing receipt fails to decrypt.
    /// </summary>
    private static readonly byte[] receiptEntropy = "FatturaPEC.Legal.v1"u8.ToArray();
    readonly string directory;
    readonly Func<DateTimeOffset> now;
    readonly Func<LegalDocument[]> documents;

    /// <summary>
    /// The directory, clock and document source can be injected. By default they are the global
    /// Legal folder, UTC now and LegalDocuments.Current.
    /// </summary>
    internal TermsAcceptanceStore(string? directory = null, Func<DateTimeOffset>? now = null, Func<LegalDocument[]>? documents = null)
    {
        this.directory = directory ?? Path.Combine(Storage.Paths.GlobalDir, "Consensi", "Legal");
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.documents = documents ?? LegalDocuments.Current;
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the SID or user name, 64 characters, stored in receipts instead of
    /// the identifier itself.
    /// </summary>
    internal static string UserReference => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(CurrentUserSid())));

    /// <summary>Outside Windows there is no SID: the user name stands in there.</summary>
    private static string CurrentUserSid() => Environment.OSVersion.Platform == PlatformID.Win32NT ? System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value : Environment.UserName;

    internal static string ActionFor(string area) => area switch { "Smtp" => "InvioPEC", "OfficeMessage" => "ConsumoCodaAzure", _ => throw new ArgumentException() };

    /// <summary>Registra la conferma dei documenti mancanti, purché coincidano con quelli mostrati all'utente, e restituisce il percorso della ricevuta</summary>
    internal string Confirm(bool acceptedAsBusiness, bool acceptedPrivacy, IReadOnlyList<LegalDocument> presented)
    {
        LegalDocument[] missing = Missing();
        if (missing.Length == 0)
        {
            return string.Empty;
        }
        // The presented list must match the missing set in count, and every missing document must
        // appear in it with the same id and version. This rejects a form opened before the
        // documents in force changed.
        if (missing.Length != presented.Count || missing.Any(document => !presented.Any(item => item.Id == document.Id && item.Version == document.Version)))
        {
            throw new InvalidOperationException("Conferma documenti non consentita.");
        }

        // A consent flag is required only when at least one missing document asks for it.
        if (missing.Any(document => document.RequiresTermsConsent) && !acceptedAsBusiness)
        {
            throw new InvalidOperationException("Conferma commerciale mancante.");
        }

        if (missing.Any(document => document.RequiresPrivacyConsent) && !acceptedPrivacy)
        {
            throw new InvalidOperationException("Conferma privacy mancante.");
        }

        string version = typeof(TermsAcceptanceStore).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? string.Empty;
        LegalReceipt receipt = new(1, "FatturaPEC", now(), version, UserReference, "desktop", missing.Select(document => new LegalAction(document.Id, document.Version, document.Hash, "Confermato")).ToArray());
        byte[] data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(receipt), receiptEntropy, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(directory);
        // The receipt gets a unique GUID name with a .part extension. ChangeExtension turns it
        // into the same name with .receipt, so the move never collides with an existing receipt.
        string temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".part");
        string path = Path.ChangeExtension(temp, ".receipt");
        try
        {
            // CreateNew together with Flush(true) makes sure the bytes reach the disk before the
            // file is renamed to .receipt, which is the only pattern Missing reads.
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(data);
                stream.Flush(true);
            }
            File.Move(temp, path);
            return path;
        }
        finally
        {
            // After a successful move the temporary file no longer exists. This only removes
            // leftovers when writing or moving fails.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>Documents in force whose id, version and hash no readable receipt of this user confirms</summary>
    internal LegalDocument[] Missing()
    {
        List<LegalAction> confirmed = new();
        if (Directory.Exists(directory))
        {
            foreach (string file in Directory.EnumerateFiles(directory, "*.receipt"))
            {
                try
                {
                    // Receipts from another user fail to decrypt and are skipped like corrupt
                    // files. Other exception types still propagate to the caller.
                    LegalReceipt? receipt = JsonSerializer.Deserialize<LegalReceipt>(ProtectedData.Unprotect(File.ReadAllBytes(file), receiptEntropy, DataProtectionScope.CurrentUser));
                    if (receipt != null && receipt.UserReference == UserReference) confirmed.AddRange(receipt.Actions);
                }
                catch (Exception error) when (error is IOException or CryptographicException or JsonException or UnauthorizedAccessException)
                {
                }
            }
        }
        // A document counts as confirmed only if id, version and hash all match. Changing just the
        // hash of a document makes it missing again.
        return documents().Where(document => !confirmed.Any(action => action.DocumentId == document.Id && action.Version == document.Version && action.Hash == document.Hash)).ToArray();
    }
}

/// <summary>Verifica e raccolta della conferma dei documenti legali</summary>
internal static class TermsConsent
{
    /// <summary>Restituisce true se i documenti obbligatori risultano accettati, mostrando se serve il modulo di conferma</summary>
    internal static bool EnsureAccepted(TermsAcceptanceStore? store = null, Func<TermsAcceptanceStore, bool>? worksheetApproval = null)
    {
        // Every exception except OutOfMemoryException is turned into false. The message box
        // appears only on the dialog path.
        store ??= new TermsAcceptanceStore();
        try
        {
            if (store.Missing().Length == 0)
            {
                return true;
            }

            if (worksheetApproval != null)
            {
                // When supplied, this callback replaces the dialog. Its true result is accepted
                // only if receipts now cover every document.
                return worksheetApproval(store) && store.Missing().Length == 0;
            }

            using TermsAcceptanceForm form = new(store);
            return form.ShowDialog() == DialogResult.OK && store.Missing().Length == 0;
        }
        catch (Exception error) when (!(error is OutOfMemoryException))
        {
            if (worksheetApproval == null)
            {
                MessageBox.Show("Accettare un documento per proseguire con l'invio alla PEC dell'ufficio.", "FatturaPEC — conferma contratti", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return false;
        }
    }

    /// <summary>Mostra i documenti in sola lettura</summary>
    internal static void ShowDocuments(IWin32Window? owner)
    {
        using TermsAcceptanceForm form = new();
        form.ShowDialog(owner);
    }
}
