/*
 * Keeps a signed product license for this machine, stored encrypted for the current Windows user,
 * and decides whether licensed operations may run. Create derives a fingerprint hash from a
 * registry value and loads an embedded RSA public key. The constructor decrypts any saved state
 * and calls CanOperate to set Status and ExpiresAt. Activation, renewal and purchase completion
 * post to the license service under one semaphore, check any returned token with Validate, persist
 * it through WriteSaved and re-run CanOperate. A separate encrypted pending-purchase file, guarded
 * by an exclusive lock file, lets a payment be checked or cancelled across restarts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace FatturaPA.App;

internal sealed class ProductLicense
{
	internal const string Product = "FatturaPA";
	private readonly string file;
	private readonly string fingerprintHash;
	private readonly string publicKey;
	private readonly HttpClient http;
	/// <summary>
	/// Serializes ActivateAsync, RefreshAsync and the purchase methods so only one of them rewrites
	/// state at a time; CanOperate does not take it.
	/// </summary>
	private readonly SemaphoreSlim fileLock = new(1, 1);
	/// <summary>
	/// Last persisted state, replaced only at construction or after a successful WriteSaved; the
	/// empty default has no token, so CanOperate reports the license as unverified.
	/// </summary>
	private LicenseState saved = new();
	internal ProductLicense(string file, string fingerprintHash, string publicKey, HttpClient http)
	{
		this.file = file;
		this.fingerprintHash = fingerprintHash;
		this.publicKey = publicKey;
		this.http = http;
		try
		{
			// DPAPI with CurrentUser scope and the product name as entropy: a file from another
			// user or machine fails to decrypt and falls into the catch, leaving the empty default
			// state.
			if (File.Exists(file)) saved = JsonSerializer.Deserialize<LicenseState>(ProtectedData.Unprotect(File.ReadAllBytes(file), Encoding.UTF8.GetBytes(Product), DataProtectionScope.CurrentUser)) ?? new LicenseState();
		}
		catch { Status = "File licenza danneggiato."; }
		// Derives the initial Status and ExpiresAt from whatever state was loaded.
		CanOperate();
	}
	internal DateTimeOffset? ExpiresAt { get; private set; }
	/// <summary>
	/// True only while expiry is still in the future and its local date is within one month of
	/// today's local date; on 10 March, an expiry on 9 April gives true and one on 11 April gives
	/// false, and a null ExpiresAt gives false.
	/// </summary>
	internal bool RenewalReminder(DateTimeOffset now) { var value = ExpiresAt; return value is { } expires && expires > now && expires.ToLocalTime().Date <= now.ToLocalTime().Date.AddMonths(1); }
	internal string Status { get; private set; } = "Licenza non verificata.";
	internal static ProductLicense Create()
	{
		// Opens the 64-bit registry view of LocalMachine whatever the process bitness.
		using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Velmora\FatturaPEC");
		var guid = root?.GetValue("ProtectionToken") as string;
		if (string.IsNullOrWhiteSpace(guid)) throw new InvalidOperationException("Protezione non installata correttamente. Riesegui l'installer del domicilio fiscale.");
		var normalizedGuid = guid.Trim().ToLowerInvariant();
		// The value is trimmed and lowercased before hashing, so case or whitespace differences
		// yield the same uppercase hex hash; Validate compares it case-insensitively.
		var hwid = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("VelmoraLicense:" + normalizedGuid)));
		using var keyStream = typeof(ProductLicense).Assembly.GetManifestResourceStream("FatturaPA.license.public.pem");
		using var keyReader = new StreamReader(keyStream!);
		// The license file lives under the roaming application data folder, in a subfolder named
		// after the product.
		return new ProductLicense(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Product, "license.bin"), hwid, keyReader.ReadToEnd(), LicenseConnection.Create());
	}
	/// <summary>
	/// Checks a three-part base64url token: header alg must be RS256, then an RSA PKCS#1 v1.5
	/// SHA-256 signature over header.payload, then the claims. Rule failures throw
	/// InvalidOperationException; bad base64, malformed JSON or missing properties surface as other
	/// exceptions that CanOperate catches.
	/// </summary>
	internal static LicenseClaims Validate(string token, string pem, string hwid, DateTimeOffset now)
	{
		// Caps the token at 16384 characters before any decoding.
		if (token.Length > 16384) throw new InvalidOperationException("Licenza non valida.");
		// Turns base64url into base64 and restores padding: a 10-character part gets (4 - 2) % 4 =
		// 2 '=' signs, a 12-character part gets none.
		byte[] Decode(string p) => Convert.FromBase64String(p.Replace('-', '+').Replace('_', '/') + new string('=', (4 - p.Length % 4) % 4));
		var parts = token.Split('.'); if (parts.Length != 3) throw new InvalidOperationException("Licenza non valida.");
		using var header = JsonDocument.Parse(Decode(parts[0]));
		var headerAlgorithm = header.RootElement.GetProperty("alg");
		if (headerAlgorithm.GetString() != "RS256") throw new InvalidOperationException("Licenza non valida.");
		using var rsa = RSA.Create(); rsa.ImportFromPem(pem);
		// The signature is checked before the payload is parsed, so every claim read below comes
		// from signed bytes.
		if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidOperationException("Licenza non valida.");
		using var document = JsonDocument.Parse(Decode(parts[1])); var claims = document.RootElement;
		// An absent claim is accepted; any present value other than JSON false, including true or
		// a string, counts as revoked.
		if (claims.TryGetProperty("revoked", out var revoked) && revoked.ValueKind != JsonValueKind.False) throw new InvalidOperationException("Licenza revocata.");
		var licenseType = claims.GetProperty("type"); var product = claims.GetProperty("product"); var tokenHwid = claims.GetProperty("hwid");
		if (licenseType.GetString() != "product" || product.GetString() != Product || !string.Equals(tokenHwid.GetString(), hwid, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Licenza non valida.");
		var expiresProperty = claims.GetProperty("exp"); var expires = DateTimeOffset.FromUnixTimeSeconds(expiresProperty.GetInt64());
		if (expires <= now) throw new InvalidOperationException("Licenza scaduta.");
		var issuedProperty = claims.GetProperty("iat"); var issued = DateTimeOffset.FromUnixTimeSeconds(issuedProperty.GetInt64());
		// Issue time may be up to five minutes ahead of now to allow clock skew; anything later
		// means the local clock is wrong.
		if (issued > now.AddMinutes(5)) throw new InvalidOperationException("Orologio non attendibile: verifica la data di sistema.");
		var codeProperty = claims.GetProperty("code"); return new(codeProperty.GetString()!, expires);
	}
	/// <summary>
	/// Order: no token, then the saved revoked flag, then full Validate, then LastVerified must be
	/// no more than five minutes in the future and no older than seven days. A check eight days ago
	/// fails with the periodic-verification message. ExpiresAt is set as soon as Validate passes,
	/// even if a LastVerified check then fails. Only InvalidOperationException messages reach
	/// Status; the other listed exceptions show a generic message.
	/// </summary>
	internal bool CanOperate(DateTimeOffset? now = null) { var current = now ?? DateTimeOffset.UtcNow; if (string.IsNullOrEmpty(saved.Token)) { Status = "Licenza non verificata."; return false; } if (saved.Revoked) { Status = "Licenza revocata. Operazioni composte bloccate."; return false; } try { var claims = Validate(saved.Token, publicKey, fingerprintHash, current); ExpiresAt = claims.Expires; if (saved.LastVerified > current.AddMinutes(5)) throw new InvalidOperationException("Orologio non attendibile: verifica la data di sistema."); if (saved.LastVerified < current.AddDays(-7)) throw new InvalidOperationException("Verifica periodica scaduta: connettiti a internet per rinnovare la validazione."); Status = $"Licenza valida fino al {claims.Expires.ToLocalTime():dd/MM/yyyy}."; return true; } catch (Exception e) when (e is InvalidOperationException or JsonException or FormatException or CryptographicException or KeyNotFoundException or ArgumentException) { Status = e is InvalidOperationException ? e.Message : "Licenza non valida o protezione non autorizzata."; return false; } }
	internal async Task ActivateAsync(string code)
	{
		// The code is trimmed, uppercased and must be exactly 20 characters of A–Z or 0–9; this is
		// checked before taking the lock.
		code = code.Trim().ToUpperInvariant(); if (code.Length != 20 || code.Any(c => c is not (>= 'A' and <= 'Z' or >= '0' and <= '9'))) throw new InvalidOperationException("Inserisci un codice licenza valido."); await fileLock.WaitAsync();
		try
		{
			// Skips the network when the current license is valid and was issued for the same
			// code.
			if (CanOperate() && Validate(saved.Token!, publicKey, fingerprintHash, DateTimeOffset.UtcNow).Code == code) return;
			// The relative path resolves against the HttpClient's base address.
			using var response = await http.PostAsJsonAsync("activate", new { code, hwid = fingerprintHash, product = Product });
			// The body is parsed before the status check so the error code can be read from it; a
			// non-JSON body throws JsonException.
			using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
			if (!response.IsSuccessStatusCode)
			{
				var error = document.RootElement.TryGetProperty("code", out var value) ? value.GetString() : string.Empty;
				// Maps the server's error code to a user message; a missing or unknown code gets
				// the generic one.
				throw new InvalidOperationException(error switch { "code_inactive" => "Codice licenza non valido, disattivato o non emesso da Velmora Suite.", "code_used_on_another_device" => "Il codice è già stato usato su un dispositivo e non può essere trasferito automaticamente.", "version_not_allowed" => "Questa versione di FatturaPA non rientra nelle versioni/istanze incluse nel codice.", "validity_expired" => "Il periodo di validità del codice licenza è terminato.", "expired" => "Codice licenza scaduto o non più riscattabile. Contatta supporto@velmora.example.", _ => "Attivazione non riuscita. Verifica connessione, data di sistema e codice." });
			}
			var token = document.RootElement.GetProperty("token").GetString()!;
			// Validated before writing, so an unverifiable reply never replaces the saved state.
			Validate(token, publicKey, fingerprintHash, DateTimeOffset.UtcNow);
			// The new state clears Revoked and restarts the seven-day verification window.
			WriteSaved(new LicenseState { Token = token, LastVerified = DateTimeOffset.UtcNow }); CanOperate();
		}
		finally { fileLock.Release(); }
	}
	internal async Task RefreshAsync()
	{
		await fileLock.WaitAsync();
		try
		{
			// Without a saved token there is nothing to renew.
			if (string.IsNullOrEmpty(saved.Token)) return;
			using var response = await http.PostAsJsonAsync("renew", new { token = saved.Token });
			// On 403 the token and LastVerified are kept but the state is marked revoked, so
			// CanOperate returns false until a new token is written.
			if (response.StatusCode == HttpStatusCode.Forbidden) { WriteSaved(new() { Token = saved.Token, LastVerified = saved.LastVerified, Revoked = true }); CanOperate(); return; }
			// Any other non-success status throws HttpRequestException.
			response.EnsureSuccessStatusCode(); using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
			if (!document.RootElement.GetProperty("valid").GetBoolean()) throw new InvalidOperationException("Licenza non valida o non autorizzata su questo PC.");
			// The server may send a replacement token; otherwise the current one is revalidated
			// and its LastVerified refreshed.
			var token = document.RootElement.TryGetProperty("token", out var renewedToken) ? renewedToken.GetString()! : saved.Token;
			Validate(token, publicKey, fingerprintHash, DateTimeOffset.UtcNow); WriteSaved(new LicenseState { Token = token, LastVerified = DateTimeOffset.UtcNow }); CanOperate();
		}
		finally { fileLock.Release(); }
	}
	/// <summary>
	/// Encrypts, writes a uniquely named temp file in the same folder and moves it over the target,
	/// so the license file is replaced whole. The saved field changes only after the move succeeds,
	/// and the finally block removes the temp file if the move failed.
	/// </summary>
	private void WriteSaved(LicenseState value)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(file)!); var protectedData = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), Encoding.UTF8.GetBytes(Product), DataProtectionScope.CurrentUser);
		var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try { File.WriteAllBytes(temporary, protectedData); File.Move(temporary, file, true); saved = value; }
		finally { if (File.Exists(temporary)) File.Delete(temporary); }
	}

	private string PurchaseStatePath() => file + ".purchase.bin";
	internal bool HasPendingPurchase => File.Exists(PurchaseStatePath());
	/// <summary>
	/// Returns null when there is no file. Decryption or parse errors, a different fingerprint, an
	/// Id that is not 32 lowercase hex digits or a Secret that is not 64 uppercase hex digits all
	/// become one exception asking the user to cancel the purchase. The distinct entropy keeps this
	/// file and the license file from being decrypted as each other.
	/// </summary>
	private PendingPurchase? LoadPurchaseState()
	{
		if (!File.Exists(PurchaseStatePath())) return null;
		try
		{
			var state = JsonSerializer.Deserialize<PendingPurchase>(ProtectedData.Unprotect(File.ReadAllBytes(PurchaseStatePath()), Encoding.UTF8.GetBytes(Product + ".purchase"), DataProtectionScope.CurrentUser));
			if (state is null || state.Hwid != fingerprintHash || state.Id is not { Length: 32 } || state.Id.Any(c => c is not (>= '0' and <= '9' or >= 'a' and <= 'f')) || state.Secret is not { Length: 64 } || state.Secret.Any(c => c is not (>= '0' and <= '9' or >= 'A' and <= 'F'))) throw new InvalidOperationException();
			return state;
		}
		catch { throw new InvalidOperationException("Acquisto in corso non recuperabile: usa Annulla acquisto in corso e riprova."); }
	}
	/// <summary>
	/// Same temp-then-move replacement as WriteSaved, under the purchase entropy.
	/// </summary>
	private void SavePurchaseState(PendingPurchase state)
	{
		var path = PurchaseStatePath(); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		var protectedData = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state), Encoding.UTF8.GetBytes(Product + ".purchase"), DataProtectionScope.CurrentUser);
		var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try { File.WriteAllBytes(temporary, protectedData); File.Move(temporary, path, true); }
		finally { if (File.Exists(temporary)) File.Delete(temporary); }
	}
	/// <summary>
	/// Accepts only an absolute HTTPS URL on the fixed checkout host and port 443, with no user
	/// info, query or fragment, and a path of exactly /pay/ followed by the given purchase id.
	/// </summary>
	internal static Uri ValidatePurchaseUrl(string raw, string expectedId)
	{
		if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "checkout.velmora.example" || uri.Port != 443 || uri.UserInfo != string.Empty || uri.Query != string.Empty || uri.Fragment != string.Empty || uri.AbsolutePath != "/pay/" + expectedId)
			throw new InvalidOperationException("Link acquisto non valido.");
		return uri;
	}
	/// <summary>
	/// A 429 gets a rate-limit message and any other failure a generic one. On success "ok" must be
	/// a JSON string equal to "true". The caller owns the returned document; it is disposed here
	/// only when rejected.
	/// </summary>
	private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancellationToken)
	{
		var text = await response.Content.ReadAsStringAsync(cancellationToken);
		if (!response.IsSuccessStatusCode) throw new InvalidOperationException(response.StatusCode == (HttpStatusCode)429 ? "Troppe richieste. Riprova fra un minuto." : "Operazione non riuscita.");
		var document = JsonDocument.Parse(text);
		if (!(document.RootElement.TryGetProperty("ok", out var okProperty) && okProperty.GetString() == "true")) { document.Dispose(); throw new InvalidOperationException("Risposta non valida dal servizio licenze."); }
		return document;
	}
	internal async Task<LicensePurchaseResult> BeginPurchaseAsync(CancellationToken cancellationToken = default)
	{
		await fileLock.WaitAsync(cancellationToken);
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(file)!);
			// FileShare.None makes a second process fail to open the lock file while this one
			// holds it, until the using ends.
			using var stateLock = new FileStream(PurchaseStatePath() + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
			// An existing pending purchase is reused, so repeated calls resend the same id and
			// secret instead of starting another purchase.
			var state = LoadPurchaseState();
			if (state is null)
			{
				var id = Guid.NewGuid().ToString("N");
				var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
				// A revoked token is not sent as the old token; otherwise the current one is, and
				// it may be null when none is saved.
				var oldToken = saved.Revoked ? string.Empty : saved.Token;
				state = new PendingPurchase(id, secret, fingerprintHash, oldToken);
				// Persisted before the request, so if the server records the purchase the id and
				// secret remain available to check or cancel it.
				SavePurchaseState(state);
			}
			using var response = await http.PostAsJsonAsync("purchase/start", new { product = Product, hwid = fingerprintHash, purchaseId = state.Id, purchaseSecret = state.Secret, oldToken = state.OldToken }, cancellationToken);
			using var document = await ReadJsonAsync(response, cancellationToken);
			// The payment URL must point at this purchase id before it is returned to the caller.
			return new(false, "Acquisto creato. Completa il pagamento nella finestra apposita.", ValidatePurchaseUrl(document.RootElement.GetProperty("paymentUrl").GetString()!, state.Id));
		}
		finally { fileLock.Release(); }
	}
	internal async Task<LicensePurchaseResult> CheckPurchaseAsync(CancellationToken cancellationToken = default)
	{
		await fileLock.WaitAsync(cancellationToken);
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(file)!);
			using var stateLock = new FileStream(PurchaseStatePath() + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
			var state = LoadPurchaseState(); if (state is null) return new(false, "Completa il pagamento, poi premi Verifica pagamento.", null);
			using var request = new HttpRequestMessage(HttpMethod.Post, "purchase/" + state.Id + "/status");
			// The purchase secret is sent under the custom Purchase authorization scheme.
			request.Headers.Authorization = new("Purchase", state.Secret);
			using var response = await http.SendAsync(request, cancellationToken);
			using var document = await ReadJsonAsync(response, cancellationToken);
			if (document.RootElement.TryGetProperty("token", out var tokenProperty))
			{
				var token = tokenProperty.GetString()!; var claims = Validate(token, publicKey, fingerprintHash, DateTimeOffset.UtcNow);
				// The response's exp must match the signed token's expiry to the second.
				if (claims.Expires.ToUnixTimeSeconds() != document.RootElement.GetProperty("exp").GetInt64()) throw new InvalidOperationException("Risposta licenza non coerente.");
				// The license is written before the pending file is deleted, so a failure in
				// between leaves the purchase checkable again.
				WriteSaved(new() { Token = token, LastVerified = DateTimeOffset.UtcNow }); CanOperate(); File.Delete(PurchaseStatePath()); return new(true, $"Rinnovo o sostituzione completato. Licenza valida fino al {claims.Expires.ToLocalTime():dd/MM/yyyy}.", null);
			}
			var status = document.RootElement.GetProperty("status").GetString();
			// Any status other than these two is reported as not completed.
			var pending = status is "pending" or "payment-processing";
			return new(false, pending ? "Pagamento in elaborazione. Verifica fra qualche istante." : "Pagamento non completato. Puoi riprovare o annullare l'acquisto.", null);
		}
		finally { fileLock.Release(); }
	}
	internal async Task CancelUnpaidPurchaseAsync(CancellationToken cancellationToken = default)
	{
		await fileLock.WaitAsync(cancellationToken);
		try
		{
			using var stateLock = new FileStream(PurchaseStatePath() + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
			var state = LoadPurchaseState(); if (state is null) return;
			using var request = new HttpRequestMessage(HttpMethod.Post, "purchase/" + state.Id + "/cancel");
			request.Headers.Authorization = new("Purchase", state.Secret);
			using var response = await http.SendAsync(request, cancellationToken);
			using var document = await ReadJsonAsync(response, cancellationToken);
			// The pending file is removed only when the server confirms cancellation; any other
			// status is treated as paid and the user is told to verify first.
			if (document.RootElement.GetProperty("status").GetString() == "cancelled") File.Delete(PurchaseStatePath());
			else throw new InvalidOperationException("Pagamento completato: verifica la licenza prima di chiudere l'acquisto.");
		}
		finally { fileLock.Release(); }
	}
}
