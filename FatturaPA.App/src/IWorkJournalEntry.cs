namespace FatturaPA.App;

/// <summary>
/// An entry of a WorkJournal: its place in the sequence and the hash of the entry before it.
/// </summary>
public interface IWorkJournalEntry
{
    int Sequence { get; set; }
    string PreviousHash { get; set; }
}
