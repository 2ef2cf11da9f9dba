/*
 * Record holding an outgoing file's XML hash, payload hash, signers and detail text.
 */
using System.Security.Cryptography;

namespace FatturaPA.App;

public sealed record OutgoingSignatureCheck(string XmlHash, string PayloadHash, string Signers, string Detail);
