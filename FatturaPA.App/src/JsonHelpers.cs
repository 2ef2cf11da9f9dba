using System.Text.Json;

namespace FatturaPA.App;

public static class JsonHelpers
{
    /// <summary>
    /// An unreadable or empty file throws, naming the file.
    /// </summary>
    public static T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? throw new UserActionException("File non leggibile: " + Path.GetFileName(path));
}
