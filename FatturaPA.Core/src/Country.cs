namespace FatturaPA.Core;

/// <summary>
/// The country data structure contains the isoalpha2 code and the full name.
/// </summary>
/// <param name="Code">The isoalpha2 code</param>
/// <param name="Name">The country full name</param>
public sealed record Country(string Code, string Name)
{
    /// <summary>
    /// Display text leads with the name, followed by the code.
    /// </summary>
    public override string ToString() => $"{Name} ({Code})";
}
