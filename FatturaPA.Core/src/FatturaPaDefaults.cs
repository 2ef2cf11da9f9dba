/*
 * Constant codes used across the core: Italy's country and recipient codes, regime RF01 and the
 * euro.
 */
namespace FatturaPA.Core;

public static class FatturaPaDefaults
{
    public const string ItalyCountryCode = "IT";
    public const string ItalyRecipientCode = "0000000";
    public const string OrdinaryRegimeCode = "RF01";
}

public static class Constants
{
    public const string Euro = "EUR";
}
