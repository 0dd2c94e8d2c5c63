/*
 * Holds the configuration for active spam defense and turns it into one effective policy per
 * message. A global policy sets every value, and per-domain and per-account overrides may replace
 * some of them, where a null value means the override does not set it. Normalized() cleans the
 * whole tree by canonicalising mode strings, clamping numbers and rekeying the override maps.
 * Resolve() then merges the scopes for a single domain and account, with the account beating the
 * domain and the domain beating the global policy. The two static helper classes map free-form
 * mode text onto the canonical constants that both steps rely on.
 */
using System;
using System.Collections.Generic;

namespace Evribex.Security.Spam;

/// <summary>Adaptive gatekeeper strictness modes.</summary>
public static class GatekeeperStrictnessModes
{
    /// <summary>
    /// The values below are the canonical spellings that Normalize returns, so normalized values
    /// can be compared with == as well as with case-insensitive equality.
    /// </summary>
    public const string Conservative = "Conservative";
    public const string Balanced = "Balanced";
    public const string Strict = "Strict";
    public const string AllUnknown = "AllUnknown";
    public const string Custom = "Custom";

    /// <summary>
    /// Matches the trimmed input against the five modes without regard to case and returns the
    /// canonical constant. Blank input falls back to AllUnknown when legacyChallengeAll is set and
    /// to Conservative otherwise. Unrecognised text always becomes Conservative, even when
    /// legacyChallengeAll is set, so the flag only changes the result for blank input.
    /// </summary>
    public static string Normalize(string? raw, bool legacyChallengeAll = false)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return legacyChallengeAll ? AllUnknown : Conservative;
        var t = raw.Trim();
        return t switch
        {
            _ when t.Equals(Conservative, StringComparison.OrdinalIgnoreCase) => Conservative,
            _ when t.Equals(Balanced, StringComparison.OrdinalIgnoreCase) => Balanced,
            _ when t.Equals(Strict, StringComparison.OrdinalIgnoreCase) => Strict,
            _ when t.Equals(AllUnknown, StringComparison.OrdinalIgnoreCase) => AllUnknown,
            _ when t.Equals(Custom, StringComparison.OrdinalIgnoreCase) => Custom,
            _ => Conservative
        };
    }
}

/// <summary>
/// Canonical fallback actions, which are case-folded in the same way as the strictness modes.
/// </summary>
public static class GatekeeperFallbackActions
{
    public const string DeliverToJunk = "DeliverToJunk";
    public const string DirectToJunk = "DirectToJunk";
    public const string Reject = "Reject";

    /// <summary>
    /// Blank and unrecognised input become DeliverToJunk. The extra spelling "RejectOrDrop" is
    /// accepted as an alias and folds into Reject. For example, " rejectordrop " trims, matches
    /// without regard to case and returns "Reject".
    /// </summary>
    public static string Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return DeliverToJunk;
        var t = raw.Trim();
        return t switch
        {
            _ when t.Equals(DeliverToJunk, StringComparison.OrdinalIgnoreCase) => DeliverToJunk,
            _ when t.Equals(DirectToJunk, StringComparison.OrdinalIgnoreCase) => DirectToJunk,
            _ when t.Equals(Reject, StringComparison.OrdinalIgnoreCase)
                || t.Equals("RejectOrDrop", StringComparison.OrdinalIgnoreCase) => Reject,
            _ => DeliverToJunk
        };
    }
}

/// <summary>Active Spam Defense — gatekeeper + attachment disarmament.</summary>
public sealed class ActiveSpamDefenseOptions
{
    /// <summary>
    /// The base layer of the merge. Resolve() substitutes a default policy when this is null.
    /// </summary>
    public GlobalActiveDefensePolicy Global { get; set; } = new();
    /// <summary>
    /// Keyed by domain name with a case-insensitive comparer. Resolve() looks keys up after
    /// trimming whitespace and dots, so stored keys only match reliably once Normalized() has
    /// trimmed them the same way.
    /// </summary>
    public Dictionary<string, ScopedActiveDefenseOverride> Domains { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed either by a principal GUID in "D" format or by an email address, with both forms
    /// case-insensitive. Resolve() tries the GUID key first.
    /// </summary>
    public Dictionary<string, ScopedActiveDefenseOverride> Accounts { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a new options object and leaves this one unchanged. Domain keys lose surrounding
    /// whitespace and dots and are lowercased, so " .Example.COM. " becomes "example.com". Account
    /// keys are only trimmed and lowercased. Entries are dropped when the key ends up empty, the
    /// override is null or the override sets nothing. When two raw keys normalize to the same key,
    /// the later one in enumeration order overwrites the earlier one.
    /// </summary>
    public ActiveSpamDefenseOptions Normalized()
    {
        var output = new ActiveSpamDefenseOptions
        {
            Global = (Global ?? new GlobalActiveDefensePolicy()).Normalized(),
            Domains = new Dictionary<string, ScopedActiveDefenseOverride>(StringComparer.OrdinalIgnoreCase),
            Accounts = new Dictionary<string, ScopedActiveDefenseOverride>(StringComparer.OrdinalIgnoreCase)
        };

        if (Domains is not null)
        {
            foreach (var (rawKey, raw) in Domains)
            {
                var key = (rawKey ?? "").Trim().Trim('.').ToLowerInvariant();
                // IsEmpty ignores Label, so an override that carries only a label is discarded
                // here.
                if (key.Length == 0 || raw is null || raw.IsEmpty()) continue;
                output.Domains[key] = raw.Normalized();
            }
        }

        if (Accounts is not null)
        {
            foreach (var (rawKey, raw) in Accounts)
            {
                var key = (rawKey ?? "").Trim().ToLowerInvariant();
                if (key.Length == 0 || raw is null || raw.IsEmpty()) continue;
                output.Accounts[key] = raw.Normalized();
            }
        }

        return output;
    }

    /// <summary>Merge global → optional domain → optional account overrides.</summary>
    public EffectiveActiveDefensePolicy Resolve(
        string domainName,
        Guid? principalId = null,
        string? accountEmail = null)
    {
        // A null override means "not set", so the first non-null value from the narrowest scope
        // wins. For example, with global true, domain null and account false, the result is false.
        bool Pick(bool globalVal, bool? domVal, bool? accVal) =>
            accVal ?? domVal ?? globalVal;

        // Normalizing the global policy first guarantees that its strictness and fallback strings
        // are canonical and non-blank, so the string picks below always yield a value.
        var g = (Global ?? new GlobalActiveDefensePolicy()).Normalized();
        ScopedActiveDefenseOverride? dom = null;
        if (!string.IsNullOrWhiteSpace(domainName))
        {
            var key = domainName.Trim().Trim('.').ToLowerInvariant();
            Domains.TryGetValue(key, out dom);
        }

        ScopedActiveDefenseOverride? acc = null;
        // Guid.Empty is excluded so that an unset principal never matches a stored key. The "D"
        // format gives lowercase hyphenated hex, and the comparer makes the key case-insensitive
        // anyway.
        if (principalId is { } id && id != Guid.Empty
            && Accounts.TryGetValue(id.ToString("D"), out var byGuid))
            acc = byGuid;
        // The email lookup is only a fallback, so when the GUID key also matches, an entry keyed
        // by the GUID hides one keyed by the email.
        if (acc is null && !string.IsNullOrWhiteSpace(accountEmail)
            && Accounts.TryGetValue(accountEmail.Trim().ToLowerInvariant(), out var byEmail))
            acc = byEmail;

        // The challenge flag and the strictness mode influence each other, so both are resolved
        // before the record is built.
        var challengeUnknown = Pick(g.ChallengeAllUnknownSenders, dom?.ChallengeAllUnknownSenders, acc?.ChallengeAllUnknownSenders);
        var strictnessRaw = PickFirstNonBlank(g.GatekeeperStrictness, dom?.GatekeeperStrictness, acc?.GatekeeperStrictness);
        // A resolved Conservative mode together with the challenge-all flag is promoted to
        // AllUnknown. For example, with global ChallengeAllUnknownSenders true and strictness
        // Conservative, the result is AllUnknown.
        var strictness = challengeUnknown && string.Equals(strictnessRaw, GatekeeperStrictnessModes.Conservative, StringComparison.OrdinalIgnoreCase)
            ? GatekeeperStrictnessModes.AllUnknown
            : GatekeeperStrictnessModes.Normalize(strictnessRaw, challengeUnknown);
        // The reverse coupling also holds: if any scope selects AllUnknown, the effective
        // challenge flag is forced on even when a narrower scope set it to false.
        if (strictness == GatekeeperStrictnessModes.AllUnknown)
            challengeUnknown = true;

        var fallback = GatekeeperFallbackActions.Normalize(
            PickFirstNonBlank(g.GatekeeperFallbackAction, dom?.GatekeeperFallbackAction, acc?.GatekeeperFallbackAction));
        // Because the global policy was normalized, GatekeeperHoldHours is already between 1 and
        // 720 here. The days × 24 branch only mirrors the rule used in
        // GlobalActiveDefensePolicy.Normalized.
        var hLegacy = g.GatekeeperHoldHours > 0 ? Math.Clamp(g.GatekeeperHoldHours, 1, 720) : Math.Clamp(g.GatekeeperHoldDays * 24, 1, 720);

        return new EffectiveActiveDefensePolicy(
            HumanGatekeeper: Pick(g.HumanGatekeeper, dom?.HumanGatekeeper, acc?.HumanGatekeeper),
            ChallengeAllUnknownSenders: challengeUnknown,
            GatekeeperStrictness: strictness,
            GatekeeperFallbackAction: fallback,
            GatekeeperMinScore: Math.Clamp(
                acc?.GatekeeperMinScore ?? dom?.GatekeeperMinScore ?? g.GatekeeperMinScore, 0d, 15d),
            GatekeeperMinSuspiciousHits: Math.Clamp(
                acc?.GatekeeperMinSuspiciousHits ?? dom?.GatekeeperMinSuspiciousHits ?? g.GatekeeperMinSuspiciousHits, 0, 5),
            GatekeeperTriggerOnPhishing: Pick(g.GatekeeperTriggerOnPhishing, dom?.GatekeeperTriggerOnPhishing, acc?.GatekeeperTriggerOnPhishing),
            GatekeeperTriggerOnAuthFail: Pick(g.GatekeeperTriggerOnAuthFail, dom?.GatekeeperTriggerOnAuthFail, acc?.GatekeeperTriggerOnAuthFail),
            GatekeeperTriggerOnQrClicktrap: Pick(g.GatekeeperTriggerOnQrClicktrap, dom?.GatekeeperTriggerOnQrClicktrap, acc?.GatekeeperTriggerOnQrClicktrap),
            GatekeeperTriggerOnReputation: Pick(g.GatekeeperTriggerOnReputation, dom?.GatekeeperTriggerOnReputation, acc?.GatekeeperTriggerOnReputation),
            GatekeeperHoldDays: Math.Clamp(g.GatekeeperHoldDays, 1, 30),
            GatekeeperHoldHours: hLegacy,
            GatekeeperSendVerifiedChallengeMail: g.GatekeeperSendVerifiedChallengeMail,
            DeliverToSpamInsteadOfReject: Pick(g.DeliverToSpamInsteadOfReject, dom?.DeliverToSpamInsteadOfReject, acc?.DeliverToSpamInsteadOfReject),
            SenderReachabilityCallout: Pick(g.SenderReachabilityCallout, dom?.SenderReachabilityCallout, acc?.SenderReachabilityCallout),
            SenderSmtpRcptProbe: Pick(g.SenderSmtpRcptProbe, dom?.SenderSmtpRcptProbe, acc?.SenderSmtpRcptProbe),
            RejectFakeNullSender: Pick(g.RejectFakeNullSender, dom?.RejectFakeNullSender, acc?.RejectFakeNullSender),
            OutboundTrustAndReplyGuard: Pick(g.OutboundTrustAndReplyGuard, dom?.OutboundTrustAndReplyGuard, acc?.OutboundTrustAndReplyGuard),
            CampaignVacuumSweep: Pick(g.CampaignVacuumSweep, dom?.CampaignVacuumSweep, acc?.CampaignVacuumSweep),
            GreetpauseAndTarpit: Pick(g.GreetpauseAndTarpit, dom?.GreetpauseAndTarpit, acc?.GreetpauseAndTarpit),
            GreetpauseDelayMs: Math.Clamp(g.GreetpauseDelayMs, 200, 10_000),
            ProgressiveTarpitStepMs: Math.Clamp(g.ProgressiveTarpitStepMs, 250, 10_000),
            FirstContactScreener: Pick(g.FirstContactScreener, dom?.FirstContactScreener, acc?.FirstContactScreener),
            QrAndClicktrapGuard: Pick(g.QrAndClicktrapGuard, dom?.QrAndClicktrapGuard, acc?.QrAndClicktrapGuard),
            TimeOfClickLinkShield: Pick(g.TimeOfClickLinkShield, dom?.TimeOfClickLinkShield, acc?.TimeOfClickLinkShield),
            SelfHealingCanaryTraps: Pick(g.SelfHealingCanaryTraps, dom?.SelfHealingCanaryTraps, acc?.SelfHealingCanaryTraps),
            AliasLeakAndDeobfuscation: Pick(g.AliasLeakAndDeobfuscation, dom?.AliasLeakAndDeobfuscation, acc?.AliasLeakAndDeobfuscation),
            SimHashMaxHammingDistance: Math.Clamp(g.SimHashMaxHammingDistance, 2, 16),
            SwarmThresholdMailboxes: Math.Clamp(g.SwarmThresholdMailboxes, 1, 20),
            CalloutTimeoutMs: Math.Clamp(g.CalloutTimeoutMs, 800, 8000),
            AttachmentSandboxAndGuard: Pick(g.AttachmentSandboxAndGuard, dom?.AttachmentSandboxAndGuard, acc?.AttachmentSandboxAndGuard),
            AttachmentCloudHashLookup: Pick(g.AttachmentCloudHashLookup, dom?.AttachmentCloudHashLookup, acc?.AttachmentCloudHashLookup),
            AttachmentDeepMacroAndPdfInspection: Pick(g.AttachmentDeepMacroAndPdfInspection, dom?.AttachmentDeepMacroAndPdfInspection, acc?.AttachmentDeepMacroAndPdfInspection),
            ContentDisarmAndReconstruction: Pick(g.ContentDisarmAndReconstruction, dom?.ContentDisarmAndReconstruction, acc?.ContentDisarmAndReconstruction),
            AttachmentAutoDisarmUntrusted: Pick(
                g.AttachmentAutoDisarmUntrusted,
                dom?.AttachmentAutoDisarmUntrusted,
                acc?.AttachmentAutoDisarmUntrusted));
    }

    /// <summary>
    /// Treats null, empty and whitespace strings as unset and prefers the account value, then the
    /// domain value, then the global value. For example, with account " ", domain "Strict" and
    /// global "Balanced", the result is "Strict". The global value is returned as is, even if it is
    /// blank.
    /// </summary>
    internal static string? PickFirstNonBlank(string? globalVal, string? domVal, string? accVal) =>
        string.IsNullOrWhiteSpace(accVal) ? (string.IsNullOrWhiteSpace(domVal) ? globalVal : domVal) : accVal;
}

/// <summary>
/// The fully specified base layer. Every property has a concrete value, and several range limits
/// are applied only by Normalized().
/// </summary>
public sealed class GlobalActiveDefensePolicy
{
    public bool HumanGatekeeper { get; set; }
    /// <summary>
    /// This flag and GatekeeperStrictness are kept consistent by Normalized(): either one set to
    /// AllUnknown semantics implies the other.
    /// </summary>
    public bool ChallengeAllUnknownSenders { get; set; }
    public string GatekeeperStrictness { get; set; } = GatekeeperStrictnessModes.Conservative;
    public string GatekeeperFallbackAction { get; set; } = GatekeeperFallbackActions.DeliverToJunk;
    /// <summary>
    /// Clamped to 0–15 by Normalized() and again by Resolve().
    /// </summary>
    public double GatekeeperMinScore { get; set; } = 3.8;
    /// <summary>
    /// Clamped to 0–5.
    /// </summary>
    public int GatekeeperMinSuspiciousHits { get; set; } = 2;
    public bool GatekeeperTriggerOnPhishing { get; set; } = true;
    public bool GatekeeperTriggerOnAuthFail { get; set; } = true;
    public bool GatekeeperTriggerOnQrClicktrap { get; set; } = true;
    public bool GatekeeperTriggerOnReputation { get; set; } = true;
    /// <summary>
    /// Clamped to 1–30 in normalized output. The hours fallback multiplies the raw, unclamped value
    /// instead.
    /// </summary>
    public int GatekeeperHoldDays { get; set; } = 3;
    /// <summary>Hours before auto-expiry of pending gatekeeper challenges. Falls back to <see cref="GatekeeperHoldDays"/> × 24 when zero.</summary>
    public int GatekeeperHoldHours { get; set; } = 24;
    public bool GatekeeperSendVerifiedChallengeMail { get; set; } = true;
    public bool DeliverToSpamInsteadOfReject { get; set; } = true;
    public bool SenderReachabilityCallout { get; set; } = true;
    public bool SenderSmtpRcptProbe { get; set; }
    public bool RejectFakeNullSender { get; set; } = true;
    /// <summary>
    /// Clamped to 800–8000 milliseconds.
    /// </summary>
    public int CalloutTimeoutMs { get; set; } = 2500;
    public bool OutboundTrustAndReplyGuard { get; set; } = true;
    public bool CampaignVacuumSweep { get; set; } = true;
    /// <summary>SimHash similarity budget (Hamming distance). Lower = stricter near-duplicate detection.</summary>
    public int SimHashMaxHammingDistance { get; set; } = 8;
    /// <summary>Distinct mailboxes receiving the same campaign before force-sweep.</summary>
    public int SwarmThresholdMailboxes { get; set; } = 2;
    public bool GreetpauseAndTarpit { get; set; } = true;
    /// <summary>
    /// Clamped to 200–10,000 milliseconds.
    /// </summary>
    public int GreetpauseDelayMs { get; set; } = 1200;
    /// <summary>
    /// Clamped to 250–10,000 milliseconds.
    /// </summary>
    public int ProgressiveTarpitStepMs { get; set; } = 1500;
    public bool FirstContactScreener { get; set; } = true;
    public bool QrAndClicktrapGuard { get; set; } = true;
    public bool TimeOfClickLinkShield { get; set; } = true;
    public bool SelfHealingCanaryTraps { get; set; } = true;
    public bool AliasLeakAndDeobfuscation { get; set; } = true;
    public bool AttachmentSandboxAndGuard { get; set; } = true;
    public bool AttachmentCloudHashLookup { get; set; } = true;
    public bool AttachmentDeepMacroAndPdfInspection { get; set; } = true;
    public bool ContentDisarmAndReconstruction { get; set; } = true;
    public bool AttachmentAutoDisarmUntrusted { get; set; }

    /// <summary>
    /// Returns a copy in which strings are canonical and numbers are within their ranges, and
    /// copies the booleans unchanged. Hold hours fall back to days × 24 when they are zero or
    /// negative, using the unclamped day count. With hours 0 and days 40, 960 is capped to 720.
    /// With hours 0 and days 0, the result is clamped up to 1. Strictness is normalized with the
    /// original challenge flag, so a blank strictness plus ChallengeAllUnknownSenders true becomes
    /// AllUnknown.
    /// </summary>
    public GlobalActiveDefensePolicy Normalized() => new()
    {
        HumanGatekeeper = HumanGatekeeper,
        ChallengeAllUnknownSenders = ChallengeAllUnknownSenders
            || string.Equals(GatekeeperStrictness, GatekeeperStrictnessModes.AllUnknown, StringComparison.OrdinalIgnoreCase),
        GatekeeperStrictness = GatekeeperStrictnessModes.Normalize(GatekeeperStrictness, ChallengeAllUnknownSenders),
        GatekeeperFallbackAction = GatekeeperFallbackActions.Normalize(GatekeeperFallbackAction),
        GatekeeperMinScore = Math.Clamp(GatekeeperMinScore, 0d, 15d),
        GatekeeperMinSuspiciousHits = Math.Clamp(GatekeeperMinSuspiciousHits, 0, 5),
        GatekeeperTriggerOnPhishing = GatekeeperTriggerOnPhishing,
        GatekeeperTriggerOnAuthFail = GatekeeperTriggerOnAuthFail,
        GatekeeperTriggerOnQrClicktrap = GatekeeperTriggerOnQrClicktrap,
        GatekeeperTriggerOnReputation = GatekeeperTriggerOnReputation,
        GatekeeperHoldDays = Math.Clamp(GatekeeperHoldDays, 1, 30),
        GatekeeperHoldHours = GatekeeperHoldHours > 0
            ? Math.Clamp(GatekeeperHoldHours, 1, 720)
            : Math.Clamp(GatekeeperHoldDays * 24, 1, 720),
        GatekeeperSendVerifiedChallengeMail = GatekeeperSendVerifiedChallengeMail,
        DeliverToSpamInsteadOfReject = DeliverToSpamInsteadOfReject,
        SenderReachabilityCallout = SenderReachabilityCallout,
        SenderSmtpRcptProbe = SenderSmtpRcptProbe,
        RejectFakeNullSender = RejectFakeNullSender,
        CalloutTimeoutMs = Math.Clamp(CalloutTimeoutMs, 800, 8000),
        OutboundTrustAndReplyGuard = OutboundTrustAndReplyGuard,
        CampaignVacuumSweep = CampaignVacuumSweep,
        SimHashMaxHammingDistance = Math.Clamp(SimHashMaxHammingDistance, 2, 16),
        SwarmThresholdMailboxes = Math.Clamp(SwarmThresholdMailboxes, 1, 20),
        GreetpauseAndTarpit = GreetpauseAndTarpit,
        GreetpauseDelayMs = Math.Clamp(GreetpauseDelayMs, 200, 10_000),
        ProgressiveTarpitStepMs = Math.Clamp(ProgressiveTarpitStepMs, 250, 10_000),
        FirstContactScreener = FirstContactScreener,
        QrAndClicktrapGuard = QrAndClicktrapGuard,
        TimeOfClickLinkShield = TimeOfClickLinkShield,
        SelfHealingCanaryTraps = SelfHealingCanaryTraps,
        AliasLeakAndDeobfuscation = AliasLeakAndDeobfuscation,
        AttachmentSandboxAndGuard = AttachmentSandboxAndGuard,
        AttachmentCloudHashLookup = AttachmentCloudHashLookup,
        AttachmentDeepMacroAndPdfInspection = AttachmentDeepMacroAndPdfInspection,
        ContentDisarmAndReconstruction = ContentDisarmAndReconstruction,
        AttachmentAutoDisarmUntrusted = AttachmentAutoDisarmUntrusted
    };
}

/// <summary>
/// A sparse layer for a domain or account in which every null or blank value inherits from the
/// broader scope. Only the gatekeeper thresholds, the modes and the on/off flags can be overridden
/// here.
/// </summary>
public sealed class ScopedActiveDefenseOverride
{
    /// <summary>
    /// A descriptive label that plays no part in merging and is ignored by IsEmpty.
    /// </summary>
    public string? Label { get; set; }
    public bool? HumanGatekeeper { get; set; }
    public bool? ChallengeAllUnknownSenders { get; set; }
    public string? GatekeeperStrictness { get; set; }
    public string? GatekeeperFallbackAction { get; set; }
    public double? GatekeeperMinScore { get; set; }
    public int? GatekeeperMinSuspiciousHits { get; set; }
    public bool? GatekeeperTriggerOnPhishing { get; set; }
    public bool? GatekeeperTriggerOnAuthFail { get; set; }
    public bool? GatekeeperTriggerOnQrClicktrap { get; set; }
    public bool? GatekeeperTriggerOnReputation { get; set; }
    public bool? DeliverToSpamInsteadOfReject { get; set; }
    public bool? SenderReachabilityCallout { get; set; }
    public bool? SenderSmtpRcptProbe { get; set; }
    public bool? RejectFakeNullSender { get; set; }
    public bool? OutboundTrustAndReplyGuard { get; set; }
    public bool? CampaignVacuumSweep { get; set; }
    public bool? GreetpauseAndTarpit { get; set; }
    public bool? FirstContactScreener { get; set; }
    public bool? QrAndClicktrapGuard { get; set; }
    public bool? TimeOfClickLinkShield { get; set; }
    public bool? SelfHealingCanaryTraps { get; set; }
    public bool? AliasLeakAndDeobfuscation { get; set; }
    public bool? AttachmentSandboxAndGuard { get; set; }
    public bool? AttachmentCloudHashLookup { get; set; }
    public bool? AttachmentDeepMacroAndPdfInspection { get; set; }
    public bool? ContentDisarmAndReconstruction { get; set; }
    public bool? AttachmentAutoDisarmUntrusted { get; set; }

    /// <summary>
    /// True when no setting would affect Resolve(). Strings count as unset when blank, matching
    /// PickFirstNonBlank, so a whitespace-only strictness does not keep an entry alive.
    /// </summary>
    public bool IsEmpty() =>
        HumanGatekeeper is null
        && ChallengeAllUnknownSenders is null
        && string.IsNullOrWhiteSpace(GatekeeperStrictness)
        && string.IsNullOrWhiteSpace(GatekeeperFallbackAction)
        && GatekeeperMinScore is null
        && GatekeeperMinSuspiciousHits is null
        && GatekeeperTriggerOnPhishing is null
        && GatekeeperTriggerOnAuthFail is null
        && GatekeeperTriggerOnQrClicktrap is null
        && GatekeeperTriggerOnReputation is null
        && DeliverToSpamInsteadOfReject is null
        && SenderReachabilityCallout is null
        && SenderSmtpRcptProbe is null
        && RejectFakeNullSender is null
        && OutboundTrustAndReplyGuard is null
        && CampaignVacuumSweep is null
        && GreetpauseAndTarpit is null
        && FirstContactScreener is null
        && QrAndClicktrapGuard is null
        && TimeOfClickLinkShield is null
        && SelfHealingCanaryTraps is null
        && AliasLeakAndDeobfuscation is null
        && AttachmentSandboxAndGuard is null
        && AttachmentCloudHashLookup is null
        && AttachmentDeepMacroAndPdfInspection is null
        && ContentDisarmAndReconstruction is null
        && AttachmentAutoDisarmUntrusted is null;

    /// <summary>
    /// Blank strings become null so that they keep inheriting from the broader scope. Non-blank
    /// strategy text is canonicalised, so an unrecognised strictness turns into Conservative and
    /// then overrides the broader scopes instead of inheriting from them. Strictness is normalized
    /// without the legacy flag, because this layer resolves the challenge flag separately. Numeric
    /// pins are clamped only when present, so null still means "inherit".
    /// </summary>
    public ScopedActiveDefenseOverride Normalized() => new()
    {
        Label = string.IsNullOrWhiteSpace(Label) ? null : Label.Trim(),
        HumanGatekeeper = HumanGatekeeper,
        ChallengeAllUnknownSenders = ChallengeAllUnknownSenders,
        GatekeeperStrictness = string.IsNullOrWhiteSpace(GatekeeperStrictness)
            ? null
            : GatekeeperStrictnessModes.Normalize(GatekeeperStrictness),
        GatekeeperFallbackAction = string.IsNullOrWhiteSpace(GatekeeperFallbackAction)
            ? null
            : GatekeeperFallbackActions.Normalize(GatekeeperFallbackAction),
        GatekeeperMinScore = GatekeeperMinScore is { } scorePin ? Math.Clamp(scorePin, 0d, 15d) : null,
        GatekeeperMinSuspiciousHits = GatekeeperMinSuspiciousHits is { } hitsPin ? Math.Clamp(hitsPin, 0, 5) : null,
        GatekeeperTriggerOnPhishing = GatekeeperTriggerOnPhishing,
        GatekeeperTriggerOnAuthFail = GatekeeperTriggerOnAuthFail,
        GatekeeperTriggerOnQrClicktrap = GatekeeperTriggerOnQrClicktrap,
        GatekeeperTriggerOnReputation = GatekeeperTriggerOnReputation,
        DeliverToSpamInsteadOfReject = DeliverToSpamInsteadOfReject,
        SenderReachabilityCallout = SenderReachabilityCallout,
        SenderSmtpRcptProbe = SenderSmtpRcptProbe,
        RejectFakeNullSender = RejectFakeNullSender,
        OutboundTrustAndReplyGuard = OutboundTrustAndReplyGuard,
        CampaignVacuumSweep = CampaignVacuumSweep,
        GreetpauseAndTarpit = GreetpauseAndTarpit,
        FirstContactScreener = FirstContactScreener,
        QrAndClicktrapGuard = QrAndClicktrapGuard,
        TimeOfClickLinkShield = TimeOfClickLinkShield,
        SelfHealingCanaryTraps = SelfHealingCanaryTraps,
        AliasLeakAndDeobfuscation = AliasLeakAndDeobfuscation,
        AttachmentSandboxAndGuard = AttachmentSandboxAndGuard,
        AttachmentCloudHashLookup = AttachmentCloudHashLookup,
        AttachmentDeepMacroAndPdfInspection = AttachmentDeepMacroAndPdfInspection,
        ContentDisarmAndReconstruction = ContentDisarmAndReconstruction,
        AttachmentAutoDisarmUntrusted = AttachmentAutoDisarmUntrusted
    };
}
