/*
 * Defines two data records that only store values and compute nothing. The first holds a message's
 * extracted sender and reply-to parts, subject and display-name skeletons, text and HTML hashes
 * with their counts, link domains and zero-width and mixed-script findings. The second holds a
 * similarity verdict with an optional reason code and summary. Each constructor copies its
 * arguments into init-only properties, and Deconstruct hands them back in the same order. Because
 * these are records, they get compiler-generated value equality over all properties, and
 * with-expressions can copy an instance while changing chosen properties.
 */
using System.Collections.Generic;

namespace Evribex.Security.Spam
{
    // Per-message campaign fingerprint.
    public sealed record MessageCampaignFingerprint
    {
        public string? BareFromAddress { get; init; }
        public string? FromRegistrableDomain { get; init; }
        public string? DisplayNameSkeleton { get; init; }
        public string? SubjectSkeleton { get; init; }
        public ulong TextSimHash { get; init; }
        public int TextFeatureCount { get; init; }
        public ulong HtmlDomSkeletonHash { get; init; }
        public int HtmlTagCount { get; init; }
        public string? ReplyToBareAddress { get; init; }
        public string? ReplyToRegistrableDomain { get; init; }
        public string? SenderSubnetPrefix { get; init; }
        /// <summary>
        /// The list reference is stored as given, so record equality compares the two lists by
        /// reference and not by contents. Two fingerprints whose domain lists hold the same strings
        /// in separate instances are therefore not equal. The same holds for MixedScriptTokens.
        /// </summary>
        public IReadOnlyList<string> CtaLinkDomains { get; init; }
        public int MidWordZeroWidthCount { get; init; }
        public int TotalZeroWidthCount { get; init; }
        public IReadOnlyList<string> MixedScriptTokens { get; init; }

        /// <summary>
        /// Parameter order here fixes the positional order that callers passing arguments by
        /// position rely on. No argument is validated or normalized, and any string may be null.
        /// </summary>
        public MessageCampaignFingerprint(
            string? BareFromAddress, string? FromRegistrableDomain,
            string? DisplayNameSkeleton, string? SubjectSkeleton,
            ulong TextSimHash, int TextFeatureCount,
            ulong HtmlDomSkeletonHash, int HtmlTagCount,
            string? ReplyToBareAddress, string? ReplyToRegistrableDomain,
            string? SenderSubnetPrefix,
            IReadOnlyList<string> CtaLinkDomains,
            int MidWordZeroWidthCount, int TotalZeroWidthCount,
            IReadOnlyList<string> MixedScriptTokens)
        {
            this.BareFromAddress = BareFromAddress;
            this.FromRegistrableDomain = FromRegistrableDomain;
            this.DisplayNameSkeleton = DisplayNameSkeleton;
            this.SubjectSkeleton = SubjectSkeleton;
            this.TextSimHash = TextSimHash;
            this.TextFeatureCount = TextFeatureCount;
            this.HtmlDomSkeletonHash = HtmlDomSkeletonHash;
            this.HtmlTagCount = HtmlTagCount;
            this.ReplyToBareAddress = ReplyToBareAddress;
            this.ReplyToRegistrableDomain = ReplyToRegistrableDomain;
            this.SenderSubnetPrefix = SenderSubnetPrefix;
            this.CtaLinkDomains = CtaLinkDomains;
            this.MidWordZeroWidthCount = MidWordZeroWidthCount;
            this.TotalZeroWidthCount = TotalZeroWidthCount;
            this.MixedScriptTokens = MixedScriptTokens;
        }

        /// <summary>
        /// Enables positional unpacking such as var (from, domain, ...) = fingerprint, so its order
        /// must match the constructor. Swapping two parameters of the same type, such as the two
        /// int zero-width counts, would still compile but would silently hand callers the wrong
        /// values.
        /// </summary>
        public void Deconstruct(
            out string? BareFromAddress, out string? FromRegistrableDomain,
            out string? DisplayNameSkeleton, out string? SubjectSkeleton,
            out ulong TextSimHash, out int TextFeatureCount,
            out ulong HtmlDomSkeletonHash, out int HtmlTagCount,
            out string? ReplyToBareAddress, out string? ReplyToRegistrableDomain,
            out string? SenderSubnetPrefix,
            out IReadOnlyList<string> CtaLinkDomains,
            out int MidWordZeroWidthCount, out int TotalZeroWidthCount,
            out IReadOnlyList<string> MixedScriptTokens)
        {
            BareFromAddress = this.BareFromAddress;
            FromRegistrableDomain = this.FromRegistrableDomain;
            DisplayNameSkeleton = this.DisplayNameSkeleton;
            SubjectSkeleton = this.SubjectSkeleton;
            TextSimHash = this.TextSimHash;
            TextFeatureCount = this.TextFeatureCount;
            HtmlDomSkeletonHash = this.HtmlDomSkeletonHash;
            HtmlTagCount = this.HtmlTagCount;
            ReplyToBareAddress = this.ReplyToBareAddress;
            ReplyToRegistrableDomain = this.ReplyToRegistrableDomain;
            SenderSubnetPrefix = this.SenderSubnetPrefix;
            CtaLinkDomains = this.CtaLinkDomains;
            MidWordZeroWidthCount = this.MidWordZeroWidthCount;
            TotalZeroWidthCount = this.TotalZeroWidthCount;
            MixedScriptTokens = this.MixedScriptTokens;
        }
    }

    /// <summary>
    /// Holds the outcome of a similarity check. ReasonCode and Summary are both nullable, and
    /// nothing in the type ties whether they are present to IsMatch.
    /// </summary>
    public sealed record CampaignSimilarityMatch
    {
        public bool IsMatch { get; init; }
        public string? ReasonCode { get; init; }
        public string? Summary { get; init; }

        public CampaignSimilarityMatch(bool IsMatch, string? ReasonCode, string? Summary)
        {
            this.IsMatch = IsMatch;
            this.ReasonCode = ReasonCode;
            this.Summary = Summary;
        }

        /// <summary>
        /// Unpacks in constructor order, so var (isMatch, reason, summary) = match yields the three
        /// values as passed in.
        /// </summary>
        public void Deconstruct(out bool IsMatch, out string? ReasonCode, out string? Summary)
        {
            IsMatch = this.IsMatch;
            ReasonCode = this.ReasonCode;
            Summary = this.Summary;
        }
    }
}
