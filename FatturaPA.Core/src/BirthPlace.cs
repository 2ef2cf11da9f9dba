using System.Text.Json.Serialization;

namespace FatturaPA.Core;

/// <summary>
/// A birth place from births.json: municipality name, province, cadastral code and nation.
/// </summary>
public sealed record BirthPlace(string Name, string Province, string Code, string Nation)
{
    [JsonIgnore] public string Search => GeographyCatalog.SearchKey($"{Name} {Province} {Code}");
    [JsonIgnore] public string DescrizioneComune => Name;
    [JsonIgnore] public string Provincia => Province;
    [JsonIgnore] public string CodiceCatastale => Code;
}
