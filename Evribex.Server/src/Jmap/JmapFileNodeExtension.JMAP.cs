/*
 * Nested helper types for the extension's JMAP set handling: a mutable holder of per-item outcomes
 * and an immutable options record.
 */
using Evribex.Core.Domain;
using System.Text.Json.Nodes;
using Evribex.Protocols.Jmap;

namespace Evribex.Server.Jmap;

public sealed partial class JmapFileNodeExtension : IJmapExtension, IJmapQuotaSource
{
    /// <summary>
    /// Each property is get-only and starts empty, so callers fill these same instances rather than
    /// replacing them.
    /// </summary>
    private sealed class SetResult
    {
        public JsonObject Created { get; } = new();
        public JsonObject Updated { get; } = new();
        /// <summary>
        /// Destroyed items are a plain list with no per-item payload.
        /// </summary>
        public List<string> Destroyed { get; } = new();
        public JsonObject NotCreated { get; } = new();
        public JsonObject NotUpdated { get; } = new();
        public JsonObject NotDestroyed { get; } = new();
    }

    private sealed record SetOptions(bool RemoveChildren, string OnExists);
}
