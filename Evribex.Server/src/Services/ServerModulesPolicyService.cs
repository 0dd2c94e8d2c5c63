/*
 * Defines the deployment-wide set of module flags, the named presets that summarise it, and
 * per-tenant nullable overrides with the same fields. Preset names go through Normalize, which
 * maps any unknown text to "custom". FromPreset builds a flag set from a name, and DetectPreset
 * reads a name back from a flag set. When a field is added, Clone, DetectPreset, FromPreset, the
 * override type and IsEmpty all need the same field, because each lists the flags by hand.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using Evribex.Server;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>Named module presets for the deployment policy.</summary>
public static class ServerModulePresets
{
    /// <summary>
    /// These lowercase strings are compared exactly after Normalize lowercases and trims its input,
    /// so a value kept elsewhere must match one of them.
    /// </summary>
    public const string Full = "full";
    public const string MailAndPim = "mail_pim";
    public const string MailOnly = "mail_only";
    public const string Custom = "custom";

    /// <summary>
    /// Accepts null despite the non-nullable type. Null, empty text or any unrecognised name
    /// becomes Custom rather than failing; for example " Mail_Only " becomes "mail_only", and
    /// "basic" becomes "custom".
    /// </summary>
    public static string Normalize(string value)
    {
        var v = (value ?? string.Empty).Trim().ToLowerInvariant();
        return v is Full or MailAndPim or MailOnly or Custom ? v : Custom;
    }
}

/// <summary>
///     Global deployment-wide collaboration module toggles. Tenant overrides may only
///     restrict; Team Inbox still requires shared mailbox domains.
/// </summary>
public sealed class ServerModulesPolicyDto
{
    /// <summary>Master switch for the whole collaboration surface.</summary>
    public bool CollaborationEnabled { get; set; } = true;

    public bool Calendar { get; set; } = true;
    public bool Contacts { get; set; } = true;
    public bool Notes { get; set; } = true;
    public bool Tasks { get; set; } = true;

    /// <summary>SharedMailbox / Team Inbox.</summary>
    public bool TeamInbox { get; set; } = true;

    /// <summary>IM chat + 1:1 video conference.</summary>
    public bool ChatAndVideo { get; set; } = true;

    /// <summary>Named teams + channel rooms.</summary>
    public bool TeamsRooms { get; set; } = true;

    /// <summary>Public booking pages.</summary>
    public bool Booking { get; set; } = true;

    /// <summary>No-code forms.</summary>
    public bool Forms { get; set; } = true;

    /// <summary>Personal and team file storage library.</summary>
    public bool Files { get; set; } = true;

    /// <summary>WOPI collaborative office editing (file editor, not toolbox UI).</summary>
    public bool Wopi { get; set; } = true;

    /// <summary>Password + expiry protected secure share links.</summary>
    public bool SecureShare { get; set; } = true;

    /// <summary>Built-in AI assistant (Toolbox card + /aiassistant/* API).</summary>
    public bool AiAssistant { get; set; } = true;

    /// <summary>Hierarchical shared folders with retention, per-folder append ACLs and archive search.</summary>
    public bool ArchiveAndPublicFolders { get; set; } = true;

    /// <summary>
    /// Copies every flag into a new instance, so a caller can change the copy without changing the
    /// original.
    /// </summary>
    public ServerModulesPolicyDto Clone() =>
        new()
        {
            CollaborationEnabled = CollaborationEnabled,
            Calendar = Calendar,
            Contacts = Contacts,
            Notes = Notes,
            Tasks = Tasks,
            TeamInbox = TeamInbox,
            ChatAndVideo = ChatAndVideo,
            TeamsRooms = TeamsRooms,
            Booking = Booking,
            Forms = Forms,
            Files = Files,
            Wopi = Wopi,
            SecureShare = SecureShare,
            AiAssistant = AiAssistant,
            ArchiveAndPublicFolders = ArchiveAndPublicFolders
        };

    /// <summary>
    /// Checks run in order and the first match wins. All flags on gives Full. Only the four PIM
    /// flags on gives MailAndPim. Any other mix, such as Calendar alone, gives Custom.
    /// </summary>
    public string DetectPreset()
    {
        // Once the master switch is off, the individual flags are ignored, so any mix of them
        // reports MailOnly.
        if (!CollaborationEnabled)
            return ServerModulePresets.MailOnly;
        var caldav = Calendar && Contacts && Notes && Tasks;
        var anyExtended = TeamInbox || ChatAndVideo || TeamsRooms || Booking || Forms || Files || Wopi || SecureShare || AiAssistant || ArchiveAndPublicFolders;
        var extendedAll = TeamInbox && ChatAndVideo && TeamsRooms && Booking && Forms && Files && Wopi && SecureShare && AiAssistant && ArchiveAndPublicFolders;
        // With the master switch on, every module being off still reports MailOnly. The !caldav
        // term adds nothing here, because the four explicit negations already imply it.
        if (!caldav && !anyExtended && !Calendar && !Contacts && !Notes && !Tasks)
            return ServerModulePresets.MailOnly;
        if (caldav && extendedAll)
            return ServerModulePresets.Full;
        // Any extended module being on, even one, moves a full PIM set out of MailAndPim and into
        // Custom.
        if (caldav && !anyExtended)
            return ServerModulePresets.MailAndPim;
        return ServerModulePresets.Custom;
    }

    /// <summary>
    /// Full, Custom and unrecognised names all fall to the default branch, which turns every flag
    /// on. As a result, FromPreset("custom") followed by DetectPreset reports "full", while the
    /// other three presets round-trip to themselves.
    /// </summary>
    public static ServerModulesPolicyDto FromPreset(string preset) =>
        ServerModulePresets.Normalize(preset) switch
        {
            ServerModulePresets.MailOnly => new ServerModulesPolicyDto
            {
                CollaborationEnabled = false,
                Calendar = false,
                Contacts = false,
                Notes = false,
                Tasks = false,
                TeamInbox = false,
                ChatAndVideo = false,
                TeamsRooms = false,
                Booking = false,
                Forms = false,
                Files = false,
                Wopi = false,
                SecureShare = false,
                AiAssistant = false,
                ArchiveAndPublicFolders = false
            },
            ServerModulePresets.MailAndPim => new ServerModulesPolicyDto
            {
                CollaborationEnabled = true,
                Calendar = true,
                Contacts = true,
                Notes = true,
                Tasks = true,
                TeamInbox = false,
                ChatAndVideo = false,
                TeamsRooms = false,
                Booking = false,
                Forms = false,
                Files = false,
                Wopi = false,
                SecureShare = false,
                AiAssistant = false,
                ArchiveAndPublicFolders = false
            },
            _ => new ServerModulesPolicyDto()
        };
}

/// <summary>Per-tenant module overrides; null fields inherit the deployment policy.</summary>
public sealed class TenantModulesOverrideDto
{
    /// <summary>
    /// Each property shadows the ServerModulesPolicyDto flag of the same name.
    /// </summary>
    public bool? CollaborationEnabled { get; set; }
    public bool? Calendar { get; set; }
    public bool? Contacts { get; set; }
    public bool? Notes { get; set; }
    public bool? Tasks { get; set; }
    public bool? TeamInbox { get; set; }
    public bool? ChatAndVideo { get; set; }
    public bool? TeamsRooms { get; set; }
    public bool? Booking { get; set; }
    public bool? Forms { get; set; }
    public bool? Files { get; set; }
    public bool? Wopi { get; set; }
    public bool? SecureShare { get; set; }
    public bool? AiAssistant { get; set; }
    public bool? ArchiveAndPublicFolders { get; set; }

    /// <summary>
    /// True only when all fifteen fields are null. A field explicitly set to false or true makes
    /// the override non-empty, even when that value matches the deployment policy.
    /// </summary>
    public bool IsEmpty() =>
        CollaborationEnabled is null && Calendar is null && Contacts is null && Notes is null && Tasks is null
            && TeamInbox is null && ChatAndVideo is null && TeamsRooms is null && Booking is null && Forms is null
            && Files is null && Wopi is null && SecureShare is null && AiAssistant is null && ArchiveAndPublicFolders is null;
}
