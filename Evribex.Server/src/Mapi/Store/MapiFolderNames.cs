/*
 * Maps each special folder to the display name shown for it and to the key that system folders
 * carry. The mail, calendar, contact, task and note folders and the IPM subtree switch names on
 * the german flag. The other folders keep one fixed name either way, and any value with no arm
 * falls back to its enum name.
 */
namespace Evribex.Server.Mapi.Store;

/// <summary>
/// Well-known folder display names, in English or German.
/// </summary>
public static class MapiFolderNames
{
    /// <summary>
    /// Root gets an empty name. Inbox with german set gives Posteingang, while Views gives Views
    /// under either flag.
    /// </summary>
    public static string For(MapiSpecialFolder f, bool german) => f switch
    {
        MapiSpecialFolder.Root => string.Empty,
        MapiSpecialFolder.DeferredAction => "Deferred Action",
        MapiSpecialFolder.SpoolerQueue => "Spooler Queue",
        MapiSpecialFolder.IpmSubtree => german ? "Oberste Ebene des Informationsspeichers" : "Top of Information Store",
        MapiSpecialFolder.Inbox => german ? "Posteingang" : "Inbox",
        MapiSpecialFolder.Outbox => german ? "Postausgang" : "Outbox",
        MapiSpecialFolder.SentItems => german ? "Gesendete Elemente" : "Sent Items",
        MapiSpecialFolder.DeletedItems => german ? "Gelöschte Elemente" : "Deleted Items",
        MapiSpecialFolder.Drafts => german ? "Entwürfe" : "Drafts",
        MapiSpecialFolder.Junk => german ? "Junk-E-Mail" : "Junk Email",
        MapiSpecialFolder.Archive => german ? "Archiv" : "Archive",
        MapiSpecialFolder.Calendar => german ? "Kalender" : "Calendar",
        MapiSpecialFolder.Contacts => german ? "Kontakte" : "Contacts",
        MapiSpecialFolder.Tasks => german ? "Aufgaben" : "Tasks",
        MapiSpecialFolder.Notes => german ? "Notizen" : "Notes",
        MapiSpecialFolder.CommonViews => "Common Views",
        MapiSpecialFolder.Schedule => "Schedule",
        MapiSpecialFolder.Finder => "Finder",
        MapiSpecialFolder.Views => "Views",
        MapiSpecialFolder.Shortcuts => "Shortcuts",
        MapiSpecialFolder.NonIpmSubtree => "NON_IPM_SUBTREE",
        MapiSpecialFolder.EFormsRegistry => "EFORMS REGISTRY",
        _ => f.ToString(),
    };

    /// <summary>
    /// The enum name is lower-cased with the invariant culture, so the key does not depend on
    /// server locale; SentItems gives sp:sentitems.
    /// </summary>
    public static string SpecialKey(MapiSpecialFolder f) => "sp:" + f.ToString().ToLowerInvariant();
}
