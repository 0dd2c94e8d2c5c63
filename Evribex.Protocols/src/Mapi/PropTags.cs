using System.Buffers;
using System.Buffers.Binary;

namespace Evribex.Protocols.Mapi
{
    /// <summary>
    /// Each tag is the property id in the high 16 bits and the value type in the low 16 bits. For
    /// example, Subject 0x0037001F is id 0x0037 with type 0x001F.
    /// </summary>
    public static class PropTags
    {
        /// <summary>
        /// The 0x001F suffix is PT_UNICODE, a UTF-16LE string on the wire.
        /// </summary>
        public const uint DisplayName         = 0x3001001F; // edkmdb PR_DISPLAY_NAME
        public const uint Comment             = 0x3004001F; // edkmdb PR_COMMENT
        /// <summary>
        /// The 0x0040 suffix is PT_SYSTIME, a 64-bit FILETIME.
        /// </summary>
        public const uint CreationTime        = 0x30070040; // edkmdb PR_CREATION_TIME
        public const uint LastModificationTime
                                              = 0x30080040; // edkmdb PR_LAST_MODIFICATION_TIME
        /// <summary>
        /// The 0x0102 suffix is PT_BINARY, a length-prefixed byte array.
        /// </summary>
        public const uint EntryId             = 0x0FFF0102; // edkmdb PR_ENTRYID
        public const uint ParentEntryId       = 0x0E090102; // edkmdb PR_PARENT_ENTRYID
        public const uint RecordKey           = 0x0FF90102; // edkmdb PR_RECORD_KEY
        public const uint SearchKey           = 0x300B0102; // edkmdb PR_SEARCH_KEY
        public const uint InstanceKey         = 0x0FF60102; // edkmdb PR_INSTANCE_KEY
        /// <summary>
        /// The 0x0003 suffix is PT_LONG, a 32-bit integer.
        /// </summary>
        public const uint ObjectType          = 0x0FFE0003; // edkmdb PR_OBJECT_TYPE
        public const uint Access              = 0x0FF40003; // edkmdb PR_ACCESS
        public const uint AccessLevel         = 0x0FF70003; // edkmdb PR_ACCESS_LEVEL
        public const uint Rights              = 0x66390003; // edkmdb PR_RIGHTS
        public const uint RowType             = 0x0FF50003; // edkmdb PR_ROW_TYPE
        public const uint Depth               = 0x30050003; // edkmdb PR_DEPTH
        public const uint StoreEntryId        = 0x0FFB0102; // edkmdb PR_STORE_ENTRYID
        public const uint StoreRecordKey      = 0x0FFA0102; // edkmdb PR_STORE_RECORD_KEY
        public const uint MappingSignature    = 0x0FF80102; // edkmdb PR_MAPPING_SIGNATURE

        public const uint StoreSupportMask    = 0x340D0003; // edkmdb PR_STORE_SUPPORT_MASK
        public const uint StoreState          = 0x340E0003; // edkmdb PR_STORE_STATE
        public const uint MdbProvider         = 0x34140102; // exchmdb PR_MDB_PROVIDER
        /// <summary>
        /// The 0x0014 suffix is PT_I8, a 64-bit integer.
        /// </summary>
        public const uint FolderId            = 0x67480014; // edkmdb PR_FOLDER_ID
        public const uint ParentFolderId      = 0x67490014; // edkmdb PR_PARENT_FOLDER_ID
        public const uint Mid                 = 0x674A0014; // edkmdb PR_MID
        public const uint InstId              = 0x674D0014; // edkmdb PR_INST_ID
        public const uint InstanceNum         = 0x674E0003; // edkmdb PR_INSTANCE_NUM
        public const uint ChangeNumber        = 0x67A40014; // edkmdb PR_CHANGE_NUM
        public const uint SourceKey           = 0x65E00102; // edkmdb PR_SOURCE_KEY
        public const uint ParentSourceKey     = 0x65E10102; // edkmdb PR_PARENT_SOURCE_KEY
        public const uint ChangeKey           = 0x65E20102; // edkmdb PR_CHANGE_KEY
        public const uint PredecessorChangeList
                                              = 0x65E30102; // edkmdb PR_PREDECESSOR_CHANGE_LIST
        public const uint LocalCommitTime     = 0x67090040; // edkmdb PR_LOCAL_COMMIT_TIME
        public const uint LocalCommitTimeMax  = 0x670A0040; // edkmdb PR_LOCAL_COMMIT_TIME_MAX
        public const uint DeletedCountTotal   = 0x670B0003; // edkmdb PR_DELETED_COUNT_TOTAL

        /// <summary>
        /// Shares id 0x0E08 with MessageSizeExtended. Only the type differs: a 32-bit size here,
        /// 64-bit there.
        /// </summary>
        public const uint MessageSize         = 0x0E080003; // edkmdb PR_MESSAGE_SIZE
        public const uint MessageSizeExtended = 0x0E080014; // edkmdb PR_MESSAGE_SIZE_EXTENDED
        /// <summary>
        /// The 0x000B suffix is PT_BOOLEAN.
        /// </summary>
        public const uint AttributeHidden     = 0x10F4000B; // edkmdb PR_ATTR_HIDDEN
        public const uint AttributeReadOnly   = 0x10F6000B; // edkmdb PR_ATTR_READONLY
        public const uint ContainerFlags      = 0x36000003; // edkmdb PR_CONTAINER_FLAGS
        public const uint FolderType          = 0x36010003; // edkmdb PR_FOLDER_TYPE
        public const uint ContentCount        = 0x36020003; // edkmdb PR_CONTENT_COUNT
        public const uint ContentUnreadCount  = 0x36030003; // edkmdb PR_CONTENT_UNREAD
        public const uint Subfolders          = 0x360A000B; // edkmdb PR_SUBFOLDERS
        public const uint ContainerClass      = 0x3613001F; // edkmdb PR_CONTAINER_CLASS
        public const uint AssociatedContentCount
                                               = 0x36170003; // edkmdb PR_ASSOC_CONTENT_COUNT
        /// <summary>
        /// Shares id 0x6638 with SerializedReplidGuidMap. The two are told apart only by their type
        /// halves, 0x0003 and 0x0102.
        /// </summary>
        public const uint FolderChildCount    = 0x66380003; // edkmdb PR_FOLDER_CHILD_COUNT
        public const uint SerializedReplidGuidMap
                                              = 0x66380102; // edkmdb PR_SERIALIZED_REPLID_GUID_MAP
        public const uint HierarchyChangeNumber
                                              = 0x663E0003; // edkmdb PR_HIERARCHY_CHANGE_NUM
        public const uint FolderFlags         = 0x66A80003; // edkmdb PR_FOLDER_FLAGS
        public const uint ExtendedFolderFlags = 0x36DA0102; // edkmdb PR_EXTENDED_FOLDER_FLAGS
        public const uint DefaultPostMessageClass
                                              = 0x36E5001F; // edkmdb PR_DEF_POST_MSGCLASS
        /// <summary>
        /// The 0x000D suffix is PT_OBJECT. These tags name sub-tables or sub-objects rather than
        /// holding inline values.
        /// </summary>
        public const uint ContainerHierarchy  = 0x360E000D; // edkmdb PR_CONTAINER_HIERARCHY
        public const uint ContainerContents   = 0x360F000D; // edkmdb PR_CONTAINER_CONTENTS
        public const uint FolderAssociatedContents
                                              = 0x3610000D; // edkmdb PR_FOLDER_ASSOCIATED_CONTENTS
        public const uint HasRules             = 0x663A000B; // edkmdb PR_HAS_RULES
        public const uint DeletedOn           = 0x668F0040; // edkmdb PR_DELETED_ON
        public const uint ArticleNumberNext   = 0x67510003; // edkmdb PR_ARTICLE_NUM_NEXT

        public const uint IpmSubtreeEntryId   = 0x35E00102; // edkmdb PR_IPM_SUBTREE_ENTRYID
        public const uint IpmOutboxEntryId    = 0x35E20102; // edkmdb PR_IPM_OUTBOX_ENTRYID
        public const uint IpmWastebasketEntryId
                                              = 0x35E30102; // edkmdb PR_IPM_WASTEBASKET_ENTRYID
        public const uint IpmSentMailEntryId  = 0x35E40102; // edkmdb PR_IPM_SENTMAIL_ENTRYID
        public const uint ViewsEntryId        = 0x35E50102; // edkmdb PR_VIEWS_ENTRYID
        public const uint CommonViewsEntryId  = 0x35E60102; // edkmdb PR_COMMON_VIEWS_ENTRYID
        public const uint FinderEntryId       = 0x35E70102; // edkmdb PR_FINDER_ENTRYID
        public const uint IpmAppointmentEntryId
                                              = 0x36D00102; // edkmdb PR_IPM_APPOINTMENT_ENTRYID
        public const uint IpmContactEntryId   = 0x36D10102; // edkmdb PR_IPM_CONTACT_ENTRYID
        public const uint IpmJournalEntryId   = 0x36D20102; // edkmdb PR_IPM_JOURNAL_ENTRYID
        public const uint IpmNoteEntryId      = 0x36D30102; // edkmdb PR_IPM_NOTE_ENTRYID
        public const uint IpmTaskEntryId      = 0x36D40102; // edkmdb PR_IPM_TASK_ENTRYID
        public const uint RemindersOnlineEntryId
                                              = 0x36D50102; // edkmdb PR_REMINDERS_ONLINE_ENTRYID
        public const uint IpmDraftsEntryId    = 0x36D70102; // edkmdb PR_IPM_DRAFTS_ENTRYID
        /// <summary>
        /// The 0x1102 suffix is a multi-valued binary: a count followed by that many binary values.
        /// </summary>
        public const uint AdditionalRenEntryIds
                                              = 0x36D81102; // edkmdb PR_ADDITIONAL_REN_ENTRYIDS
        public const uint AdditionalRenEntryIdsEx
                                              = 0x36D90102; // edkmdb PR_ADDITIONAL_REN_ENTRYIDS_EX
        public const uint FreeBusyEntryIds    = 0x36E41102; // edkmdb PR_FREEBUSY_ENTRYIDS

        public const uint MailboxOwnerEntryId = 0x661B0102; // edkmdb PR_MAILBOX_OWNER_ENTRYID
        public const uint MailboxOwnerName    = 0x661C001F; // edkmdb PR_MAILBOX_OWNER_NAME
        public const uint OutOfOfficeState    = 0x661D000B; // edkmdb PR_OOF_STATE
        public const uint UserEntryId         = 0x66190102; // edkmdb PR_USER_ENTRYID
        public const uint UserName            = 0x661A001F; // edkmdb PR_USER_NAME

        public const uint ProhibitReceiveQuota
                                              = 0x666A0003; // edkmdb PR_PROHIBIT_RECEIVE_QUOTA
        public const uint ProhibitSendQuota   = 0x666E0003; // edkmdb PR_PROHIBIT_SEND_QUOTA
        public const uint MaximumSubmitMessageSize
                                              = 0x666D0003; // edkmdb PR_MAX_SUBMIT_MESSAGE_SIZE
        public const uint StorageQuotaLimit   = 0x3FF50003; // edkmdb PR_STORAGE_QUOTA_LIMIT

        /// <summary>
        /// Same value as MessageSizeExtended. Because of that, the two cannot both appear as case
        /// labels in one switch.
        /// </summary>
        public const uint MessageSizeExtendedStore
                                              = 0x0E080014; // edkmdb PR_MESSAGE_SIZE_EXTENDED
        /// <summary>
        /// Same value as ContentCount, so the two are interchangeable when comparing tags and
        /// cannot both be switch labels.
        /// </summary>
        public const uint ContentCountStore   = 0x36020003; // edkmdb PR_CONTENT_COUNT

        public const uint LocaleId            = 0x66A10003; // edkmdb PR_LOCALE_ID
        public const uint SortLocaleId        = 0x67050003; // edkmdb PR_SORT_LOCALE_ID
        public const uint CodePageId          = 0x66C30003; // edkmdb PR_CODE_PAGE_ID
        public const uint ResourceFlags       = 0x30090003; // edkmdb PR_RESOURCE_FLAGS
        /// <summary>
        /// Same value as RecordKey. The same limit on switch labels applies.
        /// </summary>
        public const uint RecordKeyStore      = 0x0FF90102; // edkmdb PR_RECORD_KEY
        public const uint MessageClass        = 0x001A001F; // edkmdb PR_MESSAGE_CLASS
        public const uint Subject             = 0x0037001F; // edkmdb PR_SUBJECT
        public const uint SubjectPrefix       = 0x003D001F; // edkmdb PR_SUBJECT_PREFIX
        public const uint NormalizedSubject   = 0x0E1D001F; // edkmdb PR_NORMALIZED_SUBJECT
        public const uint ConversationTopic   = 0x0070001F; // edkmdb PR_CONVERSATION_TOPIC
        public const uint ConversationIndex   = 0x00710102; // edkmdb PR_CONVERSATION_INDEX
        public const uint ConversationId      = 0x30130102; // edkmdb PR_CONVERSATION_ID
        public const uint ArchiveTag          = 0x30180102; // edkmdb PR_ARCHIVE_TAG
        public const uint PolicyTag           = 0x30190102; // edkmdb PR_POLICY_TAG
        public const uint RetentionPeriod     = 0x301A0003; // edkmdb PR_RETENTION_PERIOD
        public const uint RetentionDate       = 0x301C0040; // edkmdb PR_RETENTION_DATE
        public const uint RetentionFlags      = 0x301D0003; // edkmdb PR_RETENTION_FLAGS
        public const uint ArchivePeriod       = 0x301E0003; // edkmdb PR_ARCHIVE_PERIOD
        public const uint ArchiveDate         = 0x301F0040; // edkmdb PR_ARCHIVE_DATE
        public const uint RoamingXmlStream    = 0x7C080102; // edkmdb PR_ROAMING_XMLSTREAM
        public const uint MessageFlags        = 0x0E070003; // edkmdb PR_MESSAGE_FLAGS
        public const uint MessageStatus       = 0x0E170003; // edkmdb PR_MSG_STATUS
        public const uint MessageDeliveryTime = 0x0E060040; // edkmdb PR_MESSAGE_DELIVERY_TIME
        public const uint ClientSubmitTime    = 0x00390040; // edkmdb PR_CLIENT_SUBMIT_TIME
        public const uint Importance          = 0x00170003; // edkmdb PR_IMPORTANCE
        public const uint Priority            = 0x00260003; // edkmdb PR_PRIORITY
        public const uint Sensitivity         = 0x00360003; // edkmdb PR_SENSITIVITY
        public const uint HasAttachments      = 0x0E1B000B; // edkmdb PR_HASATTACH
        public const uint Read                = 0x0E69000B; // edkmdb PR_READ
        public const uint Body                = 0x1000001F; // edkmdb PR_BODY
        public const uint Html                = 0x10130102; // edkmdb PR_HTML
        public const uint RtfCompressed       = 0x10090102; // edkmdb PR_RTF_COMPRESSED
        public const uint RtfInSync           = 0x0E1F000B; // edkmdb PR_RTF_IN_SYNC
        public const uint NativeBody          = 0x10160003; // edkmdb PR_NATIVE_BODY
        public const uint InternetCodepage    = 0x3FDE0003; // edkmdb PR_INTERNET_CPID
        public const uint MessageCodepage     = 0x3FFD0003; // edkmdb PR_MESSAGE_CODEPAGE
        public const uint MessageLocaleId     = 0x3FF10003; // edkmdb PR_MESSAGE_LOCALE_ID
        public const uint InternetMessageId   = 0x1035001F; // edkmdb PR_INTERNET_MESSAGE_ID
        public const uint InReplyToId         = 0x1042001F; // edkmdb PR_IN_REPLY_TO_ID
        public const uint InternetReferences  = 0x1039001F; // edkmdb PR_INTERNET_REFERENCES
        public const uint TransportMessageHeaders = 0x007D001F; // edkmdb PR_TRANSPORT_MESSAGE_HEADERS
        public const uint IconIndex           = 0x10800003; // edkmdb PR_ICON_INDEX
        public const uint LastVerbExecuted    = 0x10810003; // edkmdb PR_LAST_VERB_EXECUTED
        public const uint LastVerbExecutionTime
                                              = 0x10820040; // edkmdb PR_LAST_VERB_EXECUTION_TIME
        public const uint FlagStatus          = 0x10900003; // edkmdb PR_FLAG_STATUS
        public const uint FlagCompleteTime    = 0x10910040; // edkmdb PR_FLAG_COMPLETE_TIME
        public const uint FollowupIcon        = 0x10950003; // edkmdb PR_FOLLOWUP_ICON
        public const uint ToDoItemFlags       = 0x0E2B0003; // edkmdb PR_TODO_ITEM_FLAGS
        public const uint DisplayTo           = 0x0E04001F; // edkmdb PR_DISPLAY_TO
        public const uint DisplayCc           = 0x0E03001F; // edkmdb PR_DISPLAY_CC
        public const uint DisplayBcc          = 0x0E02001F; // edkmdb PR_DISPLAY_BCC
        public const uint MessageToMe         = 0x0057000B; // edkmdb PR_MESSAGE_TO_ME
        public const uint MessageCcMe         = 0x0058000B; // edkmdb PR_MESSAGE_CC_ME
        public const uint MessageRecipientMe  = 0x0059000B; // edkmdb PR_MESSAGE_RECIP_ME
        public const uint ReadReceiptRequested
                                              = 0x0029000B; // edkmdb PR_READ_RECEIPT_REQUESTED
        public const uint OriginatorDeliveryReportRequested
                                              = 0x0023000B; // edkmdb PR_ORIGINATOR_DELIVERY_REPORT_REQUESTED
        public const uint DeleteAfterSubmit   = 0x0E01000B; // edkmdb PR_DELETE_AFTER_SUBMIT
        public const uint SentMailEntryId     = 0x0E0A0102; // edkmdb PR_SENTMAIL_ENTRYID
        public const uint BodyContentId       = 0x1015001F; // edkmdb PR_BODY_CONTENT_ID
        public const uint SenderName          = 0x0C1A001F; // edkmdb PR_SENDER_NAME
        public const uint SenderEmailAddress  = 0x0C1F001F; // edkmdb PR_SENDER_EMAIL_ADDRESS
        public const uint SenderAddressType   = 0x0C1E001F; // edkmdb PR_SENDER_ADDRTYPE
        public const uint SenderEntryId       = 0x0C190102; // edkmdb PR_SENDER_ENTRYID
        public const uint SenderSearchKey     = 0x0C1D0102; // edkmdb PR_SENDER_SEARCH_KEY
        public const uint SenderSmtpAddress   = 0x5D01001F; // edkmdb PR_SENDER_SMTP_ADDRESS_W
        public const uint SentRepresentingName
                                              = 0x0042001F; // edkmdb PR_SENT_REPRESENTING_NAME
        public const uint SentRepresentingEmailAddress
                                              = 0x0065001F; // edkmdb PR_SENT_REPRESENTING_EMAIL_ADDRESS
        public const uint SentRepresentingAddressType
                                              = 0x0064001F; // edkmdb PR_SENT_REPRESENTING_ADDRTYPE
        public const uint SentRepresentingEntryId
                                              = 0x00410102; // edkmdb PR_SENT_REPRESENTING_ENTRYID
        public const uint SentRepresentingSearchKey
                                              = 0x003B0102; // edkmdb PR_SENT_REPRESENTING_SEARCH_KEY
        public const uint SentRepresentingSmtpAddress
                                              = 0x5D02001F; // edkmdb PR_SENT_REPRESENTING_SMTP_ADDRESS_W
        public const uint ReceivedByName      = 0x0040001F; // edkmdb PR_RECEIVED_BY_NAME
        public const uint ReceivedByEmailAddress
                                              = 0x0076001F; // edkmdb PR_RECEIVED_BY_EMAIL_ADDRESS
        public const uint ReceivedByAddressType
                                              = 0x0075001F; // edkmdb PR_RECEIVED_BY_ADDRTYPE
        public const uint ReceivedByEntryId   = 0x003F0102; // edkmdb PR_RECEIVED_BY_ENTRYID
        public const uint ReceivedBySmtpAddress
                                              = 0x5D07001F; // edkmdb PR_RECEIVED_BY_SMTP_ADDRESS_W
        public const uint ReceivedRepresentingName
                                              = 0x0044001F; // edkmdb PR_RECEIVED_REPRESENTING_NAME
        public const uint ReceivedRepresentingEmailAddress
                                              = 0x0078001F; // edkmdb PR_RECEIVED_REPRESENTING_EMAIL_ADDRESS
        public const uint ReceivedRepresentingAddressType
                                              = 0x0077001F; // edkmdb PR_RECEIVED_REPRESENTING_ADDRTYPE
        public const uint ReceivedRepresentingEntryId
                                              = 0x00430102; // edkmdb PR_RECEIVED_REPRESENTING_ENTRYID
        public const uint ReceivedRepresentingSmtpAddress
                                              = 0x5D08001F; // edkmdb PR_RECEIVED_REPRESENTING_SMTP_ADDRESS_W
        public const uint RecipientType       = 0x0C150003; // edkmdb PR_RECIPIENT_TYPE
        public const uint EmailAddress        = 0x3003001F; // edkmdb PR_EMAIL_ADDRESS
        public const uint AddressType         = 0x3002001F; // edkmdb PR_ADDRTYPE
        public const uint SmtpAddress         = 0x39FE001F; // edkmdb PR_SMTP_ADDRESS
        public const uint RowId               = 0x30000003; // edkmdb PR_ROWID
        public const uint RecipientFlags      = 0x5FFD0003; // edkmdb PR_RECIPIENT_FLAGS
        public const uint RecipientTrackStatus
                                              = 0x5FFF0003; // edkmdb PR_RECIPIENT_TRACKSTATUS
        public const uint RecipientDisplayName
                                              = 0x5FF6001F; // edkmdb PR_RECIPIENT_DISPLAY_NAME
        public const uint RecipientEntryId    = 0x5FF70102; // edkmdb PR_RECIPIENT_ENTRYID
        public const uint RecipientOrder      = 0x5FDF0003; // edkmdb PR_RECIPIENT_ORDER
        public const uint DisplayType         = 0x39000003; // edkmdb PR_DISPLAY_TYPE
        public const uint DisplayTypeEx        = 0x39050003; // edkmdb PR_DISPLAY_TYPE_EX
        public const uint TransmittableDisplayName
                                               = 0x3A20001F; // edkmdb PR_TRANSMITTABLE_DISPLAY_NAME
        public const uint SendRichInfo         = 0x3A40000B; // edkmdb PR_SEND_RICH_INFO
        public const uint Responsibility       = 0x0E0F000B; // edkmdb PR_RESPONSIBILITY
        public const uint AttachNumber         = 0x0E210003; // edkmdb PR_ATTACH_NUM
        public const uint AttachMethod         = 0x37050003; // edkmdb PR_ATTACH_METHOD
        public const uint AttachFilename       = 0x3704001F; // edkmdb PR_ATTACH_FILENAME
        public const uint AttachLongFilename   = 0x3707001F; // edkmdb PR_ATTACH_LONG_FILENAME
        public const uint AttachExtension      = 0x3703001F; // edkmdb PR_ATTACH_EXTENSION
        public const uint AttachMimeTag        = 0x370E001F; // edkmdb PR_ATTACH_MIME_TAG
        /// <summary>
        /// Shares id 0x3701 with AttachDataObject. The type half selects inline bytes here and an
        /// embedded object there.
        /// </summary>
        public const uint AttachDataBinary     = 0x37010102; // edkmdb PR_ATTACH_DATA_BIN
        public const uint AttachDataObject     = 0x3701000D; // edkmdb PR_ATTACH_DATA_OBJ
        public const uint AttachSize           = 0x0E200003; // edkmdb PR_ATTACH_SIZE
        public const uint RenderingPosition    = 0x370B0003; // edkmdb PR_RENDERING_POSITION
        public const uint AttachContentId      = 0x3712001F; // edkmdb PR_ATTACH_CONTENT_ID
        public const uint AttachContentLocation
                                               = 0x3713001F; // edkmdb PR_ATTACH_CONTENT_LOCATION
        public const uint AttachFlags          = 0x37140003; // edkmdb PR_ATTACH_FLAGS
        public const uint AttachmentHidden     = 0x7FFE000B; // edkmdb PR_ATTACHMENT_HIDDEN
        public const uint AttachmentLinkId     = 0x7FFA0003; // edkmdb PR_ATTACHMENT_LINKID
        public const uint AttachmentFlags      = 0x7FFD0003; // edkmdb PR_ATTACHMENT_FLAGS
        public const uint ExceptionStartTime   = 0x7FFB0040; // edkmdb PR_EXCEPTION_STARTTIME
        public const uint ExceptionEndTime     = 0x7FFC0040; // edkmdb PR_EXCEPTION_ENDTIME
        public const uint AttachmentContactPhoto
                                               = 0x7FFF000B; // edkmdb PR_ATTACHMENT_CONTACTPHOTO
        public const uint MemberId             = 0x66710014; // edkmdb PR_MEMBER_ID
        public const uint MemberName           = 0x6672001F; // edkmdb PR_MEMBER_NAME
        public const uint MemberRights         = 0x66730003; // edkmdb PR_MEMBER_RIGHTS
        public const uint RuleId               = 0x66740014; // edkmdb PR_RULE_ID
        public const uint RuleIds              = 0x66750102; // edkmdb PR_RULE_IDS
        public const uint RuleSequence         = 0x66760003; // edkmdb PR_RULE_SEQUENCE
        public const uint RuleState            = 0x66770003; // edkmdb PR_RULE_STATE
        public const uint RuleUserFlags        = 0x66780003; // edkmdb PR_RULE_USER_FLAGS
        /// <summary>
        /// The 0x00FD suffix is PT_RESTRICTION, a serialized restriction tree rather than a scalar.
        /// </summary>
        public const uint RuleCondition        = 0x667900FD; // edkmdb PR_RULE_CONDITION
        /// <summary>
        /// The 0x00FE suffix is PT_ACTIONS, a serialized rule-action list.
        /// </summary>
        public const uint RuleActions          = 0x668000FE; // edkmdb PR_RULE_ACTIONS
        public const uint RuleProvider         = 0x6681001F; // edkmdb PR_RULE_PROVIDER
        public const uint RuleName             = 0x6682001F; // edkmdb PR_RULE_NAME
        public const uint RuleLevel            = 0x66830003; // edkmdb PR_RULE_LEVEL
        public const uint RuleProviderData     = 0x66840102; // edkmdb PR_RULE_PROVIDER_DATA
        public const uint RuleError            = 0x66880003; // edkmdb PR_RULE_ERROR
        public const uint MessageRecipients    = 0x0E12000D; // edkmdb PR_MESSAGE_RECIPIENTS
        public const uint ExceptionReplaceTime = 0x7FF90040; // edkmdb PR_EXCEPTION_REPLACETIME
        public const uint DeferredDeliveryTime = 0x000F0040; // edkmdb PR_DEFERRED_DELIVERY_TIME
        public const uint DeferredSendTime     = 0x3FEF0040; // edkmdb PR_DEFERRED_SEND_TIME

        /// <summary>
        /// The 0x001E suffix is PT_STRING8, an 8-bit string, unlike the UTF-16 0x001F tags above.
        /// </summary>
        public const uint EmsAbHomeMdb             = 0x8006001E; // PR_EMS_AB_HOME_MDB
        /// <summary>
        /// The 0x101F suffix is a multi-valued Unicode string: a count followed by the strings.
        /// </summary>
        public const uint EmsAbProxyAddresses      = 0x800F101F; // PR_EMS_AB_PROXY_ADDRESSES
        public const uint EmsAbObjectGuid          = 0x8C6D0102; // PR_EMS_AB_OBJECT_GUID
        public const uint EmsAbHomeMta             = 0x8007001F; // PR_EMS_AB_HOME_MTA
        /// <summary>
        /// Ids at 0x8000 and above fall in the named or address-book range, so they are only
        /// meaningful in the context where they are read.
        /// </summary>
        public const uint EmsAbContainerId         = 0xFFFD0003; // PR_EMS_AB_CONTAINERID
        public const uint EmsAbIsMaster            = 0xFFFB000B; // PR_EMS_AB_IS_MASTER
        public const uint EmsAbParentEntryId       = 0xFFFC0102; // PR_EMS_AB_PARENT_ENTRYID
        public const uint EmsAbMember              = 0x8009000D; // PR_EMS_AB_MEMBER
        public const uint EmsAbNetworkAddress      = 0x8170101F; // PR_EMS_AB_NETWORK_ADDRESS
        public const uint EmsAbThumbnailPhoto      = 0x8C9E0102; // PR_EMS_AB_THUMBNAIL_PHOTO
        public const uint EmsAbRoomCapacity        = 0x08070003; // PR_EMS_AB_ROOM_CAPACITY

        public const uint Account                  = 0x3A00001F; // PR_ACCOUNT
        public const uint GivenName                = 0x3A06001F; // PR_GIVEN_NAME
        public const uint Surname                  = 0x3A11001F; // PR_SURNAME
        public const uint Title                    = 0x3A17001F; // PR_TITLE
        public const uint DepartmentName           = 0x3A18001F; // PR_DEPARTMENT_NAME
        public const uint CompanyName              = 0x3A16001F; // PR_COMPANY_NAME
        public const uint BusinessTelephoneNumber  = 0x3A08001F; // PR_BUSINESS_TELEPHONE_NUMBER
        public const uint MobileTelephoneNumber    = 0x3A1C001F; // PR_MOBILE_TELEPHONE_NUMBER
        public const uint OfficeLocation           = 0x3A19001F; // PR_OFFICE_LOCATION
        public const uint Initials                 = 0x3A0A001F; // PR_INITIALS
        public const uint TemplateId               = 0x39020102; // PR_TEMPLATEID
        public const uint AddressBookDisplayNamePrintable
                                                   = 0x39FF001F; // PR_ADDRBOOK_DISPLAY_NAME_PRINTABLE
        /// <summary>
        /// Same value as InstanceKey, differing only in the capitalisation of the name. Both
        /// resolve to the same tag.
        /// </summary>
        public const uint Instancekey              = 0x0FF60102; // PR_INSTANCE_KEY
        /// <summary>
        /// Same value as ContainerFlags.
        /// </summary>
        public const uint ContainerFlagsAb         = 0x36000003; // PR_CONTAINER_FLAGS
    }
}
