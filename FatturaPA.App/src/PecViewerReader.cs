/*
 * Indexes messages from one IMAP folder of the PEC mailbox into a local cache and returns a sorted
 * list of selectable folder names. It also defines a holder for a prepared invoice attachment
 * payload. The reader takes the shared mailbox gate without waiting, opens the folder read-only
 * and skips messages whose folder, UidValidity and UID key is already cached. It stores at most
 * 500 messages per call, so repeated calls work through a backlog. The attachment keeps its own
 * copy of the bytes, hands out copies, and computes the payload hash once at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FatturaPA.Core;
using FatturaPA.Storage;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

namespace FatturaPA.App
{
    public static class PecViewerReader
    {
        public static async Task<string[]> ReadAsync(ReceiptMailbox options, SdiConfig credentials, PecMessageCache cache, string folderName, DateTime since, IProgress<string> progress, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(options.Host) || string.IsNullOrWhiteSpace(credentials.User)) throw new InvalidOperationException("Configura IMAP e le credenziali del servizio PEC/SDI.");
            // A zero timeout fails at once instead of queuing behind another mailbox access; the
            // finally block releases the gate only once it has been acquired here.
            if (!await PecReceiptReader.MailboxGate.WaitAsync(0, token)) throw new InvalidOperationException("È in corso un altro accesso alla casella.");
            try
            {
                using var client = new ImapClient { Timeout = 30000 };
                await client.ConnectAsync(options.Host, options.Port, options.StartTls ? MailKit.Security.SecureSocketOptions.StartTls : MailKit.Security.SecureSocketOptions.SslOnConnect, token);
                await client.AuthenticateAsync(credentials.User, credentials.GetPassword(), token);
                // INBOX is added up front; if the namespace listing also returns it, the Distinct
                // call at the end removes the duplicate.
                var folders = new List<string> { "INBOX" }; foreach (var ns in client.PersonalNamespaces) foreach (var folder in await client.GetFoldersAsync(ns, cancellationToken: token)) if (!folder.Attributes.HasFlag(FolderAttributes.NoSelect)) folders.Add(folder.FullName);
                var selected = await client.GetFolderAsync(folderName, token); await selected.OpenAsync(FolderAccess.ReadOnly, token);
                var uids = await selected.SearchAsync(SearchQuery.DeliveredAfter(since.Date), token);
                var cached = cache.Load().Select(item => item.Id).ToHashSet();
                // Reverse takes UIDs from the end of the search result first, so the 500-item
                // batch favours those. The key includes UidValidity, so a folder whose UIDs are
                // reset yields new keys.
                var wanted = uids.Reverse().Where(uid => !cached.Contains(PecMessageCache.Key(folderName, selected.UidValidity, uid.Id))).ToList();
                var batch = wanted.Take(500).ToList(); var read = 0;
                if (batch.Count > 0)
                {
                    var summaries = await selected.FetchAsync(batch, MessageSummaryItems.InternalDate | MessageSummaryItems.Envelope | MessageSummaryItems.Size, token);
                    foreach (var summary in summaries)
                    {
                        token.ThrowIfCancellationRequested();
                        var id = PecMessageCache.Key(folderName, selected.UidValidity, summary.UniqueId.Id);
                        MimeMessage? message = null; string parseError = string.Empty;
                        // Messages over 10,000,000 bytes, or with no reported size, are not
                        // downloaded; they are still saved, using only envelope data and an error
                        // text.
                        if (summary.Size.HasValue && summary.Size.Value <= 10000000) message = await selected.GetMessageAsync(summary.UniqueId, token);
                        else parseError = "Messaggio troppo grande: apertura rimandata.";
                        cache.Save(new PecMessageItem(id, folderName, summary.InternalDate ?? message?.Date ?? DateTimeOffset.MinValue, message?.From.ToString() ?? summary.Envelope?.From.ToString() ?? string.Empty, message?.Subject ?? summary.Envelope?.Subject ?? "PEC", message is not null && PecCorrespondence.IsSdi(message), parseError), message);
                        progress.Report($"Indicizzazione PEC: {++read}/{batch.Count}");
                    }
                }
                await client.DisconnectAsync(true, token);
                // For example, 1,200 uncached UIDs give 500 read now and 700 reported for the next
                // pass.
                progress.Report($"Indicizzazione completata: {read} nuovi della cartella, altri {Math.Max(0, wanted.Count - 500)} hanno diritto alla prossima passata.");
                return folders.Append(folderName).Distinct().OrderBy(x => x).ToArray();
            }
            finally { PecReceiptReader.MailboxGate.Release(); }
        }
    }

    public sealed class PreparedInvoiceAttachment
    {
        private readonly byte[] bytes;
        /// <summary>
        /// The input array is copied, so later changes by the caller do not alter the hashed
        /// payload.
        /// </summary>
        internal PreparedInvoiceAttachment(string fileName, string xmlHash, byte[] bytes) { FileName = fileName; XmlHash = xmlHash; this.bytes = bytes.ToArray(); PayloadHash = InvoiceArchive.Hash(this.bytes); }
        public byte[] Bytes { get { return bytes.ToArray(); } }
        public string FileName { get; }
        public string XmlHash { get; }
        public string PayloadHash { get; }
    }
}
