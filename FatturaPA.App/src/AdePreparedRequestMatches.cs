/*
 * Holds a list of prepared-request matches alongside an integer named Unreadable.
 */
namespace FatturaPA.App;

internal sealed record AdePreparedRequestMatches(
    System.Collections.Generic.List<AdePreparedRequestMatch> Matches,
    int Unreadable);
