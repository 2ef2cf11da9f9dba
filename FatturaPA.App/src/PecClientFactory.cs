using System.Net;
using System.Net.Mail;

#nullable disable
namespace FatturaPA.App;

/// <summary>Builds the SMTP client for PEC dispatch from the configuration.</summary>
public static class PecClientFactory
{
	/// <summary>
	/// The password is read on each call; the caller owns the returned client and must dispose it.
	/// </summary>
	public static SmtpClient CreateFromConfig(SdiConfig cfg) => new(cfg.Host, cfg.Port)
	{
		// TLS when either SSL or STARTTLS is configured.
		EnableSsl = cfg.Ssl || cfg.StartTls,
		UseDefaultCredentials = false,
		Credentials = new NetworkCredential(cfg.User, cfg.GetPassword()),
		DeliveryMethod = SmtpDeliveryMethod.Network,
		Timeout = 90_000 // 90 seconds.
	};
}
