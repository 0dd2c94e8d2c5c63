/*
 * Builds the integration API's OpenAPI 3.1.0 document and returns it as indented JSON text. It
 * draws on three static tables: the Ops route catalog with its P parameter records, the schema map
 * from Schemas (written in Obj's shorthand), and the Examples dictionary plus two raw SSE samples.
 * Build groups Ops by path and turns each entry into an operation. SuccessResponse supplies each
 * operation's success answer and ErrorResponse its error answers, and both point into the schemas
 * through Ref. Each call makes a new tree, and the P fields must be initialised before Ops.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// OpenAPI 3.1.0 description of the integration API, built from one catalog of routes,
/// parameters, examples and the webhook catalog. The document is built as JsonObject trees.
/// </summary>
public static class PublicApiV1OpenApi
{
    /// <summary>
    /// Builds the whole document on every call, with no caching; examples are parsed again each
    /// time. baseUrl goes into servers unchanged and is concatenated with "/api/v1/oauth/token" for
    /// the token URL. A trailing slash would therefore produce a double slash there.
    /// </summary>
    public static string Build(string baseUrl)
    {
        // Maps each distinct path string to its path item. JsonObject keeps its keys in insertion
        // order and serialises them in that order, so the paths in the output follow the groups
        // below. For example, "/api/v1/me" comes first because it is the first catalog entry.
        // "/api/v1/calendar/events" appears once, although the catalog lists a get and a post for
        // it.
        var paths = new JsonObject();
        // GroupBy keeps the order in which paths first appear in Ops, and entries for one path
        // need not be next to each other. Within a path, the method keys follow catalog order.
        foreach (var group in Ops.GroupBy(o => o.Path))
        {
            // One path item per group, keyed by HTTP method. OpenAPI recognises operation keys
            // only as lowercase method names such as get, put, post and delete. The key is taken
            // from op.Method as it stands, which is why every catalog entry writes its method in
            // lowercase.
            var pathItem = new JsonObject();
            // The entries of one group arrive in catalog order, and each becomes one method key of
            // the same path item. For example, "/api/v1/calendar/events/{hrefName}" receives get,
            // put and delete in that order.
            foreach (var op in group)
            {
                // Each operation carries exactly one tag, the catalog Tag. The top-level tags list
                // is derived from the same Ops array, so every tag used here also has an entry
                // there. The operationId depends only on Method and Path, so editing a Summary or
                // moving an entry to another Tag leaves the id unchanged.
                var operation = new JsonObject {
                    ["tags"] = new JsonArray(op.Tag),
                    ["summary"] = op.Summary,
                    ["operationId"] = OperationId(op),
                };
                // The scope is shown as text only; the security requirement stays the
                // document-level ApiKey/OAuth2 one.
                if (op.Scope is not null)
                    operation["description"] = $"Required scope: `{op.Scope}`.";

                // Filled anew for each operation: first the catalog parameters in their listed
                // order, then the act-as header reference if it applies. When the header is
                // present, it is therefore always the last entry.
                var parameters = new JsonArray();
                // OpenAPI identifies a parameter by name together with location. The path batchId
                // (BatchIdP) and the query batchId (BatchQ) can therefore coexist, but one Params
                // array must not list the same name and location twice. A null entry in Params
                // would throw here when its fields are read.
                foreach (var p in op.Params)
                {
                    // The type is copied from P.Type without the shorthand that Obj understands. A
                    // timestamp parameter is therefore declared as Type "string" with Format
                    // "date-time". Writing "date-time" as the Type would put that word verbatim
                    // into the JSON Schema type.
                    var schema = new JsonObject { ["type"] = p.Type };
                    // For example, SendIdP gives { "type": "string", "format": "uuid" }, while
                    // Cursor, which has no Format, gives only { "type": "string" }.
                    if (p.Format is not null) schema["format"] = p.Format;
                    // OpenAPI demands required: true for every path parameter, so In "path" forces
                    // the flag even if a record omits Required: true. Query and header parameters
                    // keep their own flag, and every such entry in Ops leaves it false. The
                    // description is always written. As a worked case, Limit renders as name
                    // "limit", in "query", required false.
                    parameters.Add(new JsonObject {
                        ["name"] = p.Name, ["in"] = p.In, ["required"] = p.Required || p.In == "path",
                        ["description"] = p.Description, ["schema"] = schema,
                    });
                }
                // Only scoped operations get the act-as header, so a meta route with ActAs true
                // still gets none. The $ref target must match the "ActAs" key under
                // components.parameters further down.
                if (op.ActAs && op.Scope is not null)
                    parameters.Add(new JsonObject { ["$ref"] = "#/components/parameters/ActAs" });
                // An empty parameters array is left out of the operation.
                if (parameters.Count > 0) operation["parameters"] = parameters;

                // Entries without a Body get no requestBody key at all. An action route such as
                // post /api/v1/sends/{sendId}/cancel is therefore described with its path
                // parameter only.
                if (op.Body is not null)
                {
                    // The OAuth 2.0 token endpoint takes form-encoded bodies. The choice is made
                    // by schema name, so any other form-posted body would need its own case here.
                    var media = op.Body == "OAuthTokenRequest" ? "application/x-www-form-urlencoded" : "application/json";
                    // The body schema is referenced, not inlined, so Body must equal a key in the
                    // Schemas() result. For example, Body "SendRequest" yields $ref
                    // "#/components/schemas/SendRequest" and also finds the SendRequest entry in
                    // Examples. JsonNode.Parse runs on every Build, so a malformed example string
                    // makes Build throw JsonException.
                    var schemaNode = new JsonObject { ["schema"] = Ref(op.Body) };
                    // Request-body examples are looked up by schema name, and response examples by
                    // "method path". Both live in the same dictionary, so the two kinds of key
                    // must never coincide.
                    if (Examples.TryGetValue(op.Body, out var bodyExample))
                        schemaNode["example"] = JsonNode.Parse(bodyExample);
                    // Every body that is described is marked required, and its content map holds
                    // the single media type chosen above. The form-encoded token request and the
                    // JSON bodies therefore share one shape and differ only in that media-type
                    // key.
                    operation["requestBody"] = new JsonObject {
                        ["required"] = true,
                        ["content"] = new JsonObject { [media] = schemaNode },
                    };
                }

                // SuccessResponse builds new objects on each call, so the example set below
                // belongs to this operation alone.
                var response200 = SuccessResponse(op.Response);
                // Every SuccessResponse branch has exactly one media type, so the first entry is
                // where the example goes. A kind with several media types would get an example
                // only on its first one.
                if (response200["content"] is JsonObject content
                    && content.FirstOrDefault().Value is JsonObject mediaObject)
                {
                    // Stream examples are raw SSE text stored as a JSON string, not parsed JSON.
                    // Widget routes get the reduced event without addresses, to match what the
                    // widget stream carries.
                    if (op.Response == "EventStream")
                        mediaObject["example"] = op.Security == "WidgetToken" ? WidgetStreamExample : StreamExample;
                    else if (Examples.TryGetValue($"{op.Method} {op.Path}", out var responseExample))
                        mediaObject["example"] = JsonNode.Parse(responseExample);
                }

                // The success answer is stored under the operation's own Status, so 201 and 202
                // operations have no "200" entry, despite the variable name. Invariant culture
                // keeps the key as plain digits such as "201".
                var responses = new JsonObject { [op.Status.ToString(CultureInfo.InvariantCulture)] = response200 };
                // Error answers are described only for scoped operations. Widget routes get their
                // own set below, and unscoped meta routes get none.
                if (op.Scope is not null)
                {
                    // This is an exact path match, so /api/v1/send/batch gets the generic 400 text
                    // and neither the 409 nor the 429 from the send branch below.
                    if (op.Path == "/api/v1/send")
                        responses["400"] = ErrorResponse("Invalid input (INVALID_FROM, INVALID_FROM_NAME, INVALID_REPLY_TO, INVALID_ATTACHMENT) or missing X-Evribex-Act-As (ACT_AS_REQUIRED)");
                    else
                        responses["400"] = ErrorResponse("Invalid input or missing X-Evribex-Act-As (ACT_AS_REQUIRED)");
                    // Each ErrorResponse call returns a new object. A JsonNode can have only one
                    // parent, so placing one error object under a second operation would throw
                    // InvalidOperationException. This 401 text covers both document-level schemes,
                    // because scoped operations do not override security.
                    responses["401"] = ErrorResponse("Missing or invalid API key / access token");
                    // The scope behind INSUFFICIENT_SCOPE is the one named in this operation's
                    // description above. The act-as wording is the same for every scoped
                    // operation, including entries with ActAs false that list no act-as header.
                    responses["403"] = ErrorResponse("Scope missing (INSUFFICIENT_SCOPE) or act-as not allowed");
                    // A 404 is listed for every scoped route, whether or not its path holds a
                    // parameter; post /api/v1/send, for example, also gets it. The USER_NOT_FOUND
                    // case named in the text ties it to the act-as lookup as well as to missing
                    // resources.
                    responses["404"] = ErrorResponse("Not found, or the act-as user is not in the key's tenant (USER_NOT_FOUND)");
                    // This is the same exact comparison as in the 400 branch, so the send route
                    // gets its specific 400 text together with its 409 and 429. Renaming that path
                    // in the catalog means changing both string literals.
                    if (op.Path == "/api/v1/send")
                    {
                        // The conflict belongs to the idempotencyKey field of SendRequest, whose
                        // description says a repeated key within 24 h returns the first answer. A
                        // repeated key with different parameters is documented here as 409.
                        responses["409"] = ErrorResponse("IDEMPOTENCY_CONFLICT: this Idempotency-Key was already used with different request parameters");
                        // The send route's 429 names both outbound limits and transactional
                        // quotas. The redirect branch below uses the same OUTBOUND_LIMIT code but
                        // a shorter text without quotas.
                        responses["429"] = ErrorResponse("OUTBOUND_LIMIT: the sender's outbound limits or transactional quotas are used up");
                    }
                    else if (op.Path.Contains("/redirect", StringComparison.Ordinal))
                    {
                        // Contains matches "/redirect" anywhere in the path. In the catalog this
                        // is only the recipient redirect route, but any new path containing that
                        // text would also get these 409 and 429 answers.
                        responses["409"] = ErrorResponse("ALREADY_DELIVERED, ALREADY_CANCELLED, REDIRECT_NOT_POSSIBLE, REDIRECT_LIMIT, ADDRESS_SUPPRESSED, IN_FLIGHT or MESSAGE_GONE");
                        // Redirects count against the outbound limits, as the RedirectRequest
                        // schema description says. That is why this route gets a 429 next to the
                        // redirect-specific 409 codes.
                        responses["429"] = ErrorResponse("OUTBOUND_LIMIT: the sender's outbound limits are used up");
                    }
                }
                else if (op.Security == "WidgetToken")
                {
                    // Widget operations have Scope null, so no scope description was written
                    // before this one.
                    operation["description"] = "Authentication: the widget token only (no API key). Browsers from other origins need the origin in the token.";
                    // Security at operation level replaces the document-level ApiKey/OAuth2
                    // alternatives, so these routes are described as accepting only the widget
                    // token.
                    operation["security"] = new JsonArray(new JsonObject { ["WidgetToken"] = new JsonArray() });
                    // The three machine codes match the three token failures: missing or invalid,
                    // expired, and revoked key. The token may come from the token query parameter
                    // (WidgetTokenQ) or from an Authorization bearer header, as the WidgetToken
                    // security scheme describes.
                    responses["401"] = ErrorResponse("Token missing or invalid (INVALID_WIDGET_TOKEN), expired (WIDGET_TOKEN_EXPIRED) or its key revoked (WIDGET_TOKEN_REVOKED)");
                    // The origin check is tied to the origins list in DeliveryWidgetTokenRequest
                    // and DeliveryWidgetToken. Because this refusal carries no CORS headers, a
                    // browser script on a foreign origin cannot read the error body and sees only
                    // a failed request.
                    responses["403"] = ErrorResponse("The Origin header is not one of the token's origins (ORIGIN_NOT_ALLOWED); no CORS headers");
                    // Widget routes have no act-as header and no scope, so their 404 refers only
                    // to the send or batch being gone from storage, unlike the act-as wording of
                    // the scoped 404.
                    responses["404"] = ErrorResponse("The send or batch is no longer stored (retention)");
                    // Two limits share this status under different codes: RATE_LIMITED per token,
                    // with a Retry-After header, and TOO_MANY_STREAMS for open SSE connections.
                    // The second applies to the widget stream route, which holds its connection
                    // open.
                    responses["429"] = ErrorResponse("Rate limit per token (RATE_LIMITED, Retry-After) or too many open streams (TOO_MANY_STREAMS)");
                }
                else
                {
                    // In OpenAPI, an empty security array on an operation removes the
                    // document-level requirement. Every operation with Scope null and no Security
                    // value is therefore described as callable without credentials, and it gets no
                    // error answers.
                    operation["security"] = new JsonArray();   // meta endpoints
                }
                // The responses object is attached after all three branches have run, so every
                // status they added is included. In the output it comes after description and
                // security, which affects only the textual order.
                operation["responses"] = responses;
                // The lowercase catalog method becomes the path-item key. If two catalog entries
                // share both path and method, the later one replaces the earlier.
                pathItem[op.Method] = operation;
            }
            // group.Key is the Path shared by the group. GroupBy yields each key once, so no path
            // item is overwritten here. For example, "/api/v1/templates/{idOrSlug}" receives get,
            // put and delete under one key.
            paths[group.Key] = pathItem;
        }

        // The scope map for the clientCredentials flow, keyed by scope Name with the English
        // description as value. The JsonObject indexer replaces an existing key, so a Name listed
        // twice keeps the later description. If no scope is Available, the map stays empty and is
        // written as scopes: {}.
        var scopes = new JsonObject();
        // Only scopes marked Available are offered in the OAuth2 clientCredentials scope map.
        foreach (var s in ApiScopes.Catalog.Where(sc => sc.Available))
            scopes[s.Name] = s.DescriptionEn;

        // The two entries in the top-level security array are alternatives: either an ApiKey
        // bearer or an OAuth2 token satisfies it. Tags are listed in first-appearance order from
        // Ops, because Distinct keeps the first occurrence.
        var document = new JsonObject {
            ["openapi"] = "3.1.0",
            ["info"] = new JsonObject {
                ["title"] = "evribex Integration API",
                ["version"] = "1.0",
                ["x-evribex-server-version"] = SystemUpdateService.CurrentVersion,
                ["description"] = "Calendar, rooms, booking pages, contacts, directory, sharing and webhooks for integrations. "
                    + "Authenticate with an integration API key (Authorization: Bearer smk_...) or an OAuth 2.0 client-credentials token. "
                    + "A user key acts for its user; a tenant key names the user in X-Evribex-Act-As. JSON camelCase, times ISO-8601 UTC, time zones IANA. "
                    + "Lists: { ok, data, pagination { limit, total, hasMore, nextCursor } }; errors: { ok: false, error, message }. "
                    + "Webhooks: POST JSON { id, type, createdAtUtc, tenantId, data } with X-Evribex-Signature: v1=hex(HMAC-SHA256(secret, X-Evribex-Timestamp + '.' + body)); "
                    + "retries after 30 s, 2 min, 10 min, 1 h and 6 h. "
                    + "Delivery Insight (scope delivery.read): every send gets a sendId, a recipientId per recipient, a batchId, tags and metadata; "
                    + "status API, batch summary, event history (30 days), SSE stream (resume with Last-Event-ID within 72 h) and delivery webhooks "
                    + "(optionally batched as a JSON array). "
                    + "A user key sees the mails of its account, a tenant key only what it sent itself. "
                    + "With delivery.write the app stops, retries, reschedules and redirects its own mails (each action is audited). "
                    + "Bounces are classified (mailbox_unknown, mailbox_full, spam_rejected, policy, dns_failure, tls_required, temporary) from the SMTP reply and from inbound DSNs (RFC 3464) "
                    + "or bounce mails, matched by the original Message-ID; hard bounces, complaints and unsubscribes go onto the app's own suppression list. "
                    + "Status widget: POST /api/v1/delivery/widget-token gives a read-only token (max. 24 h) for one send or batch; "
                    + "embed <evribex-delivery-status token=...> from /shared/delivery-widget.js. "
                    + "S/MIME and PGP (scopes crypto.read, crypto.manage) are reserved for a later version.",
            },
            ["servers"] = new JsonArray(new JsonObject { ["url"] = baseUrl }),
            ["security"] = new JsonArray(new JsonObject { ["ApiKey"] = new JsonArray() }, new JsonObject { ["OAuth2"] = new JsonArray() }),
            ["tags"] = new JsonArray(Ops.Select(o => o.Tag).Distinct().Select(t => (JsonNode)new JsonObject { ["name"] = t }).ToArray()),
            ["paths"] = paths,
            ["components"] = new JsonObject {
                ["securitySchemes"] = new JsonObject {
                    ["ApiKey"] = new JsonObject { ["type"] = "http", ["scheme"] = "bearer", ["bearerFormat"] = "smk_<keyId>_<secret>",
                        ["description"] = "Integration key from Admin > API & Integrations. X-Api-Key works too." },
                    ["WidgetToken"] = new JsonObject { ["type"] = "apiKey", ["in"] = "query", ["name"] = "token",
                        ["description"] = "Status-widget token nxwt_... from POST /api/v1/delivery/widget-token (also as Authorization: Bearer nxwt_...)." },
                    ["OAuth2"] = new JsonObject {
                        ["type"] = "oauth2",
                        ["flows"] = new JsonObject {
                            ["clientCredentials"] = new JsonObject {
                                ["tokenUrl"] = baseUrl + "/api/v1/oauth/token", ["scopes"] = scopes } }
                    },
                },
                ["parameters"] = new JsonObject {
                    ["ActAs"] = new JsonObject {
                        ["name"] = "X-Evribex-Act-As", ["in"] = "header", ["required"] = false,
                        ["description"] = "Tenant integration keys: address of the user the call acts for (required for user data). User keys: optional, must be the key's user.",
                        ["schema"] = new JsonObject { ["type"] = "string", ["format"] = "email" },
                    },
                },
                ["schemas"] = Schemas(),
            },
        };
        return document.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// The result depends only on Method and Path; Tag, Summary and the names inside braces play no
    /// part. Worked example: "delete /api/v1/suppressions/{address}" loses the prefix and keeps
    /// "suppressions" and "{address}". It drops the parameter, capitalises the rest to
    /// "Suppressions" and adds "ById" because the path ends in '}', giving
    /// "deleteSuppressionsById". "get /api/v1/templates/layouts" gives "getTemplatesLayouts",
    /// distinct from "getTemplatesById".
    /// </summary>
    private static string OperationId(Op op)
    {
        // The prefix is removed, the rest is split on '/', '-' and '.', path parameters are
        // dropped and each segment is capitalised. For example, "post
        // /api/v1/delivery/widget-token" gives "postDeliveryWidgetToken", and
        // "/api/v1/sends/{sendId}/recipients/{recipientId}/cancel" gives
        // "postSendsRecipientsCancel".
        var segments = op.Path.Replace("/api/v1/", string.Empty, StringComparison.Ordinal).Split('/', '-', '.')
            .Where(s => s.Length > 0 && !s.StartsWith('{'))
            .Select(s => char.ToUpperInvariant(s[0]) + s[1..]);
        // "ById" is added only when the path ends in a parameter, so "get
        // /api/v1/calendar/events/{hrefName}" becomes "getCalendarEventsById". Parameter segments
        // in the middle leave no trace. OpenAPI requires operationIds to be unique, so two routes
        // that differ only in a middle parameter name would get the same id.
        var suffix = op.Path.EndsWith('}') ? "ById" : string.Empty;
        // The method is kept exactly as written in the catalog (lowercase), so ids read
        // "getSends", "postSend", "postSendBatch".
        return op.Method + string.Concat(segments) + suffix;
    }

    /// <summary>
    /// No check is made that the schema exists, so every Body, Response and "#Name" type must be a
    /// key returned by Schemas().
    /// </summary>
    private static JsonObject Ref(string name) => new() { ["$ref"] = "#/components/schemas/" + name };

    /// <summary>
    /// Maps a response kind to its 200-style answer. The named kinds either have a non-JSON media
    /// type (Ics, Binary, EventStream) or refer to a schema that already carries its own top level
    /// (Ok, Page, EventPage, SendResult, OAuthToken). Any other kind is taken as a schema name and
    /// wrapped in { ok, data }; for example, "SaveResult" becomes data: $ref SaveResult.
    /// </summary>
    private static JsonObject SuccessResponse(string kind) => kind switch
    {
        "Ics" => new JsonObject {
            ["description"] = "iCalendar",
            ["content"] = new JsonObject { ["text/calendar"] = new JsonObject { ["schema"] = new JsonObject { ["type"] = "string" } } } },
        "Binary" => new JsonObject {
            ["description"] = "Image",
            ["content"] = new JsonObject { ["image/*"] = new JsonObject { ["schema"] = new JsonObject { ["type"] = "string", ["format"] = "binary" } } } },
        "OAuthToken" => new JsonObject {
            ["description"] = "Access token",
            ["content"] = new JsonObject { ["application/json"] = new JsonObject { ["schema"] = Ref("OAuthToken") } } },
        "Page" => new JsonObject {
            ["description"] = "Page of results",
            ["content"] = new JsonObject { ["application/json"] = new JsonObject { ["schema"] = Ref("Page") } } },
        "EventPage" => new JsonObject {
            ["description"] = "Page of delivery events",
            ["content"] = new JsonObject { ["application/json"] = new JsonObject { ["schema"] = Ref("EventPage") } } },
        "SendResult" => new JsonObject {
            ["description"] = "Accepted",
            ["content"] = new JsonObject { ["application/json"] = new JsonObject { ["schema"] = Ref("SendResult") } } },
        "EventStream" => new JsonObject {
            ["description"] = "Server-Sent Events: id = seq, event = delivery.*, data = DeliveryEvent as JSON; a comment line every 5 s keeps the connection open",
            ["content"] = new JsonObject { ["text/event-stream"] = new JsonObject { ["schema"] = new JsonObject { ["type"] = "string" } } } },
        "Ok" => new JsonObject {
            ["description"] = "Success",
            ["content"] = new JsonObject { ["application/json"] = new JsonObject { ["schema"] = Ref("Ok") } } },
        _ => new JsonObject {
            ["description"] = "Success",
            ["content"] = new JsonObject {
                ["application/json"] = new JsonObject {
                    ["schema"] = new JsonObject {
                        ["type"] = "object",
                        ["properties"] = new JsonObject {
                            ["ok"] = new JsonObject { ["type"] = "boolean" },
                            ["data"] = Ref(kind),
                        },
                    },
                },
            } },
    };

    /// <summary>
    /// Every error status shares the Error schema. The machine codes appear only in the description
    /// text, not in the schema.
    /// </summary>
    private static JsonObject ErrorResponse(string description) => new()
    {
        ["description"] = description,
        ["content"] = new JsonObject { ["application/json"] = new JsonObject { ["schema"] = Ref("Error") } },
    };

    /// <summary>
    /// Builds an object schema from (name, type, description) triples. The type notation is:
    /// "date-time", "string[]", "int[]", "object[]", "string|string[]" (oneOf), "#Name" (reference)
    /// and "#Name[]" (array of references). Each call creates new nodes, so the result can be
    /// attached once without conflict.
    /// </summary>
    private static JsonObject Obj(params (string Name, string Type, string Description)[] props)
    {
        // JsonObject keeps insertion order, so the properties appear in the order of the triples
        // passed in. Error, for example, lists ok, error and message in that order.
        var properties = new JsonObject();
        // Each triple is deconstructed by position as name, type and description. A call with no
        // triples yields { "type": "object", "properties": {} }.
        foreach (var (name, type, description) in props)
        {
            // The "#Name[]" arm must stay before the "#Name" arm because both start with '#'. In
            // the other order, "#Attendee[]" would become a reference to a schema called
            // "Attendee[]". type[1..^2] strips the '#' and the "[]", so "#Attendee[]" gives an
            // array whose items are $ref "#/components/schemas/Attendee". Any type not matched
            // here is copied as the JSON Schema type, for example "integer", "boolean" or
            // "number".
            JsonObject node = type switch
            {
                "date-time" => new JsonObject { ["type"] = "string", ["format"] = "date-time" },
                "string[]" => new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
                "string|string[]" => new JsonObject { ["oneOf"] = new JsonArray(
                    new JsonObject { ["type"] = "string" },
                    new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } }) },
                "int[]" => new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "integer" } },
                "object[]" => new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "object" } },
                _ when type.StartsWith('#') && type.EndsWith("[]", StringComparison.Ordinal)
                    => new JsonObject { ["type"] = "array", ["items"] = Ref(type[1..^2]) },
                _ when type.StartsWith('#') => Ref(type[1..]),
                _ => new JsonObject { ["type"] = type },
            };
            // The description is set even when it is empty, and it also sits next to $ref nodes.
            // OpenAPI 3.1 uses JSON Schema 2020-12, which keeps keywords beside $ref. Under the
            // 3.0 rules such siblings would be ignored.
            node["description"] = description;
            // The indexer assignment replaces an earlier node under the same name instead of
            // throwing, unlike JsonObject.Add, which throws on a duplicate key. A name passed
            // twice therefore keeps its later triple.
            properties[name] = node;
        }
        // Obj never writes a required list. A schema that needs one adds it afterwards, as
        // CalendarEventInput does.
        return new JsonObject { ["type"] = "object", ["properties"] = properties };
    }

    /// <summary>
    /// Builds the components.schemas map as a new tree on each call, with keys in the order written
    /// below. Every name used by Ref must be one of these keys, whether it comes from an Op's Body
    /// or Response or from a '#Name' type in Obj. For example, SendResult refers to
    /// SendResultRecipient, which is defined further down in the same map.
    /// </summary>
    private static JsonObject Schemas()
    {
        // Kept in a local so that the required list can be added after Obj returns. The same
        // schema serves as Body for both the post and the put event routes. Its '#Recurrence' and
        // '#Attendee[]' types become a $ref and an array of $ref items.
        var calendarEventInput = Obj(
            ("title", "string", "Required."), ("startUtc", "date-time", "Start (UTC)."),
            ("endUtc", "date-time", "End (UTC); for all-day events the exclusive end day."),
            ("allDay", "boolean", "All-day event."), ("timeZone", "string", "IANA zone the event is anchored in (series, display), e.g. Europe/Berlin."),
            ("location", "string", "Place."), ("description", "string", "Notes."), ("url", "string", "Link."),
            ("showAs", "string", "free, tentative, busy, oof, workingElsewhere."), ("isPrivate", "boolean", "Hide details from people with free/busy rights."),
            ("categories", "string[]", "Categories."), ("reminderMinutes", "integer", "Alarm before start; -1 removes."), ("travelMinutes", "integer", "Travel time; 0 removes."),
            ("recurrence", "#Recurrence", "Series rule; freq none ends a series."),
            ("attendees", "#Attendee[]", "People, rooms and equipment (rooms accept or decline by their rules)."),
            ("sendInvitations", "boolean", "Send iMIP invitations / updates."), ("teamsMeeting", "boolean", "Create a Microsoft Teams meeting (user must be connected)."),
            ("scope", "string", "series (default), occurrence or following (with recurrenceId)."), ("recurrenceId", "date-time", "Occurrence to change."),
            ("calendarId", "string", "Target calendar (ownerId:slug) with write rights; default own."), ("language", "string", "de or en for mails."));
        // Only CalendarEventInput declares required properties. Every other schema leaves all
        // fields optional.
        calendarEventInput["required"] = new JsonArray("title", "startUtc", "endUtc");

        // Contact is contactInput.DeepClone(), not contactInput itself. The same JsonObject cannot
        // sit under both the ContactInput and Contact keys, because that would be a second parent.
        // The clone also keeps a later change to one schema out of the other.
        var contactInput = Obj(
            ("uid", "string", "Stable id (create only)."), ("fullName", "string", "Display name; built from the parts when empty."),
            ("prefix", "string", ""), ("givenName", "string", ""), ("middleName", "string", ""), ("familyName", "string", ""), ("suffix", "string", ""),
            ("nickname", "string", ""), ("organization", "string", ""), ("department", "string", ""), ("title", "string", ""),
            ("emails", "#TypedValue[]", "type: work, home, other."), ("phones", "#TypedValue[]", "type: cell, work, home, fax, other."),
            ("addresses", "#Address[]", "Postal addresses."), ("urls", "#TypedValue[]", "Web sites."),
            ("birthday", "string", "yyyy-MM-dd or --MM-dd."), ("anniversary", "string", "yyyy-MM-dd or --MM-dd."),
            ("categories", "string[]", "Groups."), ("notes", "string", "Notes."), ("photo", "string", "data:image/jpeg;base64,... (max 512 KB); empty string removes."));

        // Some descriptions are built from WebhookService.EventCatalog, DeliveryStates.All and
        // BounceClasses.All on each call, so they follow those lists without editing this file.
        return new JsonObject
        {
            ["Error"] = Obj(("ok", "boolean", "Always false."), ("error", "string", "Machine code, e.g. INSUFFICIENT_SCOPE."), ("message", "string", "Human readable text.")),
            ["Ok"] = Obj(("ok", "boolean", "true"), ("data", "object", "Result.")),
            ["Page"] = Obj(("ok", "boolean", "true"), ("data", "object[]", "Entries."), ("pagination", "#Pagination", "Paging.")),
            ["Pagination"] = Obj(("limit", "integer", ""), ("total", "integer", ""), ("hasMore", "boolean", ""), ("nextCursor", "string", "Pass as cursor for the next page; null at the end.")),
            ["OAuthTokenRequest"] = Obj(("grant_type", "string", "client_credentials"), ("client_id", "string", "Key id (uuid)."),
                ("client_secret", "string", "The full API key smk_..."), ("scope", "string", "Optional space-separated subset.")),
            ["OAuthToken"] = Obj(("access_token", "string", "nxat_..."), ("token_type", "string", "Bearer"), ("expires_in", "integer", "Seconds."), ("scope", "string", "Granted scopes.")),

            ["Recurrence"] = Obj(("freq", "string", "DAILY, WEEKLY, MONTHLY, YEARLY or none."), ("interval", "integer", ""), ("byDay", "string[]", "MO, TU, 1MO, -1FR ..."),
                ("byMonthDay", "int[]", ""), ("bySetPos", "int[]", ""), ("byMonth", "int[]", ""), ("count", "integer", ""), ("until", "string", "yyyy-MM-dd (inclusive).")),
            ["Attendee"] = Obj(("email", "string", ""), ("name", "string", ""), ("role", "string", "required, optional or resource.")),
            ["CalendarEventInput"] = calendarEventInput,
            ["CalendarEvent"] = Obj(("hrefName", "string", ""), ("uid", "string", ""), ("etag", "string", ""), ("calendarId", "string", ""),
                ("title", "string", ""), ("startUtc", "date-time", ""), ("endUtc", "date-time", ""), ("allDay", "boolean", ""), ("timeZone", "string", "IANA"),
                ("location", "string", ""), ("description", "string", ""), ("recurring", "boolean", ""), ("recurrence", "#Recurrence", ""),
                ("exceptions", "object[]", "Changed occurrences."), ("showAs", "string", ""), ("isPrivate", "boolean", ""),
                ("organizer", "object", ""), ("isOrganizer", "boolean", ""), ("attendees", "object[]", "email, name, partStat, role"),
                ("myPartStat", "string", ""), ("teams", "object", "joinUrl")),
            ["SaveResult"] = Obj(("hrefName", "string", ""), ("uid", "string", ""), ("etag", "string", ""),
                ("invitationsSent", "integer", ""), ("cancellationsSent", "integer", ""), ("teamsError", "string", "")),
            ["RespondRequest"] = Obj(("partStat", "string", "ACCEPTED, TENTATIVE or DECLINED."), ("comment", "string", ""),
                ("recurrenceId", "date-time", "Answer one occurrence."), ("sendReply", "boolean", "Mail the organizer (default true)."), ("timeZone", "string", "IANA")),
            ["FreeBusyRequest"] = Obj(("emails", "string[]", "Up to 40 addresses."), ("startUtc", "date-time", ""), ("endUtc", "date-time", "Max. 42 days after start.")),

            ["BookingEventTypeInput"] = Obj(("title", "string", ""), ("slug", "string", ""), ("description", "string", ""), ("durationMinutes", "integer", ""),
                ("locationKind", "string", "inPerson, phone, teams, link ..."), ("locationValue", "string", ""), ("bufferBeforeMinutes", "integer", ""), ("bufferAfterMinutes", "integer", ""),
                ("minNoticeMinutes", "integer", ""), ("horizonDays", "integer", ""), ("slotIntervalMinutes", "integer", ""), ("maxPerDay", "integer", ""),
                ("reminderMinutes", "integer", ""), ("enabled", "boolean", ""), ("hidden", "boolean", ""), ("teamMode", "string", "roundRobin or collective"), ("teamMembers", "string[]", "Principal ids.")),
            ["Booking"] = Obj(("id", "string", ""), ("eventTypeId", "string", ""), ("title", "string", ""), ("status", "string", "confirmed or cancelled"),
                ("startUtc", "date-time", ""), ("endUtc", "date-time", ""), ("host", "object", ""), ("guest", "object", "name, email, phone, timeZone"),
                ("answers", "object[]", ""), ("location", "string", ""), ("joinUrl", "string", ""), ("cancelledBy", "string", ""), ("rescheduleCount", "integer", "")),
            ["CancelBookingRequest"] = Obj(("reason", "string", "Shown to the guest."), ("language", "string", "de or en.")),

            ["TypedValue"] = Obj(("type", "string", ""), ("value", "string", "")),
            ["Address"] = Obj(("type", "string", ""), ("street", "string", ""), ("city", "string", ""), ("region", "string", ""), ("postalCode", "string", ""),
                ("country", "string", ""), ("poBox", "string", ""), ("extended", "string", "")),
            ["ContactInput"] = contactInput,
            ["Contact"] = contactInput.DeepClone(),

            ["ShareGrantInput"] = Obj(("kind", "string", "mailbox, calendar or addressbook."), ("resourceId", "string", "* or folder id / calendar slug."),
                ("granteeType", "string", "user, domain or tenant."), ("grantee", "string", "Address or domain."), ("permissions", "string[]", "freeBusy, read, write, delete, sendOnBehalf, sendAs, manage; empty removes.")),

            ["WebhookCreate"] = Obj(("url", "string", "https target."),
                ("events", "string[]", string.Join(", ", WebhookService.EventCatalog.Select(e => e.Event)) + " or * (delivery events are not covered by * and must be listed)"),
                ("description", "string", ""),
                ("batchSeconds", "integer", "Delivery events only: 0 one POST per event, 1-60 one POST per webhook every N seconds whose body is a JSON array of events (header X-Evribex-Event: delivery.batch, max. 500 events). Default 10 when only delivery events are subscribed, otherwise 0.")),
            ["Webhook"] = Obj(("id", "string", ""), ("url", "string", ""), ("events", "string[]", ""), ("enabled", "boolean", ""), ("batchSeconds", "integer", ""), ("secret", "string", "Only in the create response.")),
            ["WebhookEvent"] = Obj(("id", "string", "evt_... (stable per change, use for de-duplication)"),
                ("type", "string", ""), ("createdAtUtc", "date-time", ""), ("tenantId", "string", ""), ("data", "object", "Event, booking, delivery (DeliveryEventData) or test data.")),

            ["SendRequest"] = Obj(
                ("from", "string", "Sender address (the key's address or a mailbox it may send as)."),
                ("fromName", "string", "Display name in the From header (at most 100 characters). Omitted: the key's label or the account's name."),
                ("replyTo", "string|string[]", "Reply-To address or list of addresses (for example \"support@firma.de\" or \"Support <support@firma.de>\", up to 10 addresses). Replies go here instead of from."),
                ("to", "string[]", ""), ("cc", "string[]", ""), ("bcc", "string[]", ""), ("subject", "string", ""),
                ("html", "string", ""), ("text", "string", ""), ("category", "string", ""),
                ("idempotencyKey", "string", "Same key within 24 h returns the first answer (also the same sendId)."),
                ("batchId", "string", "Groups sends (1-100 characters: letters, digits, . _ : -). Omitted: the server creates one and returns it."),
                ("tags", "string[]", "Up to 10 tags (lower case, 1-64 characters); filter with tag=."),
                ("metadata", "object", "Your key/value pairs (string values, at most 2 KB as JSON); returned in every answer, event and webhook, never written to logs."),
                ("attachments", "#SendAttachment[]", "Files attached to the mail. A broken entry (no fileName, no content, no valid Base64) is refused with 400 INVALID_ATTACHMENT and its index; nothing is sent."),
                ("headers", "object", "Own headers as name/value pairs, for example X-ERP-Document-Id."),
                ("scheduledAtUtc", "date-time", "Optional future send time (up to 30 days ahead; sendAt Unix seconds accepted as well)."),
                ("templateId", "string", "Optional template UUID from /api/v1/templates."),
                ("templateSlug", "string", "Optional template slug (for example invoice-ready)."),
                ("variables", "object", "Template merge variables for Handlebars/Mustache rendering."),
                ("personalizations", "object[]", "Optional 1:1 per-recipient personalizations (to, name, subject, variables, metadata, headers) generating isolated individual messages under a shared batchId."),
                ("stream", "string", "Message stream slug (transactional or broadcast)."),
                ("trackOpens", "boolean", "Explicit opt-in open tracking (default false)."),
                ("trackClicks", "string", "Explicit opt-in click tracking: none (default), htmlOnly or all."),
                ("topicId", "string", "Optional subscription topic slug."),
                ("requestDeliveryReceipt", "boolean", "Request an RFC 3461 SMTP Delivery Status Notification (NOTIFY=SUCCESS,FAILURE) delivered to the sender mailbox (deliveryReceipt is accepted as well)."),
                ("requestReadReceipt", "boolean", "Request an RFC 8098 Disposition-Notification-To read receipt sent to the from address (readReceipt is accepted as well).")),
            ["BatchSendRequest"] = Obj(
                ("batchId", "string", "Optional shared batchId for all messages."),
                ("messages", "#SendRequest[]", "Up to 500 individual send requests.")),
            ["SendAttachment"] = Obj(("fileName", "string", "File name the recipient sees."), ("contentType", "string", "MIME type, for example application/pdf. Omitted: application/octet-stream."),
                ("contentBase64", "string", "File content as Base64 (line breaks allowed). base64Content is accepted as well.")),
            ["SendResult"] = Obj(("ok", "boolean", ""), ("idempotentReplay", "boolean", "true when answered from a previous call with the same Idempotency-Key."),
                ("skippedAllSuppressed", "boolean", "true when every recipient was on the suppression list."), ("messageId", "string", "Message-ID header."),
                ("sendId", "string", "Id for GET /api/v1/sends/{sendId}."), ("batchId", "string", ""), ("tags", "string[]", ""), ("metadata", "object", ""),
                ("recipients", "#SendResultRecipient[]", "One entry per requested address."),
                ("immediateRecipients", "integer", ""), ("deferredRecipients", "integer", ""), ("earliestDeferredUntilUtc", "date-time", ""),
                ("suppressedRecipients", "object[]", "")),
            ["SendResultRecipient"] = Obj(("recipientId", "string", ""), ("email", "string", ""), ("state", "string", "queued, scheduled (provider quota), delivered (local mailbox) or suppressed.")),
            ["Send"] = Obj(("sendId", "string", ""), ("batchId", "string", ""), ("tags", "string[]", ""), ("metadata", "object", ""), ("messageId", "string", ""),
                ("from", "string", ""), ("category", "string", ""), ("createdAtUtc", "date-time", ""), ("recipientCount", "integer", ""),
                ("status", "string", "pending (a recipient still waits) or completed."), ("counts", "object", "Recipients per state."),
                ("recipients", "#SendRecipient[]", "Only in GET /api/v1/sends/{sendId}.")),
            ["SendRecipient"] = Obj(("recipientId", "string", ""), ("email", "string", ""), ("state", "string", string.Join(", ", DeliveryStates.All)),
                ("attempts", "integer", "Delivery attempts so far."), ("lastAttemptAtUtc", "date-time", ""), ("nextAttemptAtUtc", "date-time", "When the queue tries again (deferred, scheduled)."),
                ("estimatedDeliveryAtUtc", "date-time", "Earliest possible delivery for waiting recipients."), ("lastSmtpCode", "integer", ""),
                ("lastSmtpResponse", "string", "Last reply of the receiving server in plain text."), ("targetMx", "string", "Host the server talked to (local: delivered to a mailbox on this server)."),
                ("tls", "boolean", "Transport encrypted."), ("throttleReason", "string", "greylisting, rate_limit, provider_cooldown, provider_quota, connection, tls_required or temporary."),
                ("bounceClass", "string", "Class of the last failure: " + string.Join(", ", BounceClasses.All) + " (from the SMTP reply or a later DSN / bounce mail)."),
                ("redirectOfRecipientId", "string", "Set on the new recipient of a redirect."), ("redirectedToRecipientId", "string", "Set on the original recipient of a redirect."),
                ("provider", "string", "Provider group of the recipient domain."), ("queueItemId", "string", "Queue entry on the server (null when delivered without the queue)."),
                ("updatedAtUtc", "date-time", "")),
            ["BatchSummary"] = Obj(("batchId", "string", ""), ("sends", "integer", ""), ("firstSendAtUtc", "date-time", ""), ("lastUpdatedAtUtc", "date-time", ""),
                ("total", "integer", ""), ("delivered", "integer", ""), ("inFlight", "integer", "scheduled + queued."), ("scheduled", "integer", ""), ("queued", "integer", ""),
                ("retrying", "integer", "deferred."), ("bounced", "integer", ""), ("suppressed", "integer", ""), ("expired", "integer", ""), ("cancelled", "integer", ""),
                ("completed", "boolean", ""), ("progressPercent", "number", ""), ("nextAttemptAtUtc", "date-time", ""),
                ("retry", "#BatchRetry", "Retrying recipients grouped by reason and by provider, with the next attempt."),
                ("byProvider", "#ProviderCounts[]", "Counts per provider.")),
            ["BatchRetry"] = Obj(("total", "integer", ""), ("nextAttemptAtUtc", "date-time", ""), ("byReason", "#RetryReason[]", ""), ("byProvider", "#RetryProvider[]", "")),
            ["RetryReason"] = Obj(("reason", "string", "greylisting, rate_limit, provider_cooldown, provider_quota, connection, tls_required or temporary."),
                ("count", "integer", ""), ("nextAttemptAtUtc", "date-time", "")),
            ["RetryProvider"] = Obj(("provider", "string", ""), ("count", "integer", ""), ("nextAttemptAtUtc", "date-time", ""), ("reasons", "object[]", "reason, count")),
            ["ProviderCounts"] = Obj(("provider", "string", ""), ("total", "integer", ""), ("delivered", "integer", ""), ("inFlight", "integer", ""), ("retrying", "integer", ""),
                ("bounced", "integer", ""), ("suppressed", "integer", ""), ("expired", "integer", ""), ("cancelled", "integer", "")),
            ["DeliveryEventData"] = Obj(("sendId", "string", ""), ("recipientId", "string", ""), ("batchId", "string", ""), ("recipient", "string", ""),
                ("state", "string", ""), ("attempts", "integer", ""), ("lastAttemptAtUtc", "date-time", ""), ("nextAttemptAtUtc", "date-time", ""),
                ("lastSmtpCode", "integer", ""), ("lastSmtpResponse", "string", ""), ("targetMx", "string", ""), ("tls", "boolean", ""),
                ("throttleReason", "string", ""), ("bounceClass", "string", string.Join(", ", BounceClasses.All)), ("redirectOfRecipientId", "string", ""), ("redirectedToRecipientId", "string", ""),
                ("provider", "string", ""), ("tags", "string[]", ""), ("metadata", "object", "")),
            ["DeliveryEvent"] = Obj(("id", "string", "evt_... stable per change"), ("seq", "integer", "Position in the stream (SSE id, Last-Event-ID)."),
                ("type", "string", "delivery.queued, deferred, delivered, bounced (with bounceClass), suppressed, expired, cancelled, redirected, complained, unsubscribed."),
                ("createdAtUtc", "date-time", ""), ("data", "#DeliveryEventData", "")),
            ["EventPage"] = Obj(("ok", "boolean", "true"), ("data", "#DeliveryEvent[]", ""), ("pagination", "object", "limit, hasMore, nextCursor (pass as after).")),
            ["RescheduleRequest"] = Obj(("sendAtUtc", "date-time", "New next attempt, in the future and at most 30 days ahead.")),
            ["RedirectRequest"] = Obj(("to", "string", "New address; must not be on the app's suppression list. At most 3 redirects per mail; counts against the outbound limits.")),
            ["ActionResult"] = Obj(("action", "string", "cancel, retry, reschedule or redirect."), ("applied", "integer", ""), ("skipped", "integer", ""), ("recipients", "#ActionItem[]", "")),
            ["ActionItem"] = Obj(("recipientId", "string", ""), ("email", "string", ""), ("state", "string", "State after the action."), ("applied", "boolean", ""),
                ("reason", "string", "Why skipped: final (already finished), in_flight (being delivered right now, try again), not_in_queue."), ("newRecipientId", "string", "Redirect: the new recipient.")),
            ["SuppressionAdd"] = Obj(("emails", "string[]", "1-1000 addresses."), ("note", "string", "Shown as diagnostic."), ("expiresAtUtc", "date-time", "Optional end of the entry.")),
            ["Suppression"] = Obj(("email", "string", ""), ("reason", "string", "hard_bounce, policy, complaint, unsubscribe or manual."), ("bounceClass", "string", ""),
                ("diagnostic", "string", ""), ("sendId", "string", "Send that caused the entry."), ("recipientId", "string", ""), ("createdAtUtc", "date-time", ""), ("expiresAtUtc", "date-time", "null: until released.")),

            ["DeliveryWidgetTokenRequest"] = Obj(("sendId", "string", "One own send (give sendId or batchId, not both)."), ("batchId", "string", "One own batch."),
                ("ttlSeconds", "integer", "Lifetime 60-86400 seconds (default 3600); never beyond the key's expiry."),
                ("origins", "string[]", "Web origins (https://app.example) that may use the token in a browser; up to 10. Omitted: the origins configured on the API key. A key with configured origins allows only those."),
                ("includeRecipients", "boolean", "Send tokens only: the status lists the recipients (address, state). Default false.")),
            ["DeliveryWidgetToken"] = Obj(("token", "string", "nxwt_... (read-only, signed, not stored on the server)."), ("expiresAtUtc", "date-time", ""),
                ("sendId", "string", ""), ("batchId", "string", ""), ("origins", "string[]", "Origins the token works from (CORS)."),
                ("includeRecipients", "boolean", ""), ("statusUrl", "string", ""), ("streamUrl", "string", ""), ("scriptUrl", "string", "Web Component to embed.")),
            ["DeliveryWidgetStatus"] = Obj(("kind", "string", "batch or send."), ("sendId", "string", "Send tokens only."), ("batchId", "string", ""),
                ("total", "integer", "Recipients."), ("delivered", "integer", ""), ("inFlight", "integer", "scheduled + queued."), ("retrying", "integer", "deferred."),
                ("bounced", "integer", ""), ("suppressed", "integer", ""), ("expired", "integer", ""), ("cancelled", "integer", ""),
                ("completed", "boolean", "Every recipient is final."), ("progressPercent", "number", "Final recipients in percent."),
                ("nextAttemptAtUtc", "date-time", ""), ("lastUpdatedAtUtc", "date-time", ""),
                ("retryByReason", "#RetryReason[]", "Retrying recipients by reason."),
                ("recipients", "#DeliveryWidgetRecipient[]", "Only for send tokens with includeRecipients (max. 200); otherwise null."),
                ("tokenExpiresAtUtc", "date-time", "")),
            ["DeliveryWidgetRecipient"] = Obj(("recipientId", "string", ""), ("email", "string", ""), ("state", "string", string.Join(", ", DeliveryStates.All)),
                ("attempts", "integer", ""), ("nextAttemptAtUtc", "date-time", ""), ("throttleReason", "string", ""), ("lastSmtpCode", "integer", "")),
            ["DeliveryWidgetEvent"] = Obj(("seq", "integer", "SSE id."), ("type", "string", "delivery.*"), ("createdAtUtc", "date-time", ""),
                ("sendId", "string", ""), ("recipientId", "string", ""), ("batchId", "string", ""), ("state", "string", "")),
        };
    }

    // ------------------------------------------------------------------ catalog

    private static readonly P Limit = new("limit", "query", "integer", "Page size (default 50, max 200; events up to 500).");
    /// <summary>
    /// These shared parameter records are only read by Build, which creates fresh JSON nodes from
    /// them for each operation.
    /// </summary>
    private static readonly P Cursor = new("cursor", "query", "string", "Opaque cursor from pagination.nextCursor.");
    /// <summary>
    /// From and To are shared by four routes: the calendar event list, room availability, booking
    /// slots and the booking list. They carry a date-time format but no Required flag, so the
    /// document lists both bounds as optional query values.
    /// </summary>
    private static readonly P From = new("from", "query", "string", "Start of the window, ISO-8601 UTC.", Format: "date-time");
    /// <summary>
    /// The C# field name To never appears in the output, only its Name string does. In "get
    /// /api/v1/calendar/events" it renders as name "to", in "query", required false, with schema {
    /// type: string, format: date-time }.
    /// </summary>
    private static readonly P To = new("to", "query", "string", "End of the window, ISO-8601 UTC.", Format: "date-time");
    /// <summary>
    /// Href is marked Required: true, which Build would also force because In is "path". It serves
    /// only the calendar event routes. The contact routes build their own hrefName record with a
    /// contact-specific description, so each route family describes its own resource name.
    /// </summary>
    private static readonly P Href = new("hrefName", "path", "string", "Event resource name from the list (for example abc@evribex.ics).", Required: true);
    /// <summary>
    /// CalId is listed on the event list, single read, delete and ics routes, but not on put,
    /// respond or invite-link. Its default, the caller's own calendar, appears only in the
    /// description text, not in the schema.
    /// </summary>
    private static readonly P CalId = new("calendarId", "query", "string", "Calendar id \"ownerId:slug\" from GET /calendars; default: own calendar.");

    /// <summary>
    /// A single-tag filter used by the stats, sends, event history and event stream routes. It
    /// matches the tags field of SendRequest, whose values are lower case.
    /// </summary>
    private static readonly P Tag = new("tag", "query", "string", "Only sends with this tag.");
    /// <summary>
    /// BatchQ is the query form of batchId; BatchIdP below is the path form. Because OpenAPI
    /// identifies a parameter by name and location together, both may share the name. BatchQ
    /// appears on the sends list, the event history and the event stream.
    /// </summary>
    private static readonly P BatchQ = new("batchId", "query", "string", "Only this batch.");
    /// <summary>
    /// Since and Until are shared by the stats, sends and events routes; only the description
    /// states the 24-hour default.
    /// </summary>
    private static readonly P Since = new("since", "query", "string", "Start of the window, ISO-8601 UTC (default: 24 hours ago).", Format: "date-time");
    /// <summary>
    /// Unlike Since, Until states no default in its text. The sends route summary caps the window
    /// at the 30-day retention.
    /// </summary>
    private static readonly P Until = new("until", "query", "string", "End of the window, ISO-8601 UTC.", Format: "date-time");
    /// <summary>
    /// Carries format uuid and is required. The event history route filters by sendId with its own
    /// query record, because this record's In is "path" and cannot serve as a query parameter
    /// there.
    /// </summary>
    private static readonly P SendIdP = new("sendId", "path", "string", "sendId from POST /api/v1/send.", Required: true, Format: "uuid");
    /// <summary>
    /// Listed only together with SendIdP on the per-recipient action routes, and always after it.
    /// The parameter order in the output therefore matches the order in the path, sendId first and
    /// recipientId second, as in .../recipients/{recipientId}/cancel.
    /// </summary>
    private static readonly P RecipientIdP = new("recipientId", "path", "string", "recipientId from the send answer or GET /api/v1/sends/{sendId}.", Required: true, Format: "uuid");
    /// <summary>
    /// Unlike sendId and recipientId, this has no uuid format, because a batchId may be chosen by
    /// the caller.
    /// </summary>
    private static readonly P BatchIdP = new("batchId", "path", "string", "batchId given to or returned by POST /api/v1/send.", Required: true);
    /// <summary>
    /// Not marked required because the same token may arrive as an Authorization bearer header
    /// instead.
    /// </summary>
    private static readonly P WidgetTokenQ = new("token", "query", "string", "Widget token nxwt_... from POST /api/v1/delivery/widget-token (or Authorization: Bearer nxwt_...).");

    /// <summary>
    /// Catalog order decides the order of paths, methods and tags in the document. Defaults are
    /// Response "Ok", Status 200 and ActAs true, so scoped entries get the act-as header unless
    /// they pass ActAs: false. Scope null marks meta routes or, together with Security, widget
    /// routes.
    /// </summary>
    private static readonly Op[] Ops =
    [
        new("get", "/api/v1/me", "Meta", null, "Key, scopes and the user the call acts for", [], Response: "Ok", ActAs: true),
        new("get", "/api/v1/scopes", "Meta", null, "Scope and webhook event catalog (no authentication)", [], Response: "Ok", ActAs: false),
        new("post", "/api/v1/oauth/token", "Meta", null, "OAuth 2.0 client credentials: exchange key id + key for a 1 h access token", [], Body: "OAuthTokenRequest", Response: "OAuthToken", ActAs: false),

        new("get", "/api/v1/calendars", "Calendar", "calendar.read", "Own, shared, global and resource calendars of the user", [Limit, Cursor], Response: "Page"),
        new("get", "/api/v1/calendar/events", "Calendar", "calendar.read", "Occurrences in a window (series expanded, exceptions applied)",
            [From, To, CalId, new P("includeIcs", "query", "boolean", "Include rawIcs per event."), Limit, Cursor], Response: "Page"),
        new("post", "/api/v1/calendar/events", "Calendar", "calendar.write", "Create an event; attendees (people, rooms, equipment) get invitations when sendInvitations is true", [], Body: "CalendarEventInput", Response: "SaveResult", Status: 201),
        new("get", "/api/v1/calendar/events/{hrefName}", "Calendar", "calendar.read", "One event (series master) with recurrence and exceptions", [Href, CalId], Response: "CalendarEvent"),
        new("put", "/api/v1/calendar/events/{hrefName}", "Calendar", "calendar.write", "Change an event; null fields keep the stored value. scope=occurrence|following with recurrenceId edits part of a series", [Href], Body: "CalendarEventInput", Response: "SaveResult"),
        new("delete", "/api/v1/calendar/events/{hrefName}", "Calendar", "calendar.write", "Delete an event, one occurrence or the rest of a series; notify=true sends cancellations",
            [Href, CalId, new P("scope", "query", "string", "series (default), occurrence or following."), new P("recurrenceId", "query", "string", "Occurrence start (UTC) for scope occurrence/following.", Format: "date-time"), new P("notify", "query", "boolean", "Send cancellations to attendees.")]),
        new("get", "/api/v1/calendar/events/{hrefName}/ics", "Calendar", "calendar.read", "Raw iCalendar (text/calendar)", [Href, CalId], Response: "Ics"),
        new("post", "/api/v1/calendar/events/{hrefName}/respond", "Calendar", "calendar.write", "Answer an invitation (ACCEPTED, TENTATIVE, DECLINED)", [Href], Body: "RespondRequest", Response: "SaveResult"),
        new("post", "/api/v1/calendar/events/{hrefName}/invite-link", "Calendar", "calendar.write", "Signed public invitation link (reset=true issues a new one)", [Href, new P("reset", "query", "boolean", "Invalidate the old link.")]),
        new("post", "/api/v1/calendar/freebusy", "Calendar", "calendar.read", "Busy blocks of colleagues, rooms and equipment (sharing rules apply)", [], Body: "FreeBusyRequest"),

        new("get", "/api/v1/rooms", "Rooms", "rooms.read", "Rooms and equipment of the tenant, with free=true/false for startUtc..endUtc",
            [new P("startUtc", "query", "string", "Check availability from.", Format: "date-time"), new P("endUtc", "query", "string", "Check availability until.", Format: "date-time"), new P("category", "query", "string", "room, projector, vehicle or equipment."), Limit, Cursor], Response: "Page", ActAs: false),
        new("get", "/api/v1/rooms/{email}/availability", "Rooms", "rooms.read", "Busy blocks of one room or resource (book it by inviting its address to an event)", [new P("email", "path", "string", "Address of the room or resource.", Required: true), From, To], ActAs: false),

        new("get", "/api/v1/booking/profile", "Booking", "booking.read", "Booking page of the user with hours and event types", []),
        new("get", "/api/v1/booking/event-types", "Booking", "booking.read", "Event types of the booking page", [Limit, Cursor], Response: "Page"),
        new("post", "/api/v1/booking/event-types", "Booking", "booking.write", "Create an event type", [], Body: "BookingEventTypeInput", Status: 201),
        new("put", "/api/v1/booking/event-types/{id}", "Booking", "booking.write", "Change an event type", [new P("id", "path", "string", "Event type id.", Required: true)], Body: "BookingEventTypeInput"),
        new("delete", "/api/v1/booking/event-types/{id}", "Booking", "booking.write", "Delete an event type", [new P("id", "path", "string", "Event type id.", Required: true)]),
        new("get", "/api/v1/booking/event-types/{id}/slots", "Booking", "booking.read", "Free start times (max. 42 days) with the staff free at each", [new P("id", "path", "string", "Event type id or slug.", Required: true), From, To, new P("staff", "query", "string", "Limit to one team member key.")]),
        new("get", "/api/v1/booking/bookings", "Booking", "booking.read", "Bookings of the user (host, owner or team member)", [new P("status", "query", "string", "confirmed or cancelled."), From, To, Limit, Cursor], Response: "Page"),
        new("get", "/api/v1/booking/bookings/{id}", "Booking", "booking.read", "One booking", [new P("id", "path", "string", "Booking id.", Required: true)], Response: "Booking"),
        new("post", "/api/v1/booking/bookings/{id}/cancel", "Booking", "booking.write", "Cancel as host; the guest gets a cancellation mail", [new P("id", "path", "string", "Booking id.", Required: true)], Body: "CancelBookingRequest", Response: "Booking"),

        new("get", "/api/v1/contacts", "Contacts", "contacts.read", "Personal contacts with all fields", [new P("q", "query", "string", "Search text."), Limit, Cursor], Response: "Page"),
        new("post", "/api/v1/contacts", "Contacts", "contacts.write", "Create a contact", [], Body: "ContactInput", Response: "Contact", Status: 201),
        new("get", "/api/v1/contacts/{hrefName}", "Contacts", "contacts.read", "One contact (ETag header for If-Match)", [new P("hrefName", "path", "string", "Contact resource name.", Required: true)], Response: "Contact"),
        new("put", "/api/v1/contacts/{hrefName}", "Contacts", "contacts.write", "Change a contact; null fields keep the stored value; If-Match supported", [new P("hrefName", "path", "string", "Contact resource name.", Required: true)], Body: "ContactInput", Response: "Contact"),
        new("delete", "/api/v1/contacts/{hrefName}", "Contacts", "contacts.write", "Delete a contact", [new P("hrefName", "path", "string", "Contact resource name.", Required: true)]),
        new("get", "/api/v1/contacts/{hrefName}/photo", "Contacts", "contacts.read", "Contact photo (image/jpeg or image/png)", [new P("hrefName", "path", "string", "Contact resource name.", Required: true)], Response: "Binary"),

        new("get", "/api/v1/directory", "Directory", "directory.read", "Global address list (users, lists, rooms, shared mailboxes)",
            [new P("q", "query", "string", "Search words."), new P("type", "query", "string", "Comma list: user, list, room, equipment, shared."), Limit, Cursor], Response: "Page", ActAs: false),

        new("get", "/api/v1/sharing/grants", "Sharing", "sharing.manage", "Grants the user gave (mailbox, calendar, address book)", [new P("kind", "query", "string", "mailbox, calendar or addressbook."), Limit, Cursor], Response: "Page"),
        new("put", "/api/v1/sharing/grants", "Sharing", "sharing.manage", "Create, change or remove a grant; delegation = mailbox grant with sendAs or sendOnBehalf", [], Body: "ShareGrantInput"),
        new("delete", "/api/v1/sharing/grants/{grantId}", "Sharing", "sharing.manage", "Remove a grant of the user", [new P("grantId", "path", "string", "Grant id.", Required: true, Format: "uuid")]),
        new("get", "/api/v1/sharing/shared-with-me", "Sharing", "sharing.manage", "Resources others share with the user", [new P("kind", "query", "string", "mailbox, calendar or addressbook (default all).")]),

        new("get", "/api/v1/webhooks", "Webhooks", "webhooks.manage", "Webhooks of the tenant (user keys: their own)", [], ActAs: false),
        new("post", "/api/v1/webhooks", "Webhooks", "webhooks.manage", "Register a webhook; the response carries the signing secret once", [], Body: "WebhookCreate", Response: "Webhook", ActAs: false, Status: 201),
        new("delete", "/api/v1/webhooks/{id}", "Webhooks", "webhooks.manage", "Delete a webhook", [new P("id", "path", "string", "Webhook id.", Required: true, Format: "uuid")], ActAs: false),
        new("get", "/api/v1/webhooks/{id}/deliveries", "Webhooks", "webhooks.manage", "Last 100 deliveries with status, HTTP code and next retry", [new P("id", "path", "string", "Webhook id.", Required: true, Format: "uuid"), Limit, Cursor], Response: "Page", ActAs: false),
        new("post", "/api/v1/webhooks/{id}/test", "Webhooks", "webhooks.manage", "Send a webhook.test event", [new P("id", "path", "string", "Webhook id.", Required: true, Format: "uuid")], ActAs: false, Status: 202),

        new("post", "/api/v1/send", "Mail", "mail.send", "Transactional send (supports Handlebars templates, 1:1 personalizations, scheduledAtUtc, message streams and opt-in tracking); answers with sendId, batchId, tags, metadata and a recipientId per recipient", [], Body: "SendRequest", Response: "SendResult", ActAs: false),
        new("post", "/api/v1/send/batch", "Mail", "mail.send", "Batch transactional send (up to 500 individual messages in a single HTTP request grouped under a shared batchId)", [], Body: "BatchSendRequest", Response: "Ok", ActAs: false),
        new("get", "/api/v1/stats", "Delivery", "delivery.read", "Time-series delivery and opt-in engagement analytics (day or hour buckets, breakdowns by provider, category and tag)",
            [Since, Until, new P("bucket", "query", "string", "day (default) or hour."), new P("category", "query", "string", "Filter by category slug."), Tag], ActAs: false),
        new("get", "/api/v1/templates", "Templates", "templates.read", "List email templates of the tenant", [], ActAs: false),
        new("post", "/api/v1/templates", "Templates", "templates.write", "Create or update an email template (Handlebars/Mustache, locale variants, optional layout)", [], ActAs: false, Status: 201),
        new("get", "/api/v1/templates/{idOrSlug}", "Templates", "templates.read", "Get one template by id or slug with versions and locales", [new P("idOrSlug", "path", "string", "Template UUID or slug.", Required: true)], ActAs: false),
        new("put", "/api/v1/templates/{idOrSlug}", "Templates", "templates.write", "Update an existing template", [new P("idOrSlug", "path", "string", "Template UUID or slug.", Required: true)], ActAs: false),
        new("delete", "/api/v1/templates/{idOrSlug}", "Templates", "templates.write", "Delete a template", [new P("idOrSlug", "path", "string", "Template UUID or slug.", Required: true)], ActAs: false),
        new("post", "/api/v1/templates/{idOrSlug}/publish", "Templates", "templates.write", "Publish the current draft version of a template", [new P("idOrSlug", "path", "string", "Template UUID or slug.", Required: true)], ActAs: false),
        new("post", "/api/v1/templates/{idOrSlug}/render", "Templates", "templates.read", "Render a preview of a template with sample variables", [new P("idOrSlug", "path", "string", "Template UUID or slug.", Required: true)], ActAs: false),
        new("get", "/api/v1/templates/layouts", "Templates", "templates.read", "List reusable HTML/text base layouts", [], ActAs: false),
        new("post", "/api/v1/templates/layouts", "Templates", "templates.write", "Create or update a base layout ({{{body}}} wrapper)", [], ActAs: false, Status: 201),
        new("get", "/api/v1/domains", "Domains", "domains.manage", "List sender domains of the tenant with DKIM, SPF, DMARC and tracking domain configuration", [], ActAs: false),
        new("post", "/api/v1/domains", "Domains", "domains.manage", "Register a sender domain in the tenant with automatic RSA-2048 + Ed25519 Dual-DKIM keys", [], ActAs: false, Status: 201),
        new("get", "/api/v1/domains/{id}", "Domains", "domains.manage", "Get required DNS records (SPF, Dual-DKIM, DMARC, Tracking CNAME) for a sender domain", [new P("id", "path", "string", "Domain UUID.", Required: true, Format: "uuid")], ActAs: false),
        new("post", "/api/v1/domains/{id}/verify", "Domains", "domains.manage", "Run live DNS verification for SPF, Dual-DKIM, DMARC and custom tracking CNAME", [new P("id", "path", "string", "Domain UUID.", Required: true, Format: "uuid")], ActAs: false),

        new("get", "/api/v1/inbound/routes", "Inbound", "inbound.manage", "List inbound parse webhook routes of the tenant", [Limit, Cursor], Response: "Page", ActAs: false),
        new("post", "/api/v1/inbound/routes", "Inbound", "inbound.manage", "Create an inbound parse route (matches recipient pattern and posts parsed JSON with stripped reply and attachments)", [], ActAs: false, Status: 201),
        new("put", "/api/v1/inbound/routes/{id}", "Inbound", "inbound.manage", "Update an inbound parse route", [new P("id", "path", "string", "Route UUID.", Required: true, Format: "uuid")], ActAs: false),
        new("delete", "/api/v1/inbound/routes/{id}", "Inbound", "inbound.manage", "Delete an inbound parse route", [new P("id", "path", "string", "Route UUID.", Required: true, Format: "uuid")], ActAs: false),
        new("get", "/api/v1/inbound/routes/{id}/deliveries", "Inbound", "inbound.manage", "Recent webhook deliveries for an inbound parse route", [new P("id", "path", "string", "Route UUID.", Required: true, Format: "uuid")], ActAs: false),
        new("post", "/api/v1/inbound/routes/{id}/test", "Inbound", "inbound.manage", "Send a signed test inbound.email webhook payload", [new P("id", "path", "string", "Route UUID.", Required: true, Format: "uuid")], ActAs: false),

        new("get", "/api/v1/audiences", "Audiences", "audiences.read", "List contact audiences of the tenant", [], ActAs: false),
        new("post", "/api/v1/audiences", "Audiences", "audiences.write", "Create or update an audience", [], ActAs: false, Status: 201),
        new("get", "/api/v1/audiences/{id}/contacts", "Audiences", "audiences.read", "List or filter contacts of an audience (by status, tag or attribute)", [new P("id", "path", "string", "Audience UUID.", Required: true, Format: "uuid"), Limit, Cursor], Response: "Page", ActAs: false),
        new("post", "/api/v1/audiences/{id}/contacts", "Audiences", "audiences.write", "Upsert a contact in an audience", [new P("id", "path", "string", "Audience UUID.", Required: true, Format: "uuid")], ActAs: false),
        new("post", "/api/v1/audiences/{id}/subscribe", "Audiences", "audiences.write", "Trigger a GDPR Double-Opt-In confirmation email for a contact and record verifiable consent proof on confirmation", [new P("id", "path", "string", "Audience UUID.", Required: true, Format: "uuid")], ActAs: false),
        new("get", "/api/v1/topics", "Audiences", "audiences.read", "List subscription topics for the hosted preference center", [], ActAs: false),
        new("post", "/api/v1/topics", "Audiences", "audiences.write", "Create or update a subscription topic", [], ActAs: false, Status: 201),
        new("get", "/api/v1/campaigns", "Campaigns", "campaigns.manage", "List broadcast campaigns of the tenant", [], ActAs: false),
        new("post", "/api/v1/campaigns", "Campaigns", "campaigns.manage", "Create or update a broadcast campaign", [], ActAs: false, Status: 201),
        new("post", "/api/v1/campaigns/{id}/send", "Campaigns", "campaigns.manage", "Dispatch a broadcast campaign 1:1 into Delivery Insight", [new P("id", "path", "string", "Campaign UUID.", Required: true, Format: "uuid")], ActAs: false),
        new("post", "/api/v1/campaigns/{id}/cancel", "Campaigns", "campaigns.manage", "Cancel pending recipients of a broadcast campaign", [new P("id", "path", "string", "Campaign UUID.", Required: true, Format: "uuid")], ActAs: false),

        new("get", "/api/v1/sends/{sendId}", "Delivery", "delivery.read", "State of one send down to each recipient: attempts, last and next attempt, last SMTP reply, target MX, TLS, throttling reason",
            [SendIdP], Response: "Send", ActAs: false),
        new("get", "/api/v1/sends", "Delivery", "delivery.read", "Sends in a time window (default the last 24 h, at most the retention of 30 days), newest first",
            [Tag, new P("status", "query", "string", "Only sends with at least one recipient in this state: " + string.Join(", ", DeliveryStates.All) + "."), BatchQ, Since, Until, Limit, Cursor], Response: "Page", ActAs: false),
        new("get", "/api/v1/batches/{batchId}", "Delivery", "delivery.read", "Batch summary for a progress display: totals, retry grouped by reason and provider with the next attempt, bounces, suppressed, cancelled",
            [BatchIdP], Response: "BatchSummary", ActAs: false),
        new("get", "/api/v1/events", "Delivery", "delivery.read", "Delivery event history (30 days), oldest first; page with after=pagination.nextCursor",
            [new P("after", "query", "integer", "Return events with seq greater than this."), Since, Until, BatchQ, Tag,
             new P("sendId", "query", "string", "Only this send.", Format: "uuid"), new P("limit", "query", "integer", "Page size (default 100, max 500).")], Response: "EventPage", ActAs: false),
        new("get", "/api/v1/events/stream", "Delivery", "delivery.read", "Live delivery events as Server-Sent Events (own account only); resume with Last-Event-ID within 72 h",
            [BatchQ, Tag, new P("Last-Event-ID", "header", "string", "seq of the last event received; the stream continues after it."),
             new P("lastEventId", "query", "integer", "Same as the Last-Event-ID header for clients that cannot set headers.")], Response: "EventStream", ActAs: false),

        new("post", "/api/v1/sends/{sendId}/cancel", "Delivery", "delivery.write", "Stop every recipient of the send that is still scheduled, queued or deferred (delivery.cancelled)",
            [SendIdP], Response: "ActionResult", ActAs: false),
        new("post", "/api/v1/sends/{sendId}/retry", "Delivery", "delivery.write", "Try the waiting recipients of the send now (like the admin queue's send now)",
            [SendIdP], Response: "ActionResult", ActAs: false),
        new("post", "/api/v1/sends/{sendId}/reschedule", "Delivery", "delivery.write", "Move the next attempt of the waiting recipients (max. 30 days ahead)",
            [SendIdP], Body: "RescheduleRequest", Response: "ActionResult", ActAs: false),
        new("post", "/api/v1/sends/{sendId}/recipients/{recipientId}/cancel", "Delivery", "delivery.write", "Stop one recipient; the other recipients of the same queue item keep going",
            [SendIdP, RecipientIdP], Response: "ActionResult", ActAs: false),
        new("post", "/api/v1/sends/{sendId}/recipients/{recipientId}/retry", "Delivery", "delivery.write", "Try now; the queue works per item, so the recipients sharing the item move along (all listed in the answer)",
            [SendIdP, RecipientIdP], Response: "ActionResult", ActAs: false),
        new("post", "/api/v1/sends/{sendId}/recipients/{recipientId}/reschedule", "Delivery", "delivery.write", "Move the next attempt of the recipient's queue item",
            [SendIdP, RecipientIdP], Body: "RescheduleRequest", Response: "ActionResult", ActAs: false),
        new("post", "/api/v1/sends/{sendId}/recipients/{recipientId}/redirect", "Delivery", "delivery.write", "Send the same message to a new address: a new recipient (redirectOfRecipientId), the original gets redirectedToRecipientId and, if still waiting, is cancelled (delivery.redirected)",
            [SendIdP, RecipientIdP], Body: "RedirectRequest", Response: "ActionResult", ActAs: false),
        new("post", "/api/v1/batches/{batchId}/cancel", "Delivery", "delivery.write", "Stop every waiting recipient of the batch (up to 10,000 per call)",
            [BatchIdP], Response: "ActionResult", ActAs: false),
        new("post", "/api/v1/batches/{batchId}/retry", "Delivery", "delivery.write", "Try every waiting recipient of the batch now",
            [BatchIdP], Response: "ActionResult", ActAs: false),
        new("post", "/api/v1/batches/{batchId}/reschedule", "Delivery", "delivery.write", "Move the next attempt of every waiting recipient of the batch",
            [BatchIdP], Body: "RescheduleRequest", Response: "ActionResult", ActAs: false),

        new("get", "/api/v1/suppressions", "Delivery", "delivery.read", "Suppression list of the calling app (key; signed-in users: their account). Hard bounces, repeated policy rejections, complaints and unsubscribes are added automatically",
            [new P("q", "query", "string", "Part of the address."), new P("reason", "query", "string", "hard_bounce, policy, complaint, unsubscribe or manual."),
             new P("scope", "query", "string", "all: every app of the tenant (signed-in admins, read only)."), Limit, Cursor], Response: "Page", ActAs: false),
        new("post", "/api/v1/suppressions", "Delivery", "delivery.write", "Add addresses to the app's list (reason manual); POST /api/v1/send skips them (state suppressed)",
            [], Body: "SuppressionAdd", Response: "Ok", ActAs: false, Status: 201),
        new("delete", "/api/v1/suppressions/{address}", "Delivery", "delivery.write", "Release an address from the app's list", [new P("address", "path", "string", "The address (URL-encoded).", Required: true)], ActAs: false),

        new("post", "/api/v1/delivery/widget-token", "Delivery", "delivery.read", "Short-lived read-only token (max. 24 h) for the embeddable status widget, bound to one own send or batch and to the web origins that may use it (API keys and OAuth tokens only)",
            [], Body: "DeliveryWidgetTokenRequest", Response: "DeliveryWidgetToken", ActAs: false),
        new("get", "/api/v1/delivery/widget/status", "Delivery", null, "Status-widget read: progress of exactly the send or batch of the token (CORS only for the token's origins)",
            [WidgetTokenQ], Response: "DeliveryWidgetStatus", ActAs: false, Security: "WidgetToken"),
        new("get", "/api/v1/delivery/widget/stream", "Delivery", null, "Status-widget stream: Server-Sent Events of the token's send or batch without addresses, replies, tags or metadata; ends when the token expires",
            [WidgetTokenQ, new P("lastEventId", "query", "integer", "Resume after this seq (EventSource sends Last-Event-ID itself when it reconnects)."), new P("Last-Event-ID", "header", "string", "seq of the last event received.")],
            Response: "EventStream", ActAs: false, Security: "WidgetToken"),
    ];

    /// <summary>
    /// In is "query", "path" or "header". Type is written unchanged as the JSON Schema type, and
    /// Format is added only when set.
    /// </summary>
    private sealed record P(string Name, string In, string Type, string Description, bool Required = false, string? Format = null);
    /// <summary>
    /// Body names both a schema and an Examples key. Response is a SuccessResponse kind or a schema
    /// name. Security is only compared with "WidgetToken"; any other value on an unscoped entry
    /// still ends up with an empty security list.
    /// </summary>
    private sealed record Op(string Method, string Path, string Tag, string? Scope, string Summary, P[] Params, string? Body = null, string Response = "Ok", bool ActAs = true, int Status = 200, string? Security = null);

    /// <summary>
    /// The widget stream example uses the flat DeliveryWidgetEvent fields, without recipient
    /// address, tags or metadata. "retry: 3000" tells an EventSource client to wait 3000 ms before
    /// reconnecting. A blank line ends each event, and ": ping" is an SSE comment line of the kind
    /// sent to keep the connection open. The raw string strips the closing quotes' indentation from
    /// every line.
    /// </summary>
    private const string WidgetStreamExample = """
        retry: 3000

        id: 1042
        event: delivery.deferred
        data: {"seq":1042,"type":"delivery.deferred","createdAtUtc":"2026-11-10T08:00:02Z","sendId":"0193a0c4-7c1e-7b8a-9f00-3c2d1e0f4a11","recipientId":"0193a0c4-7c1e-7b8a-9f00-3c2d1e0f4a12","batchId":"getraenkeliste-2026-11","state":"deferred"}

        : ping

        """;

    /// <summary>
    /// The full stream example puts the nested DeliveryEvent, including the recipient address, in
    /// data. Its "id:" equals seq, which is the value a client returns as Last-Event-ID.
    /// </summary>
    private const string StreamExample = """
        retry: 3000

        id: 1042
        event: delivery.deferred
        data: {"id":"evt_3f1c0d9a8b7e6f5a4b3c2d1e","seq":1042,"type":"delivery.deferred","createdAtUtc":"2026-11-10T08:00:02Z","data":{"recipient":"anna@gmx.de","state":"deferred","throttleReason":"greylisting"}}

        : ping

        """;

    /// <summary>
    /// Keys are either a schema name (request bodies) or "method path" (responses), and they are
    /// compared ordinally. In the batch example, total 400 = delivered 371 + inFlight 4 + retrying
    /// 22 + bounced 2 + suppressed 1. Its progressPercent 93.5 is the final recipients, 371 + 2 + 1
    /// = 374, divided by 400. retry.total 22 = 15 rate_limit + 7 greylisting, and
    /// retry.nextAttemptAtUtc is the earlier of the two reasons. In the send example, counts
    /// deferred 1 + delivered 1 = recipientCount 2, and status stays pending while one recipient
    /// waits; its next attempt is five minutes after the last. In the cancel example, applied 2 +
    /// skipped 1 covers the three listed recipients, and the skipped one keeps state deferred with
    /// reason in_flight.
    /// </summary>
    private static readonly Dictionary<string, string> Examples = new(StringComparer.Ordinal)
    {
        ["SendRequest"] = """
            {"from":"noreply@drinklist.example","fromName":"Getränkeliste","replyTo":"vorstand@drinklist.example","to":["anna@gmx.de","ben@web.de"],"subject":"Getränkeliste November","text":"Hallo, die Liste ist da.",
             "batchId":"getraenkeliste-2026-11","tags":["monthly","drinklist"],"metadata":{"listId":"2026-11","tenant":"club-42"},
             "attachments":[{"fileName":"getraenkeliste-november.pdf","contentType":"application/pdf","contentBase64":"JVBERi0xLjcK"}]}
            """,
        ["WebhookCreate"] = """
            {"url":"https://app.example/hooks/evribex","events":["delivery.deferred","delivery.delivered","delivery.bounced","delivery.expired"],"batchSeconds":10}
            """,
        ["post /api/v1/send"] = """
            {"ok":true,"messageId":"<20261110.abc@drinklist.example>","sendId":"0193a0c4-7c1e-7b8a-9f00-3c2d1e0f4a11","batchId":"getraenkeliste-2026-11",
             "tags":["monthly","drinklist"],"metadata":{"listId":"2026-11","tenant":"club-42"},
             "recipients":[{"recipientId":"0193a0c4-7c1e-7b8a-9f00-3c2d1e0f4a12","email":"anna@gmx.de","state":"queued"},
                           {"recipientId":"0193a0c4-7c1e-7b8a-9f00-3c2d1e0f4a13","email":"ben@web.de","state":"scheduled"}]}
            """,
        ["get /api/v1/sends/{sendId}"] = """
            {"ok":true,"data":{"sendId":"0193a0c4-7c1e-7b8a-9f00-3c2d1e0f4a11","batchId":"getraenkeliste-2026-11","tags":["monthly","drinklist"],
             "metadata":{"listId":"2026-11"},"messageId":"<20261110.abc@drinklist.example>","from":"noreply@drinklist.example","createdAtUtc":"2026-11-10T08:00:00Z",
             "recipientCount":2,"status":"pending","counts":{"scheduled":0,"queued":0,"deferred":1,"delivered":1,"bounced":0,"suppressed":0,"expired":0,"cancelled":0},
             "recipients":[{"recipientId":"0193a0c4-7c1e-7b8a-9f00-3c2d1e0f4a12","email":"anna@gmx.de","state":"deferred","attempts":1,
               "lastAttemptAtUtc":"2026-11-10T08:00:02Z","nextAttemptAtUtc":"2026-11-10T08:05:02Z","estimatedDeliveryAtUtc":"2026-11-10T08:05:02Z",
               "lastSmtpCode":451,"lastSmtpResponse":"451 4.7.1 Greylisted, please try again later","targetMx":"mx00.emig.gmx.net","tls":true,
               "throttleReason":"greylisting","provider":"GMX / WEB.DE"},
              {"recipientId":"0193a0c4-7c1e-7b8a-9f00-3c2d1e0f4a13","email":"ben@web.de","state":"delivered","attempts":1,"lastSmtpCode":250,
               "lastSmtpResponse":"250 Requested mail action okay, completed","targetMx":"mx-ha03.web.de","tls":true,"throttleReason":null,"provider":"GMX / WEB.DE"}]}}
            """,
        ["get /api/v1/batches/{batchId}"] = """
            {"ok":true,"data":{"batchId":"getraenkeliste-2026-11","sends":1,"total":400,"delivered":371,"inFlight":4,"scheduled":0,"queued":4,"retrying":22,
             "bounced":2,"suppressed":1,"expired":0,"cancelled":0,"completed":false,"progressPercent":93.5,"nextAttemptAtUtc":"2026-11-10T08:05:02Z",
             "retry":{"total":22,"nextAttemptAtUtc":"2026-11-10T08:05:02Z",
               "byReason":[{"reason":"rate_limit","count":15,"nextAttemptAtUtc":"2026-11-10T08:10:00Z"},{"reason":"greylisting","count":7,"nextAttemptAtUtc":"2026-11-10T08:05:02Z"}],
               "byProvider":[{"provider":"GMX / WEB.DE","count":15,"nextAttemptAtUtc":"2026-11-10T08:10:00Z","reasons":[{"reason":"rate_limit","count":15}]}]},
             "byProvider":[{"provider":"GMX / WEB.DE","total":120,"delivered":105,"inFlight":0,"retrying":15,"bounced":0,"suppressed":0,"expired":0,"cancelled":0}]}}
            """,
        ["get /api/v1/events"] = """
            {"ok":true,"data":[{"id":"evt_3f1c0d9a8b7e6f5a4b3c2d1e","seq":1042,"type":"delivery.deferred","createdAtUtc":"2026-11-10T08:00:02Z",
             "data":{"sendId":"0193a0c4-7c1e-7b8a-9f00-3c2d1e0f4a11","recipientId":"0193a0c4-7c1e-7b8a-9f00-3c2d1e0f4a12","batchId":"getraenkeliste-2026-11",
             "recipient":"anna@gmx.de","state":"deferred","attempts":1,"nextAttemptAtUtc":"2026-11-10T08:05:02Z","lastSmtpCode":451,
             "lastSmtpResponse":"451 4.7.1 Greylisted, please try again later","targetMx":"mx00.emig.gmx.net","tls":true,"throttleReason":"greylisting",
             "provider":"GMX / WEB.DE","tags":["monthly"],"metadata":{"listId":"2026-11"}}}],
             "pagination":{"limit":100,"hasMore":false,"nextCursor":"1042"}}
            """,
        ["RescheduleRequest"] = """
            {"sendAtUtc":"2026-11-11T07:00:00Z"}
            """,
        ["RedirectRequest"] = """
            {"to":"anna.schmidt@gmx.de"}
            """,
        ["SuppressionAdd"] = """
            {"emails":["old-customer@example.com"],"note":"Asked by phone","expiresAtUtc":null}
            """,
        ["post /api/v1/batches/{batchId}/cancel"] = """
            {"ok":true,"data":{"action":"cancel","applied":2,"skipped":1,"recipients":[
              {"recipientId":"0193a0c4-7c1e-7b8a-9f00-3c2d1e0f4a12","email":"anna@gmx.de","state":"cancelled","applied":true,"reason":null,"newRecipientId":null},
              {"recipientId":"0193a0c4-7c1e-7b8a-9f00-3c2d1e0f4a14","email":"carl@web.de","state":"cancelled","applied":true,"reason":null,"newRecipientId":null},
              {"recipientId":"0193a0c4-7c1e-7b8a-9f00-3c2d1e0f4a15","email":"dora@t-online.de","state":"deferred","applied":false,"reason":"in_flight","newRecipientId":null}]}}
            """,
        ["post /api/v1/sends/{sendId}/recipients/{recipientId}/redirect"] = """
            {"ok":true,"data":{"action":"redirect","applied":1,"skipped":0,"recipients":[
              {"recipientId":"0193a0c4-7c1e-7b8a-9f00-3c2d1e0f4a12","email":"anna@gmx.dee","state":"bounced","applied":true,"reason":null,"newRecipientId":"0193a0c9-1111-7b8a-9f00-3c2d1e0f4a99"}]}}
            """,
        ["get /api/v1/suppressions"] = """
            {"ok":true,"data":[{"email":"bad@hard.example","reason":"hard_bounce","bounceClass":"mailbox_unknown","diagnostic":"550 5.1.1 User unknown",
              "sendId":"0193a0c4-7c1e-7b8a-9f00-3c2d1e0f4a11","recipientId":"0193a0c4-7c1e-7b8a-9f00-3c2d1e0f4a13","createdAtUtc":"2026-11-10T08:00:03Z","expiresAtUtc":null}],
             "pagination":{"limit":50,"total":1,"hasMore":false,"nextCursor":null}}
            """,
        ["DeliveryWidgetTokenRequest"] = """
            {"batchId":"getraenkeliste-2026-11","ttlSeconds":3600,"origins":["https://drinklist.example"]}
            """,
        ["post /api/v1/delivery/widget-token"] = """
            {"ok":true,"data":{"token":"nxwt_eyJ2IjoxLCJrIjoiMDE5M2EwYzQifQ.3q2-7wAAAAAAAAAAAAAAAA","expiresAtUtc":"2026-11-10T09:00:00Z","sendId":null,
             "batchId":"getraenkeliste-2026-11","origins":["https://drinklist.example"],"includeRecipients":false,
             "statusUrl":"https://mail.example.com/api/v1/delivery/widget/status","streamUrl":"https://mail.example.com/api/v1/delivery/widget/stream",
             "scriptUrl":"https://mail.example.com/shared/delivery-widget.js"}}
            """,
        ["get /api/v1/delivery/widget/status"] = """
            {"ok":true,"data":{"kind":"batch","sendId":null,"batchId":"getraenkeliste-2026-11","total":400,"delivered":371,"inFlight":4,"retrying":22,
             "bounced":2,"suppressed":1,"expired":0,"cancelled":0,"completed":false,"progressPercent":93.5,"nextAttemptAtUtc":"2026-11-10T08:05:02Z",
             "lastUpdatedAtUtc":"2026-11-10T08:01:40Z","retryByReason":[{"reason":"rate_limit","count":15,"nextAttemptAtUtc":"2026-11-10T08:10:00Z"},
             {"reason":"greylisting","count":7,"nextAttemptAtUtc":"2026-11-10T08:05:02Z"}],"recipients":null,"tokenExpiresAtUtc":"2026-11-10T09:00:00Z"}}
            """,
    };
}
