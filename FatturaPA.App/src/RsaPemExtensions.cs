/*
 * Adds ImportFromPem to RSA. It takes the first PEM public-key block, base64-decodes it, and
 * unwraps a SubjectPublicKeyInfo when the header lacks "RSA ". Only modulus and exponent are
 * imported.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;

namespace FatturaPA.App;

/// <summary>RSA.ImportFromPem is missing on .NET Framework: reads a PEM "PUBLIC KEY" (SubjectPublicKeyInfo) or "RSA PUBLIC KEY".</summary>
internal static class RsaPemExtensions
{
	internal static void ImportFromPem(this RSA rsa, string pem)
	{
		// Singleline lets the lazy body span line breaks. Group 1 is "RSA " on the BEGIN line, and
		// group 2 is the base64 body.
		var match = System.Text.RegularExpressions.Regex.Match(pem ?? string.Empty, "-----BEGIN (RSA )?PUBLIC KEY-----(.*?)-----END (RSA )?PUBLIC KEY-----", System.Text.RegularExpressions.RegexOptions.Singleline);
		if (!match.Success) throw new ArgumentException("No PEM public key found.");
		// Convert.FromBase64String skips the line breaks inside the body.
		var der = Convert.FromBase64String(match.Groups[2].Value);
		if (!match.Groups[1].Success)
		{
			var spki = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
			// Skips the AlgorithmIdentifier sequence; the following BIT STRING holds the
			// RSAPublicKey DER.
			spki.ReadSequence();
			der = spki.ReadBitString(out _);
		}
		var key = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
		rsa.ImportParameters(new RSAParameters { Modulus = Unsigned(key.ReadIntegerBytes()), Exponent = Unsigned(key.ReadIntegerBytes()) });
	}

	/// <summary>
	/// DER integers gain a leading zero when their top bit is set, so 00 C3 … becomes C3 …. A lone
	/// 00 stays.
	/// </summary>
	private static byte[] Unsigned(ReadOnlyMemory<byte> value) => (value.Length > 1 && value.Span[0] == 0 ? value.Slice(1) : value).ToArray();
}
