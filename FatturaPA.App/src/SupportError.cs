namespace FatturaPA.App;

/// <summary>Part of the program where a recorded error happened.</summary>
public enum ErrorArea { Global, Interface, Pec, Archive }

/// <summary>One entry of the support log: no content, only type, area and method names.</summary>
public sealed record SupportError(DateTimeOffset Time, ErrorArea Area, string Type, int HResult, string[] Frames);
