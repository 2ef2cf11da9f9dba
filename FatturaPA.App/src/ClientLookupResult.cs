/*
 * Holds an online lookup's message and found values keyed by Client property name.
 */
namespace FatturaPA.App;
public sealed record ClientLookupResult(string Message, Dictionary<string,string> Fields);
