using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Auth;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Storage.Caching;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Evribex.Server.Endpoints;

/// <summary>
/// REST endpoints for Proactive Resilience — transactional send endpoint, policy
/// configuration, API key management, and Visual Guardrail (banner preview).
/// </summary>
public static partial class TransactionalSendEndpoints
{
    /// <summary>
    /// S∞ request-tier context passed across a bulk transactional request.
    /// Allows pre-resolving server-wide and application-specific identities once per HTTP call.
    /// </summary>
    internal sealed class BatchSendContext
    {
        /// <summary>
        /// Kept apart from the hint so a null hint can still show that resolution already ran for
        /// this batch, not that it never happened.
        /// </summary>
        public bool DefaultApiKeySenderResolved { get; init; }
        public string? DefaultApiKeySenderHint { get; init; }
        /// <summary>
        /// Init-only, so every send in the batch reads the same snapshot; null when none was
        /// supplied.
        /// </summary>
        public ReputationShieldSnapshotDto? ReputationSnapshot { get; init; }
        /// <summary>
        /// Key comparison is whatever comparer the creator built this dictionary with, unlike the
        /// case-insensitive DKIM cache below; null and an empty dictionary are distinct states.
        /// </summary>
        public Dictionary<string, Evribex.Storage.Delivery.DeliverySuppressionRecord>? PreloadedAppSuppressions { get; init; }

        /// <summary>S∞ memoizes the DKIM-signing readiness verdict per sender domain within a request-tier batch.</summary>
        public Dictionary<string, (bool Ready, string? Hint)> DkimReadinessCache { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
