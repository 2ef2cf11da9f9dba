using FatturaPA.Core;

#nullable disable
namespace FatturaPA.App;

/// <summary>Recognises SdI correspondence.</summary>
public static class PecCorrespondence
{
	public static bool IsSdiAddress(string address) => System.Text.RegularExpressions.Regex.IsMatch(address.Trim(),
		@"^(sdicoop|sdi0[1-9]|sdi[1-9][0-9])@pec\.", System.Text.RegularExpressions.RegexOptions.IgnoreCase
		| System.Text.RegularExpressions.RegexOptions.CultureInvariant);

	/// <summary>A message sent by an SdI mailbox: in PEC the envelope From is the provider's, the sender stands in Reply-To.</summary>
	public static bool IsSdi(MimeKit.MimeMessage message) => message.From.Mailboxes.Concat(message.ReplyTo.Mailboxes).Any(mailbox => IsSdiAddress(mailbox.Address));
}
