namespace FatturaPA.App;

/// <summary>Licence state kept in license.bin (protected for the current user).</summary>
internal sealed class LicenseState
{
	public string? Token { get; set; }
	public DateTimeOffset LastVerified { get; set; }
	public bool Revoked { get; set; }
}
