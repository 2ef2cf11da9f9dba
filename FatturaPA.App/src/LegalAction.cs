/*
 * Declares a record that holds a document's id, version, hash and action.
 */
using System.Security.Cryptography;
using FatturaPA.Core;
using MimeKit;
using MimeKit.Cryptography;

namespace FatturaPA.App;

internal sealed record LegalAction(string DocumentId, string Version, string Hash, string Action);
