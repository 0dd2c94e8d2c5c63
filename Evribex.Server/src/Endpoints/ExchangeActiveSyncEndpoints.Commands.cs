/*
 * Answers an ActiveSync Sync request for one user and device and keeps a per-device baseline
 * request in LastSyncRequestByDevice, keyed by the user id and the device cache key. The request
 * is handled by the other HandleSyncAsync overload. The sync keys from its response then overwrite
 * the SyncKey elements of the baseline that gets stored. A later empty body replays that baseline.
 */
using System.Xml.Linq;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.ActiveSync;

namespace Evribex.Server.Endpoints;

public static partial class ExchangeActiveSyncEndpoints
{
    /// <summary>
    /// Builds the &lt;c&gt;Sync&lt;/c&gt; response document. An empty request body replays the device's last cached request. The request is then cached again, with the sync keys from the response, as the device's new baseline.
    /// </summary>
    public static async Task<XDocument> HandleSyncAsync(Principal user, XDocument? reqXml, bool isEmptyRequestBody, string deviceCacheKey, int easVersion, IMailStore store, IBlobStore blobStore, IMailEventBus eventBus, CancellationToken ct)
    {
        XNamespace nsRoot = EasWbxmlCodec.NsAirSync;
        if (isEmptyRequestBody || reqXml!.Root == null)
        {
            // The user part of the key is the Guid in "N" format (32 hex digits, no hyphens). With
            // no usable cached request there is nothing to replay, so only a Status 13 reply goes
            // back.
            if (!LastSyncRequestByDevice.TryGetValue($"{user.Id:N}", deviceCacheKey, out var value) || value.Root == null)
            {
                return new XDocument(new XElement(nsRoot + "Sync", new XElement(nsRoot + "Status", "13")));
            }
            // Copying the cached document keeps the stored baseline unchanged while the request is
            // processed.
            reqXml = new XDocument(value);
        }
        XDocument resultXml = await HandleSyncAsync(user, reqXml, easVersion, store, blobStore, eventBus, ct);
        // Maps CollectionId to the new SyncKey from the response. For example, a Collection with
        // CollectionId "5" and SyncKey "12" gives {"5": "12"}. A missing CollectionId maps to the
        // empty string, and two collections whose ids match ignoring case make ToDictionary throw.
        Dictionary<string, string> dictionary = (from col in resultXml.Descendants(nsRoot + "Collection")
                                                 where col.Elements().FirstOrDefault((XElement e) => string.Equals(e.Name.LocalName, "SyncKey", StringComparison.OrdinalIgnoreCase))?.Value?.Trim() != null
                                                 select col)
                                                .ToDictionary(
                                                    (XElement c) => c.Elements().FirstOrDefault((XElement e) => e.Name.LocalName == "CollectionId")?.Value?.Trim() ?? string.Empty,
                                                    (XElement c) => c.Elements().FirstOrDefault((XElement e) => e.Name.LocalName == "SyncKey")?.Value.Trim() ?? string.Empty,
                                                    StringComparer.OrdinalIgnoreCase);
        // Both elements are matched by local name anywhere in the request, whatever their
        // namespace.
        bool shouldHydrate = reqXml.Descendants().Any((XElement e) => e.Name.LocalName == "Fetch")
                             && reqXml.Descendants().Any((XElement e) => e.Name.LocalName == "GetChanges" && e.Value.Trim() == "0");
        // A Status 4 response returns before any cache write, so the previous baseline stays.
        if (resultXml.Root?.Element(nsRoot + "Status")?.Value == "4")
        {
            return resultXml;
        }
        if (shouldHydrate)
        {
            // For a Fetch with GetChanges 0, the earlier baseline is kept and gets only the new
            // keys. Without a cached baseline, control falls through to the template path.
            if (LastSyncRequestByDevice.TryGetValue($"{user.Id:N}", deviceCacheKey, out var value2) && value2.Root != null)
            {
                XDocument hydratedBase = new(value2);
                foreach (XElement hydratedCol in hydratedBase.Descendants().Where((XElement e) => e.Name.LocalName == "Collection"))
                {
                    string hydratedCollectionId = hydratedCol.Elements().FirstOrDefault((XElement e) => e.Name.LocalName == "CollectionId")?.Value?.Trim() ?? string.Empty;
                    XElement? hydratedKey = hydratedCol.Elements().FirstOrDefault((XElement e) => e.Name.LocalName == "SyncKey");
                    // A collection absent from the response, or with an empty key, keeps its old
                    // SyncKey.
                    if (hydratedKey != null && dictionary.TryGetValue(hydratedCollectionId, out string? numberKey) && !string.IsNullOrEmpty(numberKey))
                    {
                        hydratedKey.Value = numberKey;
                    }
                }
                LastSyncRequestByDevice.Set($"{user.Id:N}", deviceCacheKey, hydratedBase);
                return resultXml;
            }
        }
        XDocument responseBaseline = EasSyncTemplate.Build(reqXml);
        // When no template is built, the device's entry is dropped, so a later empty request gets
        // Status 13.
        if (responseBaseline == null)
        {
            LastSyncRequestByDevice.Remove($"{user.Id:N}", deviceCacheKey);
        }
        else
        {
            foreach (XElement numberCol in responseBaseline.Descendants().Where((XElement e) => e.Name.LocalName == "Collection"))
            {
                string numberCollectionId = numberCol.Elements().FirstOrDefault((XElement e) => e.Name.LocalName == "CollectionId")?.Value?.Trim() ?? string.Empty;
                XElement? numberKey = numberCol.Elements().FirstOrDefault((XElement e) => e.Name.LocalName == "SyncKey");
                if (numberKey != null && dictionary.TryGetValue(numberCollectionId, out string? numberKeyValue) && !string.IsNullOrEmpty(numberKeyValue))
                {
                    numberKey.Value = numberKeyValue;
                }
            }
            LastSyncRequestByDevice.Set($"{user.Id:N}", deviceCacheKey, responseBaseline);
        }
        return resultXml;
    }
}
