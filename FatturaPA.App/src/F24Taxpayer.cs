namespace FatturaPA.App;

/// <summary>
/// Taxpayer section of the F24 form: fiscal residence for everyone, corporate name for companies,
/// personal and birth data for natural persons.
/// </summary>
public sealed class F24Taxpayer
{
    public string? Denomination { get; set; }
    public string? Surname { get; set; }
    public string? Name { get; set; }
    public DateTime? BirthDate { get; set; }
    public string? Sex { get; set; }
    public string? BirthCity { get; set; }
    public string BirthProvince { get; set; } = string.Empty;
    public string? City { get; set; }
    public string Province { get; set; } = string.Empty;
    public string? Address { get; set; }
    public bool NonCalendarYear { get; set; }
}
