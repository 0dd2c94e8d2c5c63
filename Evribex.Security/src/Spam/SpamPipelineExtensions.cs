/*
 * Runs the optional anti-spam stages for one inbound message and turns each into a score delta,
 * explanation hits and, in some cases, a hard reject. The caller passes one shared hit list into
 * every stage, and each stage appends its explanations to it. Stages return either a plain delta
 * or a StageResult whose Reject is set only for spam traps in reject mode and for GeoIP policy
 * rejects. Each stage first reads its own section of the options held here and returns zero when
 * that section is null or disabled. The spam-trap and AI stages can also train the caller's FTRL
 * classifier, but never in dry-run mode. The AI gate compares the score built up so far, so it
 * only makes sense after the other stages have contributed.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Options;
using Evribex.Security.Inbound;

namespace Evribex.Security.Spam;

/// <summary>
/// Anti-spam pipeline for inbound SMTP: spam traps, trap and reported-spam reputation,
/// GeoIP/ASN filter, Pyzor digest query and the AI classifier for the grey zone.
/// No SMTP protocol types - only <see cref="InboundInspectionContext"/>/<see cref="InboundInspectionResult"/>
/// from Evribex.Security.Inbound.
///
/// The stages signal through <see cref="StageResult"/>/score deltas (explanation strings in the
/// rule hits), with a reject result for hard rejects (spam trap in reject mode, GeoIP policy).
/// Authenticated submission stays exempt.
/// </summary>
public sealed class SpamPipelineExtensions
{
    /// <summary>
    /// Read once in the constructor; every stage takes its settings and ActiveDefense defaults from
    /// this instance.
    /// </summary>
    private readonly AntiSpamAndAvOptions _opts;
    private readonly SpamTrapService _traps;
    private readonly SpamGeoIpDatabase _geoIp;
    private readonly PyzorClient _pyzor;
    private readonly AiSpamClassifier _ai;
    private readonly ReportedSpamReputationService? _reportedReputation;

    /// <summary>
    /// The AI classifier and the reported-spam service are optional. When either is null, its stage
    /// adds nothing and returns 0.
    /// </summary>
    public SpamPipelineExtensions(
        IOptions<AntiSpamAndAvOptions> options,
        SpamTrapService traps,
        SpamGeoIpDatabase geoIp,
        PyzorClient pyzor,
        AiSpamClassifier? ai = null,
        ReportedSpamReputationService? reportedReputation = null)
    {
        _traps = traps;
        _geoIp = geoIp;
        _pyzor = pyzor;
        // Can be null. ShouldAskAi checks for null, so EvaluateAiAsync never calls ClassifyAsync
        // without a classifier.
        _ai = ai!;
        _reportedReputation = reportedReputation;
        _opts = options.Value;
    }

    /// <summary>
    /// Exposes the injected services so callers can reach them through this one singleton.
    /// </summary>
    public SpamTrapService Traps => _traps;
    public SpamGeoIpDatabase GeoIp => _geoIp;
    public PyzorClient Pyzor => _pyzor;
    public AiSpamClassifier Ai => _ai;
    public ReportedSpamReputationService? ReportedReputation => _reportedReputation;

    // --- Spam traps ---------------------------------------------------------

    /// <summary>Detects whether the message was sent to a spam trap address.</summary>
    public StageResult EvaluateSpamTraps(
        InboundInspectionContext ctx,
        OnlineFtrlSpamClassifier classifier,
        bool dryRun,
        List<SpamRuleHit> hits,
        EffectiveActiveDefensePolicy? activePolicy = null,
        MessageCampaignFingerprint? precomputedFp = null)
    {
        var trap = _opts.SpamTraps;
        // A disabled trap section or an authenticated submission skips everything, including
        // training and reputation recording.
        if (trap == null || !trap.Enabled || ctx.IsAuthenticatedSubmission)
            return None;

        // Only the recipients that match a trap come back here; without one the message is not a
        // trap hit.
        var traps = _traps.MatchTraps(ctx.EnvelopeRecipients);
        if (traps.Count == 0)
            return None;

        // A per-policy setting wins; with no policy the global ActiveDefense value applies.
        var canaryTraps = activePolicy?.SelfHealingCanaryTraps ?? _opts.ActiveDefense.Global.SelfHealingCanaryTraps;
        // None of the recipients is a real mailbox
        var onlyTrapRecipients = ctx.EnvelopeRecipients.All(r => _traps.IsTrapAddress(r));

        // Only the side effects depend on dry-run. The score and reject decision below are
        // computed either way, so dry-run results match live ones.
        if (!dryRun)
        {
            // Train the local classifier with the trap message as spam
            // (dry-run suppresses the learn signal, like everywhere else)
            if (trap.TrainClassifier)
                classifier.Train(ctx.Message.Subject ?? string.Empty, ctx.Message.From.ToString(),
                    OnlineFtrlSpamClassifier.ExtractPlainText(ctx.Message), true);
            // Record IP / sender reputation
            _traps.RecordHit(ctx.RemoteIp, ctx.EnvelopeFrom);
            // Report the campaign fingerprint with the header sender (fallback: envelope sender)
            if (canaryTraps && _reportedReputation != null)
            {
                // Uses the first header From mailbox and falls back to the envelope sender when
                // the header has none.
                var reportedFromAddr = ctx.Message.From.Mailboxes.FirstOrDefault()?.Address ?? ctx.EnvelopeFrom;
                // Reuses the caller's fingerprint when given; otherwise extracts it from the
                // message and remote IP.
                var fp = precomputedFp ?? CampaignFingerprintEngine.Extract(ctx.Message, ctx.RemoteIp);
                _reportedReputation.RecordCampaignReport(reportedFromAddr, ctx.RemoteIp, true, fp, null, true, null);
            }
        }

        // The explanation lists at most three trap addresses; with five traps hit, only the first
        // three appear.
        var recipientsList = string.Join(", ", traps.Take(3));

        // Reject mode always answers 550 5.1.1 "user unknown" with a fixed score of 50, even when
        // real recipients are also present.
        if (trap.RejectMode)
        {
            hits.Add(new SpamRuleHit("SPAMTRAP_HIT", 50,
                $"Spamfalle getroffen ({recipientsList}), abgelehnt"));
            return new StageResult(50d, new InboundInspectionResult(InboundDisposition.RejectPermanent, 550, "5.1.1",
                "Recipient address rejected: user unknown", 50d));
        }

        // When every recipient is a trap, the score stays 0 and the hit text records silent
        // acceptance and discard. Mixed recipients get TrapHitScore instead.
        var score = onlyTrapRecipients ? 0d : trap.TrapHitScore;
        hits.Add(new SpamRuleHit("SPAMTRAP_HIT", score,
            onlyTrapRecipients
                ? $"Spamfalle getroffen ({recipientsList}), still angenommen und verworfen"
                : $"Spamfalle getroffen ({recipientsList}) neben echten Empfängern"));
        return new StageResult(score, null);
    }

    /// <summary>
    /// Applies the reputation penalty of the recorded trap hits: additional score delta,
    /// no reject.
    /// </summary>
    public double EvaluateTrapReputation(
        InboundInspectionContext ctx,
        List<SpamRuleHit> hits)
    {
        var trap = _opts.SpamTraps;
        if (trap == null || !trap.Enabled)
            return 0d;

        // Counts come from the hits that EvaluateSpamTraps recorded for this remote IP and
        // envelope sender.
        var reputation = _traps.GetReputation(ctx.RemoteIp, ctx.EnvelopeFrom);
        double delta = 0d;

        // Each penalty is capped at MaxPenalty on its own, so together they can reach twice that
        // cap. Example: 4 IP hits × 1.5 with MaxPenalty 5 gives min(6, 5) = 5.
        if (reputation.IpHits > 0 && trap.IpPenaltyPerHit > 0d)
        {
            var penalty = Math.Min(reputation.IpHits * trap.IpPenaltyPerHit, trap.MaxPenalty);
            delta += penalty;
            hits.Add(new SpamRuleHit("SPAMTRAP_IP_REPUTATION", penalty,
                $"IP {SpamTrapService.IpKey(ctx.RemoteIp)} hat {reputation.IpHits}x Spamfallen getroffen"));
        }

        if (reputation.SenderHits > 0 && trap.SenderPenaltyPerHit > 0d)
        {
            var penalty = Math.Min(reputation.SenderHits * trap.SenderPenaltyPerHit, trap.MaxPenalty);
            delta += penalty;
            hits.Add(new SpamRuleHit("SPAMTRAP_SENDER_REPUTATION", penalty,
                $"Absender hat {reputation.SenderHits}x Spamfallen getroffen"));
        }

        return delta;
    }

    /// <summary>
    /// Score delta of the reported-spam reputation. The campaign fingerprint is only passed on
    /// when the campaign vacuum sweep is enabled.
    /// </summary>
    public double EvaluateReportedReputation(
        InboundInspectionContext ctx,
        string? headerFromAddr,
        string? envFromAddr,
        List<SpamRuleHit> hits,
        MessageCampaignFingerprint? precomputedFp = null,
        EffectiveActiveDefensePolicy? activePolicy = null)
    {
        // Without the reported-spam service this stage contributes nothing.
        if (_reportedReputation == null)
            return 0d;

        // The policy values override the global defaults one by one.
        var campaignVacuum = activePolicy?.CampaignVacuumSweep ?? _opts.ActiveDefense.Global.CampaignVacuumSweep;
        var maxHamming = activePolicy?.SimHashMaxHammingDistance ?? _opts.ActiveDefense.Global.SimHashMaxHammingDistance;
        var swarmThreshold = activePolicy?.SwarmThresholdMailboxes ?? _opts.ActiveDefense.Global.SwarmThresholdMailboxes;
        // The fingerprint reaches the evaluation only when the campaign vacuum sweep is on;
        // otherwise null is passed even if one was precomputed.
        return _reportedReputation.Evaluate(ctx, headerFromAddr, envFromAddr, hits,
            campaignVacuum ? precomputedFp : null, maxHamming, swarmThreshold);
    }

    // --- GeoIP/ASN ----------------------------------------------------------

    public StageResult EvaluateGeoIp(
        InboundInspectionContext ctx,
        List<SpamRuleHit> hits)
    {
        var geo = _opts.GeoIp;
        // Skipped when disabled or when the database is not available.
        if (geo == null || !geo.Enabled || !_geoIp.IsAvailable)
            return None;
        // Private, loopback and unspecified addresses carry no GeoIP meaning, so they are never
        // looked up.
        if (!IsPublic(ctx.RemoteIp))
            return None;

        var info = _geoIp.Lookup(ctx.RemoteIp);
        // An address without a database record adds no hits and no score.
        if (info == null)
            return None;

        var evaluation = GeoIpRuleSet.Evaluate(info, geo);
        // Hits are recorded even when the result below is a reject.
        hits.AddRange(evaluation.Hits);

        if (evaluation.Reject)
        {
            // A rejected message gets 550 5.7.1 with the rule set's reason or a default text. The
            // delta is carried both in the stage result and in the reject result.
            return new StageResult(evaluation.ScoreDelta,
                new InboundInspectionResult(
                    InboundDisposition.RejectPermanent,
                    550,
                    "5.7.1",
                    evaluation.RejectReason ?? "Rejected by GeoIP/ASN policy",
                    evaluation.ScoreDelta));
        }

        return new StageResult(evaluation.ScoreDelta, null);
    }

    // --- Pyzor -----------------------------------------------------------------

    public async Task<double> EvaluatePyzorAsync(
        InboundInspectionContext ctx,
        List<SpamRuleHit> hits,
        CancellationToken ct)
    {
        var pyzor = _opts.Pyzor;
        if (pyzor == null || !pyzor.Enabled)
            return 0d;

        // The normalized options are used for both the query and the scoring.
        var options = pyzor.Normalized();

        string? digest;
        try
        {
            // A failed digest computation returns 0 without a hit, while cancellation still
            // propagates.
            digest = PyzorDigest.Compute(ctx.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return 0d;
        }

        // With no digest there is nothing to query.
        if (digest == null)
            return 0d;

        var check = await _pyzor.CheckAsync(digest, options, ct).ConfigureAwait(false);
        // A null result counts as an unreachable server: the failure is recorded as a zero-score
        // hit and does not change the score.
        if (check == null)
        {
            hits.Add(new SpamRuleHit(
                "PYZOR_UNREACHABLE",
                0d,
                $"Pyzor-Server {options.Server} nicht erreichbar"));
            return 0d;
        }

        // Null means the report and whitelist counts do not justify a score. The counts are still
        // logged as PYZOR_CLEAN.
        var scored = PyzorClient.Score(check, options);
        if (scored == null)
        {
            hits.Add(new SpamRuleHit(
                "PYZOR_CLEAN",
                0d,
                $"Pyzor: {check.Count}x gemeldet, Whitelist {check.WhitelistCount}"));
            return 0d;
        }

        hits.Add(scored);
        return scored.ScoreDelta;
    }

    // --- AI classification (grey zone) ----------------------------------------

    /// <summary>
    /// Whether this message's score lies in the grey zone in which the AI is asked
    /// (only when enabled; authenticated submission and allowlisted messages excluded).
    /// </summary>
    public bool ShouldAskAi(InboundInspectionContext ctx, double score, bool allowlisted)
    {
        var opts = _opts.AiClassifier;
        // The grey zone is half-open. With GreyZoneMin 3 and GreyZoneMax 6, a score of 3 asks the
        // AI and a score of 6 does not.
        return _ai != null
            && opts != null && opts.Enabled
            && !ctx.IsAuthenticatedSubmission
            && !allowlisted
            && score >= opts.GreyZoneMin
            && score < opts.GreyZoneMax;
    }

    /// <summary>
    /// Classifies the message via the AI and returns its score delta (negative for a
    /// "ham" verdict). Errors/timeouts produce a skip hit and no delta.
    /// </summary>
    public async Task<double> EvaluateAiAsync(
        InboundInspectionContext ctx,
        double score,
        bool allowlisted,
        OnlineFtrlSpamClassifier classifier,
        bool dryRun,
        List<SpamRuleHit> hits,
        CancellationToken ct)
    {
        if (!ShouldAskAi(ctx, score, allowlisted))
            return 0d;

        // ShouldAskAi already required AiClassifier to be non-null.
        var opts = _opts.AiClassifier!.Normalized();

        AiSpamOutcome outcome;
        try
        {
            // The hits collected by earlier stages go to the classifier as context.
            outcome = await _ai.ClassifyAsync(ctx, hits, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested || ex is not OperationCanceledException)
        {
            // Any failure becomes a skip outcome carrying the exception message. Only an
            // OperationCanceledException raised while ct is cancelled propagates, so a
            // cancellation from another source is treated as a skip.
            outcome = new AiSpamOutcome(null, ex.Message);
        }

        var classification = outcome.Result;
        // Without a classification the earlier score stands and only the skip reason is recorded.
        if (classification is null)
        {
            hits.Add(new SpamRuleHit("AI_CLASSIFIER_SKIPPED", 0d,
                $"KI-Klassifizierer: {outcome.SkipReason}; normales Ergebnis gilt"));
            return 0d;
        }

        var via = $"{classification.Provider}/{classification.Model}"
                  + (classification.Escalated ? ", eskaliert" : string.Empty);

        // A verdict below MinConfidence is logged with zero delta and triggers no training.
        if (classification.Confidence < opts.MinConfidence)
        {
            hits.Add(new SpamRuleHit("AI_CLASSIFIER", 0d,
                $"KI ({via}): {classification.Verdict.ToString().ToLowerInvariant()} {classification.Confidence:P0}, zu unsicher. {classification.Reason}".Trim()));
            return 0d;
        }

        // The configured score is scaled by confidence, and ham is negated. Example: HamScore 2 at
        // confidence 0.9 gives -1.8; SpamScore 4 at 0.85 gives 3.4.
        var delta = classification.Verdict switch
        {
            AiSpamVerdict.Spam => opts.SpamScore * classification.Confidence,
            AiSpamVerdict.Phishing => opts.PhishingScore * classification.Confidence,
            _ => -opts.HamScore * classification.Confidence
        };
        // The rounded value is used for both the hit and the return value.
        delta = Math.Round(delta, 2);

        hits.Add(new SpamRuleHit("AI_CLASSIFIER", delta,
            $"KI ({via}): {classification.Verdict.ToString().ToLowerInvariant()} {classification.Confidence:P0}. {classification.Reason}".Trim()));

        // Training also needs TrainFtrl and confidence at or above TrainMinConfidence. Spam and
        // phishing verdicts both train as spam.
        if (!dryRun && opts.TrainFtrl && classification.Confidence >= opts.TrainMinConfidence)
        {
            classifier.Train(ctx.Message.Subject ?? string.Empty, ctx.Message.From.ToString(),
                OnlineFtrlSpamClassifier.ExtractPlainText(ctx.Message), classification.Verdict != AiSpamVerdict.Ham);
        }

        return delta;
    }

    // --- Helper functions --------------------------------------------------

    private static bool IsPublic(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();

        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any))
            return false;

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            if (b[0] == 10 || b[0] == 127)
                return false;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                return false;
            if (b[0] == 192 && b[1] == 168)
                return false;
            if (b[0] == 169 && b[1] == 254)
                return false;
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                return false;
            return true;
        }

        // Every other IPv6 address except link-local, site-local and unique-local counts as
        // public.
        return !ip.IsIPv6LinkLocal && !ip.IsIPv6SiteLocal && !ip.IsIPv6UniqueLocal;
    }

    /// <summary>
    /// A shared zero-delta result without a reject, returned by stages that skip or find nothing.
    /// </summary>
    private static readonly StageResult None = new(0, null);

    /// <summary>Result of a pipeline stage that may signal a hard reject.</summary>
    public sealed record StageResult(double ScoreDelta, InboundInspectionResult? Reject);
}

/// <summary>Reputation of a host/sender based on spam-trap hits.</summary>
public sealed record SpamTrapReputation(int IpHits, int SenderHits);

/// <summary>Current state of the spam-trap service.</summary>
public sealed record SpamTrapStats(
    long TotalTrapHits,
    int TrackedIps,
    int TrackedSenders,
    DateTimeOffset? LastHitUtc);
