using System.Text;
using Evribex.Core;
using Evribex.Core.Abstractions;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Server.Mapi.Store;

/// <summary>
/// One named property: a namespace GUID, the LID (or string name), and the MAPI type.
/// </summary>
public sealed record NamedPropDef(Guid Set, uint Lid, ushort Type, string? Name = null);

/// <summary>
/// The named properties used for calendar, task, contact and note data.
/// </summary>
public static class NamedProps
{
    /// <summary>
    /// Changing a set GUID or a lid resolves to a different per-store id, so values already stored
    /// under the old one are no longer found.
    /// </summary>
    public static readonly Guid PsetidAppointment = new("00062002-0000-0000-C000-000000000046");
    public static readonly Guid PsetidTask = new("00062003-0000-0000-C000-000000000046");
    public static readonly Guid PsetidAddress = new("00062004-0000-0000-C000-000000000046");
    public static readonly Guid PsetidCommon = new("00062008-0000-0000-C000-000000000046");
    public static readonly Guid PsetidNote = new("0006200E-0000-0000-C000-000000000046");
    public static readonly Guid PsetidMeeting = new("6ED8DA90-450B-101B-98DA-00AA003F1305");
    /// <summary>PS_PUBLIC_STRINGS - the set the built-in Keywords property lives in.</summary>
    public static readonly Guid PsPublicStrings = new("00020329-0000-0000-C000-000000000046");

    // PSETID_APPOINTMENT (calendar)
    public static readonly NamedPropDef BusyStatus = A(0x8205, PropType.Int32);
    public static readonly NamedPropDef Location = A(0x8208, PropType.Unicode);
    public static readonly NamedPropDef AppointmentStartWhole = A(0x820D, PropType.Time);
    public static readonly NamedPropDef AppointmentEndWhole = A(0x820E, PropType.Time);
    public static readonly NamedPropDef AppointmentDuration = A(0x8213, PropType.Int32);
    public static readonly NamedPropDef AppointmentSubType = A(0x8215, PropType.Boolean);
    public static readonly NamedPropDef AppointmentRecur = A(0x8216, PropType.Binary);
    public static readonly NamedPropDef AppointmentStateFlags = A(0x8217, PropType.Int32);
    public static readonly NamedPropDef ResponseStatus = A(0x8218, PropType.Int32);
    public static readonly NamedPropDef Recurring = A(0x8223, PropType.Boolean);
    public static readonly NamedPropDef FInvited = A(0x8229, PropType.Boolean);
    public static readonly NamedPropDef RecurrenceType = A(0x8231, PropType.Int32);
    public static readonly NamedPropDef RecurrencePattern = A(0x8232, PropType.Unicode);
    public static readonly NamedPropDef TimeZoneStruct = A(0x8233, PropType.Binary);
    public static readonly NamedPropDef TimeZoneDescription = A(0x8234, PropType.Unicode);
    public static readonly NamedPropDef ClipStart = A(0x8235, PropType.Time);
    public static readonly NamedPropDef ClipEnd = A(0x8236, PropType.Time);
    public static readonly NamedPropDef AppointmentSequence = A(0x8201, PropType.Int32);
    /// <summary>Time-zone definitions for the start and end display and for the recurrence.</summary>
    public static readonly NamedPropDef TimeZoneDefinitionStartDisplay = A(0x825E, PropType.Binary);
    public static readonly NamedPropDef TimeZoneDefinitionEndDisplay = A(0x825F, PropType.Binary);
    public static readonly NamedPropDef TimeZoneDefinitionRecur = A(0x8260, PropType.Binary);
    public static readonly NamedPropDef ToAttendeesString = A(0x823B, PropType.Unicode);
    public static readonly NamedPropDef CcAttendeesString = A(0x823C, PropType.Unicode);
    /// <summary>AppointmentColor (0x8214) - the numeric colour index of an appointment.</summary>
    public static readonly NamedPropDef AppointmentColor = A(0x8214, PropType.Int32);
    /// <summary>AppointmentAuxiliaryFlags (0x8207).</summary>
    public static readonly NamedPropDef AppointmentAuxiliaryFlags = A(0x8207, PropType.Int32);
    /// <summary>ExceptionReplaceTime (0x8228) - attached to exception messages; the
    /// original start the exception replaces.</summary>
    public static readonly NamedPropDef ExceptionReplaceTime = A(0x8228, PropType.Time);
    /// <summary>FExceptionalBody (0x8206) - on an exception, whether its body differs
    /// from the master.</summary>
    public static readonly NamedPropDef FExceptionalBody = A(0x8206, PropType.Boolean);

    // PSETID_Meeting (0x6ED8DA90) - meeting family.
    public static readonly NamedPropDef IsException = M(0x0a, PropType.Boolean);
    /// <summary>
    /// Meeting-set lids are small numbers, unlike the 0x8xxx lids of the other sets; the Set field
    /// keeps them apart.
    /// </summary>
    public static readonly NamedPropDef IsRecurring = M(0x05, PropType.Boolean);
    public static readonly NamedPropDef GlobalObjectId = M(0x03, PropType.Binary);
    public static readonly NamedPropDef CleanGlobalObjectId = M(0x23, PropType.Binary);

    // PSETID_Common
    public static readonly NamedPropDef ReminderDelta = C(0x8501, PropType.Int32);
    public static readonly NamedPropDef ReminderTime = C(0x8502, PropType.Time);
    public static readonly NamedPropDef ReminderSet = C(0x8503, PropType.Boolean);
    public static readonly NamedPropDef Private = C(0x8506, PropType.Boolean);
    public static readonly NamedPropDef SideEffects = C(0x8510, PropType.Int32);
    public static readonly NamedPropDef CommonStart = C(0x8516, PropType.Time);
    public static readonly NamedPropDef CommonEnd = C(0x8517, PropType.Time);
    public static readonly NamedPropDef ReminderSignalTime = C(0x8560, PropType.Time);

    /// <summary>Keywords (category) - PS_PUBLIC_STRINGS string-name (lid 0, PT_MV_UNICODE).</summary>
    public static readonly NamedPropDef Keywords = new(PsPublicStrings, 0, PropType.MvUnicode, "Keywords");

    // PSETID_Address (contacts)
    /// <summary>0x8005 - the file-as string.</summary>
    public static readonly NamedPropDef FileUnder = Ad(0x8005, PropType.Unicode);
    public static readonly NamedPropDef FileUnderId = Ad(0x8006, PropType.Int32);
    public static readonly NamedPropDef HomeAddress = Ad(0x801A, PropType.Unicode);
    public static readonly NamedPropDef WorkAddress = Ad(0x801B, PropType.Unicode);
    public static readonly NamedPropDef OtherAddress = Ad(0x801C, PropType.Unicode);
    public static readonly NamedPropDef PostalAddressId = Ad(0x8022, PropType.Int32);
    /// <summary>0x8028 PT_MV_LONG - the e-mail slots in use.</summary>
    public static readonly NamedPropDef AddressBookProviderEmailList = Ad(0x8028, 0x1003);
    /// <summary>0x8029 PtI4 (bitmask) - the e-mail slots in use.</summary>
    public static readonly NamedPropDef AddressBookProviderArrayType = Ad(0x8029, PropType.Int32);
    public static readonly NamedPropDef BusinessHomePageNamed = Ad(0x802B, PropType.Unicode);
    public static readonly NamedPropDef WorkAddressStreet = Ad(0x8045, PropType.Unicode);
    public static readonly NamedPropDef WorkAddressCity = Ad(0x8046, PropType.Unicode);
    public static readonly NamedPropDef WorkAddressState = Ad(0x8047, PropType.Unicode);
    public static readonly NamedPropDef WorkAddressPostalCode = Ad(0x8048, PropType.Unicode);
    public static readonly NamedPropDef WorkAddressCountry = Ad(0x8049, PropType.Unicode);
    public static readonly NamedPropDef InstantMessagingAddress = Ad(0x8062, PropType.Unicode);
    /// <summary>PidLidHasPicture (0x8015).</summary>
    public static readonly NamedPropDef HasPicture = Ad(0x8015, PropType.Boolean);
    /// <summary>The three e-mail slots, in order (Email1/2/3), five properties each.</summary>
    public static readonly NamedPropDef[][] Email =
    {
        new[] { Ad(0x8080, PropType.Unicode), Ad(0x8082, PropType.Unicode),
                Ad(0x8083, PropType.Unicode), Ad(0x8084, PropType.Unicode),
                Ad(0x8085, PropType.Binary) },
        new[] { Ad(0x8090, PropType.Unicode), Ad(0x8092, PropType.Unicode),
                Ad(0x8093, PropType.Unicode), Ad(0x8094, PropType.Unicode),
                Ad(0x8095, PropType.Binary) },
        new[] { Ad(0x80A0, PropType.Unicode), Ad(0x80A2, PropType.Unicode),
                Ad(0x80A3, PropType.Unicode), Ad(0x80A4, PropType.Unicode),
                Ad(0x80A5, PropType.Binary) },
    };

    // PSETID_Task (0x00062003)
    public static readonly NamedPropDef TaskStatus = T(0x8101, PropType.Int32);
    public static readonly NamedPropDef PercentComplete = T(0x8102, PropType.Float64);
    public static readonly NamedPropDef TaskStartDate = T(0x8104, PropType.Time);
    public static readonly NamedPropDef TaskDueDate = T(0x8105, PropType.Time);
    public static readonly NamedPropDef TaskDateCompleted = T(0x810F, PropType.Time);
    public static readonly NamedPropDef TaskComplete = T(0x811C, PropType.Boolean);

    /// <summary>PidLidNoteColor (PSETID_Note, 0x8B00) - the colour index of a note.</summary>
    public static readonly NamedPropDef NoteColor = new(PsetidNote, 0x8B00, PropType.Int32);

    /// <summary>
    /// These helpers tie a lid to its set. Using the wrong helper keeps the lid but puts it in
    /// another namespace.
    /// </summary>
    private static NamedPropDef A(uint lid, ushort type) => new(PsetidAppointment, lid, type);
    private static NamedPropDef C(uint lid, ushort type) => new(PsetidCommon, lid, type);
    private static NamedPropDef Ad(uint lid, ushort type) => new(PsetidAddress, lid, type);
    private static NamedPropDef T(uint lid, ushort type) => new(PsetidTask, lid, type);
    private static NamedPropDef M(uint lid, ushort type) => new(PsetidMeeting, lid, type);

    /// <summary>All definitions, for resolution at session setup.</summary>
    public static IEnumerable<NamedPropDef> All() =>
        typeof(NamedProps).GetFields()
            .Where(f => f.FieldType == typeof(NamedPropDef))
            .Select(f => (NamedPropDef)f.GetValue(null)!)
            .Concat(Email.SelectMany(e => e));
}

/// <summary>
/// Per-session resolution of <see cref="NamedProps"/> to their per-store 16-bit ids.
/// Named-prop ids are assigned per message store, so one instance lives with one mailbox
/// session and is reused by every message conversion in it.
/// </summary>
public sealed class MapiNamedResolver
{
    /// <summary>
    /// Keys compare by value, so a NamedPropDef built again with the same Set, Lid, Type and Name
    /// finds the same id.
    /// </summary>
    private readonly Dictionary<NamedPropDef, ushort> _ids = new();
    /// <summary>
    /// This is the reverse of _ids and is filled in the same step, so both maps hold the same
    /// pairs.
    /// </summary>
    private readonly Dictionary<ushort, NamedPropDef> _defs = new();

    /// <summary>
    /// Instances come only from LoadAsync, so the maps are never written after loading.
    /// </summary>
    private MapiNamedResolver()
    {
    }

    /// <summary>Resolve (creating where needed) every definition in the owner's store.</summary>
    public static async Task<MapiNamedResolver> LoadAsync(IMapiStore mapi, Guid owner, CancellationToken ct)
    {
        var r = new MapiNamedResolver();
        // All() keeps only fields typed NamedPropDef, so the jagged Email array is added
        // separately. Distinct uses record value equality, so equal definitions are looked up
        // once.
        foreach (var def in NamedProps.All().Distinct())
        {
            // A named definition is looked up by its string name alone, so its Lid (0 for
            // Keywords) plays no part.
            var id = def.Name is null
                ? await mapi.GetNamedPropertyIdAsync(owner, def.Set, def.Lid, null, true, ct).ConfigureAwait(false)
                : await mapi.GetNamedPropertyIdAsync(owner, def.Set, null, def.Name, true, ct).ConfigureAwait(false);
            // A definition the store returns no id for is left out of both maps, so Tag gives 0
            // for it. If two definitions got the same id, DefOf returns the later one.
            if (id is { } v) { r._ids[def] = v; r._defs[v] = def; }
        }
        // The resolver holds whatever ids the store gave at load time and does not look them up
        // again.
        return r;
    }

    /// <summary>The wire tag for a definition, or 0 if it couldn't be resolved.</summary>
    public uint Tag(NamedPropDef def) =>
        _ids.TryGetValue(def, out var id) ? PropType.Tag(id, def.Type) : 0;

    /// <summary>The definition for a per-store id, or null.</summary>
    public NamedPropDef? DefOf(ushort id) => _defs.GetValueOrDefault(id);
}

/// <summary>
/// The GlobalObjectId blob: a 16-byte class id
/// (<c>04 00 00 00 82 00 E0 00 74 C5 B7 10 1A 82 E0 08</c>), the data length at offset 36
/// and the data from offset 40.
/// </summary>
public static class MapiGlobalObjectId
{
    /// <summary>
    /// The first 16 bytes of a blob must equal this exactly before any other field is read.
    /// </summary>
    private static readonly byte[] ByteArrayId =
        { 0x04, 0, 0, 0, 0x82, 0, 0xe0, 0, 0x74, 0xc5, 0xb7, 0x10, 0x1a, 0x82, 0xe0, 0x08 };

    /// <summary>
    /// The inverse of ToUid: a UID that is a whole GOID in hex (ToUid's form for foreign ids) is
    /// decoded back; any other UID is wrapped in the "vCal-Uid" form, with no instance date.
    /// </summary>
    public static byte[] FromUid(string uid)
    {
        if (uid.Length >= 80 && uid.Length % 2 == 0
            && uid.StartsWith(Convert.ToHexString(ByteArrayId), StringComparison.OrdinalIgnoreCase))
        {
            try { return Convert.FromHexString(uid); }
            catch (FormatException) { }
        }
        byte[] text = Encoding.UTF8.GetBytes(uid);
        // "vCal-Uid", a four-byte version (1), the UID and its terminating NUL.
        byte[] data = [.. "vCal-Uid"u8, 1, 0, 0, 0, .. text, 0];
        var goid = new byte[40 + data.Length];
        ByteArrayId.CopyTo(goid, 0);
        // Bytes 16..35 (instance date, creation time, reserved) stay zero. The length is written
        // in the machine's byte order, as ToUid reads it.
        BitConverter.GetBytes(data.Length).CopyTo(goid, 36);
        data.CopyTo(goid, 40);
        return goid;
    }

    public static string? ToUid(byte[]? goid)
    {
        // Anything shorter than the 40-byte header, or not starting with the class id, yields null
        // rather than a guessed UID.
        if (goid is null || goid.Length < 40 || !goid.AsSpan(0, 16).SequenceEqual(ByteArrayId)) return null;
        // The data length is the four bytes at offset 36, read in the machine's byte order by
        // BitConverter.
        var len = BitConverter.ToInt32(goid, 36);
        // The declared length must be non-negative and the data must end inside the blob. For
        // example, a 52-byte blob allows len up to 12.
        if (len < 0 || 40 + len > goid.Length) return null;
        var body = goid.AsSpan(40, len);
        /* vCal-Uid form: the UID is the embedded string itself, up to the first NUL. */
        if (body.Length > 12 && body[..8].SequenceEqual("vCal-Uid"u8))
        {
            // This skips the 8-byte marker and the four bytes after it, which is why the test
            // above needs more than 12 bytes.
            var rest = body[12..];
            var nul = rest.IndexOf((byte)0);
            // With no NUL the rest of the body is the UID. For example, the rest "abc\0xyz" gives
            // "abc".
            return Encoding.UTF8.GetString(nul < 0 ? rest : rest[..nul]);
        }
        /* Other forms: the whole blob in hex, with the instance-date bytes (16..19) zeroed. */
        var uid = goid.ToArray();
        // ToArray copied the blob, so the caller's array keeps its bytes. Zeroing 16..19 makes ids
        // that differ only there map to the same UID.
        uid[16] = uid[17] = uid[18] = uid[19] = 0;
        // This gives uppercase hex, two characters per byte. A 40-byte blob with len 0 gives 80
        // characters.
        return Convert.ToHexString(uid);
    }
}

/// <summary>
/// A MAPI recurrence blob with its recurrence type and clip range (UTC).
/// </summary>
public sealed record MapiRecurrenceBlob(
    byte[] Blob, int RecurrenceType, DateTime ClipStartUtc, DateTime ClipEndUtc);

/// <summary>MAPI's recurrence pattern, decoded: the recurrence rule, the deleted
/// occurrences and the exceptions. Removed occurrences are the deleted ones that no
/// exception replaces.</summary>
public sealed record MapiRecurrenceParsed(
    RecurrenceRule Rule,
    IReadOnlyList<DateTimeOffset> DeletedOccurrencesUtc,
    IReadOnlyList<MapiException>? Exceptions = null)
{
    /// <summary>
    /// Exceptions match deleted occurrences by UTC calendar date only, not by time. With no
    /// exception list, every deleted occurrence counts as removed.
    /// </summary>
    public IReadOnlyList<DateTimeOffset> RemovedOccurrencesUtc =>
        DeletedOccurrencesUtc.Where(d => Exceptions is null ||
            !Exceptions.Any(e => e.OriginalStartUtc.UtcDateTime.Date == d.UtcDateTime.Date)).ToList();
}
