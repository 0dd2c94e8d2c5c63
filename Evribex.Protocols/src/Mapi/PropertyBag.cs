using Evribex.Core.Abstractions;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Protocols.Mapi;

/// <summary>
/// A MAPI property value store, keyed by property id. Values are converted to and from
/// their stored form with <see cref="Encode"/> and <see cref="Decode"/>.
/// </summary>
public sealed class PropertyBag
{
    /// <summary>
    /// Keys drop the type half of the tag, so setting a tag with a different type replaces the
    /// existing value of the same id.
    /// </summary>
    private readonly Dictionary<ushort, PropValue> _values = new();  // keyed by id-only

    public int Count => _values.Count;

    public void Set(uint tag, object? value)
    {
        if (value is null) return; // a null value leaves the bag unchanged
        // The tag, type included, is stored with the value; Get coerces it to the type asked for
        // later.
        _values[PropType.IdOf(tag)] = new PropValue(tag, value);
    }

    // Adds the value only when no property with the same id is present.
    public void SetIfAbsent(uint tag, object? value)
    {
        // A null value counts as nothing to add, so it never removes or replaces a present value.
        if (value is null || _values.ContainsKey(PropType.IdOf(tag))) return;
        _values[PropType.IdOf(tag)] = new PropValue(tag, value);
    }

    public void Remove(uint tag) => _values.Remove(PropType.IdOf(tag));

    public bool Contains(uint tag) => _values.ContainsKey(PropType.IdOf(tag));

    public IEnumerable<PropValue> All => _values.Values;

    public IEnumerable<uint> Tags => _values.Values.Select(v => v.Tag);

    /// <summary>
    /// Reads a property coerced to the type requested by the tag; null when the
    /// property is absent or cannot be coerced.
    /// </summary>
    public PropValue? Get(uint tag)
    {
        // Lookup ignores the requested type; a stored string is found by a tag asking for a
        // number, and TryCoerce decides whether it converts.
        if (!_values.TryGetValue(PropType.IdOf(tag), out var v)) return null;
        var wanted = PropType.Of(tag);
        if (!PropertyValueCodec.TryCoerce(v.Value, v.Type, wanted, out var type, out var value))
            return null;
        // The returned tag keeps the stored id but carries the type the coercion produced.
        return new PropValue(PropType.WithType(v.Tag, type), value);
    }

    public T? GetValue<T>(uint tag) => Get(tag)?.Value is T t ? t : default;

    /// <summary>
    /// Merges the given stored properties into the bag, skipping ids listed in
    /// <paramref name="protectedIds"/> and values that cannot be decoded.
    /// </summary>
    public void Overlay(IEnumerable<MapiStoredProperty> stored, ISet<ushort>? protectedIds = null)
    {
        foreach (var sp in stored)
        {
            var id = PropType.IdOf(sp.Tag);
            // Protected ids keep their current bag value, or stay absent if the bag has none.
            if (protectedIds is not null && protectedIds.Contains(id)) continue;
            var v = Decode(sp);
            // A later stored entry with the same id as an earlier one wins.
            if (v is not null) _values[id] = v.Value;
        }
    }

    /// <summary>PropValue → MapiStoredProperty.</summary>
    public static MapiStoredProperty Encode(PropValue v)
    {
        var writer = new MapiWriter(32);
        PropertyValueCodec.WriteValue(writer, v.Type, v.Value);
        return new MapiStoredProperty(v.Tag, writer.ToArray());
    }

    /// <summary>
    /// MapiStoredProperty → PropValue. The stored bytes are read as a value of the tag's
    /// type with Unicode strings; null when they cannot be decoded.
    /// </summary>
    public static PropValue? Decode(MapiStoredProperty sp)
    {
        try
        {
            var reader = new MapiReader(sp.Value);
            // Strings are always decoded as Unicode whatever the tag's type says, matching Encode.
            var value = PropertyValueCodec.ReadValue(ref reader, PropType.Of(sp.Tag));
            return new PropValue(sp.Tag, value);
        }
        catch (MapiFormatException)
        {
            // An undecodable stored value is skipped rather than failing the caller.
            return null;
        }
    }
}
