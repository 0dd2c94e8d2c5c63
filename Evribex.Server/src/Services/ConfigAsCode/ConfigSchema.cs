/*
 * Turns a set of kind handlers into JSON Schema text for configuration documents, and separately
 * checks loaded document sets for unknown kinds, unknown fields and wrongly typed values. Build
 * puts the handlers in a fixed order and writes a base schema for apiVersion, kind, metadata and
 * spec. It then adds one if/then rule per kind, starting with a built-in Manifest rule, that
 * limits spec to that handler's declared fields and secret fields. ValidateStructure reads the
 * same two handler members, Fields (path to type name) and SecretFields, through a kind-to-handler
 * map that the caller supplies.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// Builds the JSON Schema (draft 2020-12) for evribex/v1 and
/// structurally validates a document set. Kind- and field-aware: every known
/// field is typed, so a misspelled knob or a wrong type fails before any file
/// is applied.
/// </summary>
public static class ConfigSchema
{
    public const string PublicUrl = "https://schemas.example/config-v1.schema.json";

    /// <summary>The JSON Schema document for the enabled kinds.</summary>
    public static string Build(IEnumerable<IConfigKindHandler> handlers)
    {
        // Sorting by Order and then ordinally by Kind makes the output deterministic: the same
        // handlers always give identical schema text, and the Manifest area enum follows this
        // order.
        var ordered = handlers.OrderBy(h => h.Order).ThenBy(h => h.Kind, StringComparer.Ordinal).ToList();

        // A secretRef: exactly one of env/file, nothing else.
        var secretRef = new JsonObject
        {
            ["type"] = "object",
            ["description"] = "Reference to a secret resolved at apply time: an environment variable or a file (never the value itself).",
            ["additionalProperties"] = false,
            ["required"] = new JsonArray("secretRef"),
        };
        // With only env and file declared, no extra properties allowed, and one property minimum
        // and maximum, a reference holds exactly one of the two. For example,
        // {"secretRef":{"env":"X"}} passes, while an empty object or one with both keys fails.
        secretRef["properties"] = new JsonObject
        {
            ["secretRef"] = new JsonObject
            {
                ["type"] = "object",
                ["additionalProperties"] = false,
                ["minProperties"] = 1,
                ["maxProperties"] = 1,
                ["properties"] = new JsonObject
                {
                    ["env"] = new JsonObject { ["type"] = "string", ["minLength"] = 1 },
                    ["file"] = new JsonObject { ["type"] = "string", ["minLength"] = 1 },
                },
            },
        };

        // Manifest is listed first in the kind enum, ahead of every handler kind.
        var kinds = new JsonArray { "Manifest" };
        // The areas enum takes each handler's Area. Distinct with NodeEq collapses handlers that
        // share an area into one entry. Manifest's spec does not set additionalProperties to
        // false, so the schema does not reject extra spec keys for it.
        var allOf = new JsonArray(KindRule("Manifest", new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["areas"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject
                    {
                        ["enum"] = new JsonArray(ordered.Select(h => (JsonNode?)JsonValue.Create(h.Area)).Distinct(new NodeEq()).ToArray()),
                    },
                },
            },
        }, "Lists the areas this file manages; prune deletes only inside them.", false));

        foreach (var handler in ordered)
        {
            kinds.Add(handler.Kind);
            var fieldProps = new JsonObject();
            // Paths are sorted ordinally, so an undotted key such as "tls" comes before
            // "tls.cert". The first path seen for a top-level key decides its entry, and later
            // paths under that key are skipped.
            foreach (var (path, typeName) in handler.Fields.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                var top = path.Split('.')[0];
                if (fieldProps.ContainsKey(top))
                {
                    continue;          // object branch handles its children
                }
                // A dotted path whose parent is not declared makes the parent an object.
                var topType = path == top ? typeName : "object";
                // Only undotted paths can be direct secrets; dotted secret paths are handled by
                // the branches below.
                var isSecret = path == top && handler.SecretFields.Contains(path);
                // Nested secrets: the parent becomes an open object whose
                // declared children are secretRefs (everything else passes).
                var childSecrets = handler.SecretFields
                    .Where(s => s.StartsWith(top + "[].", StringComparison.Ordinal))
                    .Select(s => s[(top.Length + 3)..])
                    .ToList();
                // The cases are checked in order. A direct secret becomes a secretRef reference.
                // An object with dotted secrets below it becomes an open object whose children are
                // not checked. An array with "top[].x" secrets becomes a nullable array of objects
                // whose x is a secretRef, with other item keys allowed. Anything else is the
                // declared type or null.
                fieldProps[top] = isSecret ? new JsonObject { ["$ref"] = "#/$defs/secretRef" }
                    : topType == "object" && handler.SecretFields.Any(s => s.StartsWith(top + ".", StringComparison.Ordinal))
                        ? new JsonObject { ["type"] = "object", ["additionalProperties"] = true }
                    : topType == "array" && childSecrets.Count > 0
                        ? new JsonObject
                        {
                            ["type"] = new JsonArray("array", "null"),
                            ["items"] = new JsonObject
                            {
                                ["type"] = "object",
                                ["properties"] = new JsonObject(childSecrets.Select(f =>
                                    KeyValuePair.Create<string, JsonNode?>(f, new JsonObject { ["$ref"] = "#/$defs/secretRef" }))),
                            },
                        }
                    : new JsonObject
                    {
                        ["type"] = new JsonArray(topType, "null"),
                    };
            }
            // Undotted secrets get a secretRef property even if they are not in Fields. This
            // overwrites whatever the loop above wrote for the same key.
            foreach (var leaf in handler.SecretFields.Where(s => !s.Contains('.')))
            {
                fieldProps[leaf] = new JsonObject { ["$ref"] = "#/$defs/secretRef" };
            }
            // Because additionalProperties is false, any spec key that did not get an entry in
            // fieldProps fails validation.
            var spec = new JsonObject
            {
                ["type"] = "object",
                ["additionalProperties"] = false,   // unknown fields fail before plan
                ["properties"] = fieldProps,
            };
            allOf.Add(KindRule(handler.Kind, spec, handler.Description, handler.Singleton));
        }

        // The base schema requires apiVersion, kind and metadata but not spec. It only requires
        // spec to be an object; the per-kind limits come from allOf.
        var schema = new JsonObject
        {
            ["$schema"] = "https://json-schema.org/draft/2020-12/schema",
            ["$id"] = PublicUrl,
            ["title"] = "evribex configuration document (evribex/v1)",
            ["description"] = "One document of a evribex configuration file. Files hold several documents separated by '---'.",
            ["type"] = "object",
            ["required"] = new JsonArray("apiVersion", "kind", "metadata"),
            ["additionalProperties"] = false,
            ["properties"] = new JsonObject
            {
                ["apiVersion"] = new JsonObject { ["const"] = "evribex/v1" },
                ["kind"] = new JsonObject { ["enum"] = kinds },
                ["metadata"] = new JsonObject
                {
                    ["type"] = "object",
                    ["required"] = new JsonArray("name"),
                    ["additionalProperties"] = false,
                    ["properties"] = new JsonObject
                    {
                        ["name"] = new JsonObject { ["type"] = "string", ["minLength"] = 1 },
                    },
                },
                ["spec"] = new JsonObject { ["type"] = "object" },
            },
            ["allOf"] = allOf,
            ["$defs"] = new JsonObject { ["secretRef"] = secretRef },
        };
        return schema.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Adds the description to the given spec object itself, then wraps it so the rule applies only
    /// when kind equals the given kind.
    /// </summary>
    private static JsonObject KindRule(string kind, JsonObject spec, string description, bool singleton)
    {
        spec["description"] = description;
        var rule = new JsonObject { ["properties"] = new JsonObject { ["spec"] = spec } };
        // For singletons, the then-branch also pins metadata.name.
        if (singleton)
        {
            // A singleton's metadata.name must stay 'server'.
            ((JsonObject)rule["properties"]!)["metadata"] = new JsonObject
            {
                ["properties"] = new JsonObject { ["name"] = new JsonObject { ["const"] = "server" } },
            };
        }
        return new JsonObject
        {
            ["if"] = new JsonObject { ["properties"] = new JsonObject { ["kind"] = new JsonObject { ["const"] = kind } } },
            ["then"] = rule,
        };
    }

    /// <summary>Structural checks beyond the schema: unknown kinds and fields.</summary>
    public static List<ConfigIssue> ValidateStructure(ConfigDocumentSet set, IReadOnlyDictionary<string, IConfigKindHandler> byKind)
    {
        // Starts from the set's existing errors, so the result lists load errors first and
        // structural issues after them.
        var issues = new List<ConfigIssue>(set.Errors);
        foreach (var resource in set.Resources)
        {
            // An unknown kind gives one issue, and that resource's fields are not checked.
            if (!byKind.TryGetValue(resource.Kind, out var handler))
            {
                issues.Add(ConfigIssue.Error("Unknown kind.", resource.Kind, resource.Name, null, resource.Source));
                continue;
            }
            foreach (var (key, value) in resource.Spec)
            {
                // A key counts as known if it is a declared field, a secret field, or the parent
                // of a dotted field; for example, "tls" is known when "tls.cert" is declared. Only
                // top-level spec keys are checked here.
                var known = handler.Fields.ContainsKey(key)
                    || handler.SecretFields.Contains(key)
                    || handler.Fields.Keys.Any(f => f.StartsWith(key + ".", StringComparison.Ordinal));
                if (!known)
                {
                    issues.Add(ConfigIssue.Error("Unknown field.", resource.Kind, resource.Name, key, resource.Source));
                    continue;
                }
                // Types are checked only for keys in Fields. Null values and secret references
                // pass, which matches the nullable types in the schema. Keys that are only secrets
                // are not type-checked.
                if (handler.Fields.TryGetValue(key, out var type) && value is not null
                    && !ConfigJson.IsSecretRef(value) && !TypeMatches(type, value))
                {
                    issues.Add(ConfigIssue.Error($"Expected {type}.", resource.Kind, resource.Name, key, resource.Source));
                }
            }
        }
        return issues;
    }

    /// <summary>
    /// "integer" accepts any number with no fractional part, so 3.0 passes and 3.5 fails. A type
    /// name not listed here accepts any value.
    /// </summary>
    private static bool TypeMatches(string type, JsonNode value) => type switch
    {
        "string" => value is JsonValue v && v.TryGetValue<string>(out _),
        "boolean" => value is JsonValue v && v.TryGetValue<bool>(out _),
        "integer" => value is JsonValue v && ConfigJson.TryNumber(v, out var d) && d == decimal.Truncate(d),
        "number" => value is JsonValue v && ConfigJson.TryNumber(v, out _),
        "array" => value is JsonArray,
        "object" => value is JsonObject,
        _ => true,
    };

    /// <summary>Canonical-JSON equality as a comparer, for LINQ Distinct.</summary>
    private sealed class NodeEq : IEqualityComparer<JsonNode?>
    {
        /// <summary>
        /// Equals defers to ConfigJson.Equal, so equality is decided by that helper rather than by
        /// node identity.
        /// </summary>
        public bool Equals(JsonNode? x, JsonNode? y) => ConfigJson.Equal(x, y);
        /// <summary>
        /// Hashes the canonical text with ordinal comparison; Distinct groups by this hash before
        /// it calls Equals.
        /// </summary>
        public int GetHashCode(JsonNode? obj) => ConfigJson.Canonical(obj).GetHashCode(StringComparison.Ordinal);
    }
}
