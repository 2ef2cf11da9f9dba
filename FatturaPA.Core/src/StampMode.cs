/*
 * Stamp handling modes: five distinct values, and several extra names alias the same numbers.
 */
namespace FatturaPA.Core;

public enum StampMode
{
    Unspecified,
    Automatic,
    Apply,
    Exempt,
    None = Unspecified,
    Unrecoverable = Exempt + 1,
    Internal = Apply,
    Separate = Apply,
    External = Exempt,
    Included = Automatic
}
