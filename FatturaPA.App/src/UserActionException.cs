namespace FatturaPA.App;

/// <summary>
/// A refusal the user can act on: its message is shown as it is, with no error report.
/// </summary>
public sealed class UserActionException(string message, Exception? inner = null) : Exception(message, inner);
