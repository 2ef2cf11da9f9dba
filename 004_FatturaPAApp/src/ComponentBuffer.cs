using FatturaPA.Core;

namespace FatturaPA.App;

/// <summary>The component list AllocationNoteLedger.AddComponent appends to.</summary>
public readonly struct ComponentBuffer
{
    public readonly List<AllocationNoteComponent> components;
    public ComponentBuffer(List<AllocationNoteComponent> components) => this.components = components;
    public static implicit operator ComponentBuffer(List<AllocationNoteComponent> components) => new(components);
}
