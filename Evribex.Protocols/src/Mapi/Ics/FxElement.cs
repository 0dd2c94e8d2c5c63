using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Protocols.Mapi.Ics;

/// <summary>
/// A single element in a fast-transfer stream: either a marker (start-of-X
/// or end-of-X) or a property value (with the modifier set for the most
/// recent New* punctuation). From <c>MS-OXCFXICS §2.2.4</c>.
/// </summary>
public sealed record FxElement(uint Tag, bool IsMarker, PropValue Value, FxNamedProperty? Named);
