using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Evribex.Protocols.Jmap;

namespace Evribex.Server.Jmap;

public sealed partial class JmapCalendarsExtension : JmapGroupwareBase, IJmapExtension
{
    /// <summary>
    /// Every link object of an event: first its own <c>links</c>, then the <c>links</c> of
    /// each entry in <c>recurrenceOverrides</c>.
    /// </summary>
    private static IEnumerable<JsonObject> AllLinks(JsonObject js)
    {
        // A missing or non-object links value yields nothing; null or non-object entries are
        // skipped.
        foreach (JsonObject link in (js["links"] as JsonObject ?? new JsonObject()).Select(kv => kv.Value).OfType<JsonObject>())
            yield return link;

        // Non-object overrides are skipped; each override's links follow the event's own.
        foreach (JsonObject overrideNode in (js["recurrenceOverrides"] as JsonObject ?? new JsonObject()).Select(kv => kv.Value).OfType<JsonObject>())
        {
            foreach (JsonObject link in (overrideNode["links"] as JsonObject ?? new JsonObject()).Select(kv => kv.Value).OfType<JsonObject>())
                yield return link;
        }
    }
}
