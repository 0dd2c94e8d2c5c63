/*
 * Holds the 16-bit property ids matched against PST property contexts; a full MAPI tag's id is its
 * high half, so PropTags.Subject 0x0037001F >> 16 gives 0x0037, which is PstTag.Subject.
 */
namespace Evribex.Protocols.Migration.Pst
{
    // Property ids (without the type half) read from PST property contexts.
    public static class PstTag
    {
        /// <summary>
        /// Ids run mostly in ascending order; RecipientType 0x0C15 and AttachSize 0x0E20 sit out of
        /// sequence, so check the whole class for an existing id before adding one.
        /// </summary>
        public const ushort Importance                  = 0x0017;
        public const ushort MessageClass                = 0x001A;
        public const ushort Priority                    = 0x0026;
        public const ushort ReadReceiptRequested        = 0x0029;
        public const ushort Subject                     = 0x0037;
        public const ushort ClientSubmitTime            = 0x0039;
        public const ushort SentRepresentingSearchKey   = 0x003B;
        public const ushort SentRepresentingName        = 0x0042;
        public const ushort SentRepresentingAddrType    = 0x0064;
        /// <summary>
        /// Names here can differ from PropTags: SentRepresentingEmail matches
        /// PropTags.SentRepresentingEmailAddress and AddrType matches PropTags.AddressType, each by
        /// the same id.
        /// </summary>
        public const ushort SentRepresentingEmail       = 0x0065;
        public const ushort TransportMessageHeaders     = 0x007D;
        public const ushort SenderName                  = 0x0C1A;
        public const ushort SenderAddrType              = 0x0C1E;
        public const ushort SenderEmail                 = 0x0C1F;
        /// <summary>
        /// Listed after SenderEmail, though its id 0x0C15 is lower.
        /// </summary>
        public const ushort RecipientType               = 0x0C15;
        public const ushort DisplayBcc                  = 0x0E02;
        public const ushort DisplayCc                   = 0x0E03;
        public const ushort DisplayTo                   = 0x0E04;
        public const ushort MessageDeliveryTime         = 0x0E06;
        public const ushort MessageFlags                = 0x0E07;
        /// <summary>
        /// Because the type half is dropped, one id matches a property under any value type: 0x0E08
        /// covers both PropTags.MessageSize (0x0E080003) and PropTags.MessageSizeExtended
        /// (0x0E080014).
        /// </summary>
        public const ushort MessageSize                 = 0x0E08;
        /// <summary>
        /// Matches the id whatever the type half is, as with PropTags.Body 0x1000001F.
        /// </summary>
        public const ushort Body                        = 0x1000;
        public const ushort RtfCompressed               = 0x1009;
        public const ushort Html                        = 0x1013;
        public const ushort NativeBody                  = 0x1016;
        public const ushort InternetMessageId           = 0x1035;
        public const ushort InternetReferences          = 0x1039;
        public const ushort InReplyToId                 = 0x1042;
        public const ushort LastVerbExecuted            = 0x1081;
        public const ushort FlagStatus                  = 0x1090;
        public const ushort DisplayName                 = 0x3001;
        public const ushort AddrType                    = 0x3002;
        public const ushort EmailAddress                = 0x3003;
        public const ushort CreationTime                = 0x3007;
        public const ushort LastModificationTime        = 0x3008;
        /// <summary>
        /// The store ids reuse the ids of PropTags' entry-id tags: StoreIpmSubtree 0x35E0 is the id
        /// of PropTags.IpmSubtreeEntryId 0x35E00102, and IpmAppointment through
        /// AdditionalRenEntryIds match PropTags' Ipm*EntryId and AdditionalRenEntryIds ids.
        /// </summary>
        public const ushort StoreIpmSubtree             = 0x35E0;
        public const ushort StoreOutbox                 = 0x35E2;
        public const ushort StoreWastebasket            = 0x35E3;
        public const ushort StoreSentMail               = 0x35E4;
        public const ushort ContentCount                = 0x3602;
        public const ushort Subfolders                  = 0x360A;
        public const ushort ContainerClass              = 0x3613;
        public const ushort IpmAppointment              = 0x36D0;
        public const ushort IpmContact                  = 0x36D1;
        public const ushort IpmJournal                  = 0x36D2;
        public const ushort IpmNote                     = 0x36D3;
        public const ushort IpmTask                     = 0x36D4;
        public const ushort IpmDrafts                   = 0x36D7;
        public const ushort AdditionalRenEntryIds       = 0x36D8;
        public const ushort AttachDataBinary            = 0x3701;
        public const ushort AttachFilename              = 0x3704;
        public const ushort AttachMethod                = 0x3705;
        public const ushort AttachLongFilename          = 0x3707;
        public const ushort AttachMimeTag               = 0x370E;
        public const ushort AttachContentId             = 0x3712;
        public const ushort AttachContentLocation       = 0x3713;
        public const ushort AttachFlags                 = 0x3714;
        /// <summary>
        /// Sits among the attachment ids, though 0x0E20 falls numerically between MessageSize and
        /// Body.
        /// </summary>
        public const ushort AttachSize                  = 0x0E20;
        public const ushort SmtpAddress                 = 0x39FE;
        public const ushort InternetCodepage            = 0x3FDE;
        public const ushort MessageCodepage             = 0x3FFD;
        public const ushort SenderSmtpAddress           = 0x5D01;
        public const ushort SentRepresentingSmtpAddress = 0x5D02;
        public const ushort RecipientFlags              = 0x5FFD;
        public const ushort RecipientTrackStatus        = 0x5FFF;
        public const ushort AttachmentHidden            = 0x7FFE;
    }
}
