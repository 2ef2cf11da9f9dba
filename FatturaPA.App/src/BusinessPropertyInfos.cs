using System.Collections;
using System.Reflection;

namespace FatturaPA.App;

/// <summary>
/// Reads an object's members by name through reflection, private ones included.
/// </summary>
public static class BusinessPropertyInfos
{
    /// <summary>
    /// Current values of the instance properties declared on type, keyed by name; indexed
    /// properties are left out.
    /// </summary>
    public static Dictionary<string, object?> Privates(object target, Type type)
        => type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(p => p.GetIndexParameters().Length == 0).ToDictionary(p => p.Name, p => p.GetValue(target));

    /// <summary>
    /// The elements of a collection value; null or a non-collection gives none.
    /// </summary>
    public static IEnumerable<object?> Items(object? value)
        => value is IEnumerable items && value is not string ? items.Cast<object?>() : [];
}
