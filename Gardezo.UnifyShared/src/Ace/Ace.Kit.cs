/*
 * Models a kit that starts with four standards, each keyed by its slot.
 */
using System.Collections.Generic;

namespace Gardezo.UnifyShared.Ace;

public class AceKit
{
    /// <summary>
    /// Source slots get Source standards and Load slots get Load standards; there is no setter, but
    /// entries can still be changed.
    /// </summary>
    public Dictionary<AceKitSlot, AceStandard> Items { get; } = new() { [AceKitSlot.Source1] = new(AceStandardType.Source), [AceKitSlot.Source2] = new(AceStandardType.Source), [AceKitSlot.Load1] = new(AceStandardType.Load), [AceKitSlot.Load2] = new(AceStandardType.Load) };
}
