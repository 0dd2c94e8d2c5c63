/*
 * Names the 32-bit markers and meta-properties of a fast-transfer/ICS stream; each is a full tag
 * with the property id in the high 16 bits and the value type in the low 16 bits, e.g.
 * StartMessage 0x400C0003 has id 0x400C.
 */
namespace Evribex.Protocols.Mapi.Ics
{
    // Fast-transfer stream markers and ICS meta-properties.
    public static class FxTag
    {
        public const uint StartTopFld                 = 0x40090003;
        /// <summary>
        /// EndFolder is the only folder end marker defined in this class; StartTopFld and
        /// StartSubFld have no separate closing markers.
        /// </summary>
        public const uint EndFolder                   = 0x400B0003;
        public const uint StartSubFld                 = 0x400A0003;
        public const uint StartMessage                = 0x400C0003;
        /// <summary>
        /// StartMessage and StartFAIMsg share this one end marker; no FAI-specific end marker is
        /// defined.
        /// </summary>
        public const uint EndMessage                  = 0x400D0003;
        public const uint StartFAIMsg                 = 0x40100003;
        public const uint StartEmbed                  = 0x40010003;
        public const uint EndEmbed                    = 0x40020003;
        /// <summary>
        /// Recipient, attachment and embedded-message markers pair as StartRecip/EndToRecip,
        /// NewAttach/EndAttach and StartEmbed/EndEmbed.
        /// </summary>
        public const uint StartRecip                  = 0x40030003;
        public const uint EndToRecip                  = 0x40040003;
        public const uint NewAttach                   = 0x40000003;
        public const uint EndAttach                   = 0x400E0003;
        public const uint IncrSyncChg                 = 0x40120003;
        public const uint IncrSyncChgPartial          = 0x407D0003;
        public const uint IncrSyncDel                 = 0x40130003;
        public const uint IncrSyncEnd                 = 0x40140003;
        public const uint IncrSyncRead                = 0x402F0003;
        public const uint IncrSyncStateBegin          = 0x403A0003;
        public const uint IncrSyncStateEnd            = 0x403B0003;
        public const uint IncrSyncProgressMode        = 0x4074000B;
        public const uint IncrSyncProgressPerMsg      = 0x4075000B;
        public const uint IncrSyncMessage             = 0x40150003;
        public const uint IncrSyncGroupInfo           = 0x407B0102;
        public const uint FXErrorInfo                 = 0x40180003;
        /// <summary>
        /// MetaTagIdsetGiven exists under two tags with the same id 0x4017 and different low
        /// halves, so matching by full tag must check both.
        /// </summary>
        public const uint MetaTagIdsetGiven           = 0x40170003;
        public const uint MetaTagIdsetGivenBinary     = 0x40170102;
        public const uint MetaTagCnsetSeen            = 0x67960102;
        public const uint MetaTagCnsetSeenFAI         = 0x67DA0102;
        public const uint MetaTagCnsetRead            = 0x67D20102;
        public const uint MetaTagIdsetDeleted         = 0x67E50102;
        public const uint MetaTagIdsetNoLongerInScope = 0x40210102;
        public const uint MetaTagIdsetExpired         = 0x67930102;
        public const uint MetaTagIdsetRead            = 0x402D0102;
        public const uint MetaTagIdsetUnread          = 0x402E0102;
        public const uint MetaTagFXDelProp            = 0x40160003;
        public const uint MetaTagEcWarning            = 0x400F0003;
        public const uint MetaTagNewFXFolder          = 0x40110102;
        public const uint MetaTagDnPrefix             = 0x4008001E;
        public const uint PidTagAssociated            = 0x67AA000B;
        /// <summary>
        /// PidTagMessageRecipients equals PropTags.MessageRecipients (0x0E12000D), so either
        /// constant matches the same tag.
        /// </summary>
        public const uint PidTagMessageRecipients     = 0x0E12000D;
        public const uint PidTagMessageAttachments    = 0x0E13000D;
    }
}
