/*
 * Bundles the stores, submit service and event bus a MAPI endpoint uses into one object handed
 * down from the pipeline. Seven properties are fixed at construction, and of those only
 * PublicFolders and ShareAccess may be null. The remaining services are looked up from an optional
 * service provider on every read, so callers must handle null for each of them.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Server.Localization;
using Evribex.Server.Mapi.Emsmdb;
using Evribex.Server.Mapi.Store;
using Evribex.Server.Services;

namespace Evribex.Server.Mapi;

/// <summary>Everything a MAPI endpoint needs, passed down from the pipeline (no DI in handlers).</summary>
public sealed class MapiServices(
    IMailStore mail,
    IMapiStore mapi,
    IBlobStore blobs,
    MapiSubmitService submit,
    IMailEventBus events,
    IShareAccessResolver? shareAccess = null,
    PublicFolderService? publicFolders = null,
    IServiceProvider? services = null)
{
    /// <summary>
    /// When no provider is passed, every lookup property below returns null.
    /// </summary>
    private readonly IServiceProvider? _services = services;

    public PublicFolderService? PublicFolders { get; } = publicFolders;
    public IShareAccessResolver? ShareAccess { get; } = shareAccess;
    public IMailEventBus Events { get; } = events;
    public IMailStore Mail { get; } = mail;
    public IMapiStore Mapi { get; } = mapi;
    public IBlobStore Blobs { get; } = blobs;
    public MapiSubmitService Submit { get; } = submit;

    /// <summary>
    /// Resolved anew on each access and never cached; yields null if the provider is absent or has
    /// no such service registered.
    /// </summary>
    public SharingService? Sharing
        => _services?.GetService(typeof(SharingService)) as SharingService;

    public LocalMailDeliveryAndComposeService? Rules
        => _services?.GetService(typeof(LocalMailDeliveryAndComposeService)) as LocalMailDeliveryAndComposeService;

    public OnlineArchiveService? Archive
        => _services?.GetService(typeof(OnlineArchiveService)) as OnlineArchiveService;

    public UserLanguageService? Languages
        => _services?.GetService(typeof(UserLanguageService)) as UserLanguageService;

    public MapiOutboundQueue? Outbound
        => _services?.GetService(typeof(MapiOutboundQueue)) as MapiOutboundQueue;

    public MapiSessionRegistry? Sessions
        => _services?.GetService(typeof(MapiSessionRegistry)) as MapiSessionRegistry;
}
