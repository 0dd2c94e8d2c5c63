namespace Evribex.Server.Services;

/// <summary>Definition eines Labels: Anzeige-Name (= Schluessel) und Farbe.</summary>
public sealed record MailLabelDef(string Name, string Color)
{
    /// <summary>Zulaessige Label-Farben (feste Klassen im UI; Tailwind kann keine
    /// dynamischen Klassennamen).</summary>
    public static readonly string[] Colors =
        [ "rose", "amber", "indigo", "purple", "emerald", "cyan", "slate", "brand" ];

    /// <summary>Vorgabe fuer neue Postfaecher.</summary>
    public static readonly IReadOnlyList<MailLabelDef> Defaults =
    [
        new("Wichtig",        "rose"),
        new("Rechnung",       "amber"),
        new("Vertrag",        "indigo"),
        new("Gericht/Beweis", "purple"),
        new("Projekt",        "emerald"),
        new("Steuer/Archiv",  "cyan"),
        new("Privat",         "slate"),
    ];
}
