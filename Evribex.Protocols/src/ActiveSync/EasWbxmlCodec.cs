/*
 * Converts Exchange ActiveSync payloads between XML trees and WBXML bytes, and parses the query
 * string of an ActiveSync HTTP request. The static constructor fills two code-page tables: one
 * keyed by page index, used by decoding, and one keyed by namespace name, used by encoding. After
 * that, Encode and Decode only read these tables. Encode walks the element tree recursively and
 * emits page switches, tag tokens, inline UTF-8 strings and opaque blobs. Decode makes one pass
 * over the bytes with an element stack and hard limits on size, count and depth. Binary content is
 * kept in the XML as a base64 attribute so it survives both directions, and the text helpers keep
 * strings legal for XML and within a UTF-8 byte budget.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Evribex.Protocols.ActiveSync;

public static class EasWbxmlCodec
{
    /// <summary>
    /// Media type of the WBXML bodies this codec produces and reads.
    /// </summary>
    public const string WbxmlContentType = "application/vnd.ms-sync.wbxml";
    /// <summary>
    /// Attribute that carries OPAQUE bytes as base64. Decode sets it on the element that received
    /// an OPAQUE token, and CreateOpaqueElement sets it for callers. When WriteElement finds it, it
    /// writes an OPAQUE token instead of text or children.
    /// </summary>
    public const string OpaqueBase64Attr = "wbxmlOpaqueBase64";

    // ── XML namespaces for EAS pages ───────────────────────────────────
    public static readonly XNamespace NsAirSync         = "AirSync";
    /// <summary>
    /// These namespace strings are also the keys in PagesByNamespace, which compares
    /// case-insensitively. An XElement's namespace URI must match one of them, apart from case, to
    /// be encoded on its intended code page.
    /// </summary>
    public static readonly XNamespace NsContacts        = "Contacts";
    public static readonly XNamespace NsEmail           = "Email";
    public static readonly XNamespace NsCalendar        = "Calendar";
    public static readonly XNamespace NsMove            = "Move";
    public static readonly XNamespace NsGetItemEstimate = "GetItemEstimate";
    public static readonly XNamespace NsFolderHierarchy = "FolderHierarchy";
    public static readonly XNamespace NsMeetingResponse = "MeetingResponse";
    public static readonly XNamespace NsTasks           = "Tasks";
    public static readonly XNamespace NsResolveRecipients = "ResolveRecipients";
    public static readonly XNamespace NsValidateCert    = "ValidateCert";
    public static readonly XNamespace NsContacts2       = "Contacts2";
    public static readonly XNamespace NsPing            = "Ping";
    public static readonly XNamespace NsProvision       = "Provision";
    public static readonly XNamespace NsSearch          = "Search";
    public static readonly XNamespace NsGal             = "GAL";
    public static readonly XNamespace NsAirSyncBase     = "AirSyncBase";
    public static readonly XNamespace NsSettings        = "Settings";
    public static readonly XNamespace NsItemOperations  = "ItemOperations";
    public static readonly XNamespace NsComposeMail     = "ComposeMail";
    public static readonly XNamespace NsEmail2          = "Email2";
    public static readonly XNamespace NsNotes           = "Notes";
    public static readonly XNamespace NsDocumentLibrary = "DocumentLibrary";
    public static readonly XNamespace NsRightsManagement = "RightsManagement";

    // ── WBXML global tokens ───────────────────────────────────────────
    private const byte TokenSwitchPage = 0x00;
    private const byte TokenEnd = 0x01;
    private const byte TokenEntity = 0x02;
    private const byte TokenStrI = 0x03;
    /// <summary>
    /// STR_T and OPAQUE have their high bits set, so they would also look like flagged tag bytes.
    /// Decode compares each byte against these globals before treating it as a tag, so they never
    /// become elements.
    /// </summary>
    private const byte TokenStrT = 0x83;
    private const byte TokenOpaque = 0xC3;
    /// <summary>
    /// Flags ORed into a tag token. Bit 0x40 means content follows and is closed by END, and bit
    /// 0x80 means an attribute list follows. The low six bits (mask 0x3F) are the tag number.
    /// </summary>
    private const byte FlagHasContent = 0x40;
    private const byte FlagHasAttributes = 0x80;

    // ── WBXML code page definitions ───────────────────────────────────
    private sealed class CodePageDef
    {
        public required byte PageIndex { get; init; }
        public required XNamespace Namespace { get; init; }
        /// <summary>
        /// TokenToName serves Decode and NameToToken serves WriteElement. Register builds both from
        /// the same entry list, and the name map ignores case.
        /// </summary>
        public required Dictionary<byte, string> TokenToName { get; init; }
        public required Dictionary<string, byte> NameToToken { get; init; }
    }

    /// <summary>
    /// Keyed by the page index read after a SWITCH_PAGE byte. A page with no entry here decodes
    /// into the AirSync namespace with placeholder names of the form Tag_XX.
    /// </summary>
    private static readonly Dictionary<byte, CodePageDef> PagesByIndex = new();
    /// <summary>
    /// Keyed by XNamespace.NamespaceName with case-insensitive comparison, so "airsync" and
    /// "AirSync" reach the same page.
    /// </summary>
    private static readonly Dictionary<string, CodePageDef> PagesByNamespace = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs once before any member of the class is used, so both tables are complete before the
    /// first Encode or Decode. Pages are registered by explicit index, and no page with index 3 is
    /// registered, so a payload that switches to page 3 gets placeholder element names.
    /// </summary>
    static EasWbxmlCodec()
    {
        // Every page here starts its tag numbers at 0x05, so low six bits of 0x00 to 0x04 are in
        // no table and decode as Tag_00 to Tag_04.
        Register(0, NsAirSync, new[]{
            ((byte)0x05,"Sync"),((byte)0x06,"Responses"),((byte)0x07,"Add"),
            ((byte)0x08,"Change"),((byte)0x09,"Delete"),((byte)0x0A,"Fetch"),
            ((byte)0x0B,"SyncKey"),((byte)0x0C,"ClientId"),((byte)0x0D,"ServerId"),
            ((byte)0x0E,"Status"),((byte)0x0F,"Collection"),((byte)0x10,"Class"),((byte)0x11,"Version"),
            ((byte)0x12,"CollectionId"),((byte)0x13,"GetChanges"),((byte)0x14,"MoreAvailable"),
            ((byte)0x15,"WindowSize"),((byte)0x16,"Commands"),((byte)0x17,"Options"),
            ((byte)0x18,"FilterType"),((byte)0x19,"Truncation"),((byte)0x1A,"RTFTruncation"),
            ((byte)0x1B,"Conflict"),((byte)0x1C,"Collections"),((byte)0x1D,"ApplicationData"),
            ((byte)0x1E,"DeletesAsMoves"),((byte)0x1F,"NotifyGUID"),((byte)0x20,"Supported"),
            ((byte)0x21,"SoftDelete"),((byte)0x22,"MIMESupport"),((byte)0x23,"MIMETruncation"),
            ((byte)0x24,"Wait"),((byte)0x25,"Limit"),((byte)0x26,"Partial"),
            ((byte)0x27,"ConversationMode"),((byte)0x28,"MaxItems"),((byte)0x29,"HeartbeatInterval"),
        });
        Register(1, NsContacts, new[]{
            ((byte)0x05,"Anniversary"),((byte)0x06,"AssistantName"),((byte)0x07,"AssistantPhoneNumber"),
            ((byte)0x08,"Birthday"),((byte)0x09,"Body"),((byte)0x0A,"BodySize"),((byte)0x0B,"BodyTruncated"),
            ((byte)0x0C,"Business2PhoneNumber"),((byte)0x0D,"BusinessAddressCity"),((byte)0x0E,"BusinessAddressCountry"),
            ((byte)0x0F,"BusinessAddressPostalCode"),((byte)0x10,"BusinessAddressState"),((byte)0x11,"BusinessAddressStreet"),
            ((byte)0x12,"BusinessFaxNumber"),((byte)0x13,"BusinessPhoneNumber"),((byte)0x14,"CarPhoneNumber"),
            ((byte)0x15,"Categories"),((byte)0x16,"Category"),((byte)0x17,"Children"),
            ((byte)0x18,"Child"),((byte)0x19,"CompanyName"),((byte)0x1A,"Department"),
            ((byte)0x1B,"Email1Address"),((byte)0x1C,"Email2Address"),((byte)0x1D,"Email3Address"),
            ((byte)0x1E,"FileAs"),((byte)0x1F,"FirstName"),((byte)0x20,"Home2PhoneNumber"),
            ((byte)0x21,"HomeAddressCity"),((byte)0x22,"HomeAddressCountry"),((byte)0x23,"HomeAddressPostalCode"),
            ((byte)0x24,"HomeAddressState"),((byte)0x25,"HomeAddressStreet"),((byte)0x26,"HomeFaxNumber"),
            ((byte)0x27,"HomePhoneNumber"),((byte)0x28,"JobTitle"),((byte)0x29,"LastName"),
            ((byte)0x2A,"MiddleName"),((byte)0x2B,"MobilePhoneNumber"),((byte)0x2C,"OfficeLocation"),
            ((byte)0x2D,"OtherAddressCity"),((byte)0x2E,"OtherAddressCountry"),((byte)0x2F,"OtherAddressPostalCode"),
            ((byte)0x30,"OtherAddressState"),((byte)0x31,"OtherAddressStreet"),((byte)0x32,"PagerNumber"),
            ((byte)0x33,"RadioPhoneNumber"),((byte)0x34,"Spouse"),((byte)0x35,"Suffix"),
            ((byte)0x36,"Title"),((byte)0x37,"WebPage"),((byte)0x38,"YomiCompanyName"),
            ((byte)0x39,"YomiFirstName"),((byte)0x3A,"YomiLastName"),((byte)0x3B,"CompressedRTF"),
            ((byte)0x3C,"Picture"),((byte)0x3D,"Alias"),((byte)0x3E,"WeightedRank"),
        });
        Register(2, NsEmail, new[]{
            ((byte)0x05,"Attachment"),((byte)0x06,"Attachments"),((byte)0x07,"AttName"),
            ((byte)0x08,"AttSize"),((byte)0x09,"Att0Id"),((byte)0x0A,"AttMethod"),
            ((byte)0x0B,"AttRemoved"),((byte)0x0C,"Body"),((byte)0x0D,"BodySize"),
            ((byte)0x0E,"BodyTruncated"),((byte)0x0F,"DateReceived"),((byte)0x10,"DisplayName"),
            ((byte)0x11,"DisplayTo"),((byte)0x12,"Importance"),((byte)0x13,"MessageClass"),
            ((byte)0x14,"Subject"),((byte)0x15,"Read"),((byte)0x16,"To"),
            ((byte)0x17,"Cc"),((byte)0x18,"From"),((byte)0x19,"ReplyTo"),
            ((byte)0x1A,"AllDayEvent"),((byte)0x1B,"Categories"),((byte)0x1C,"Category"),
            ((byte)0x1D,"DTStamp"),((byte)0x1E,"EndTime"),((byte)0x1F,"InstanceType"),
            ((byte)0x20,"BusyStatus"),((byte)0x21,"Location"),((byte)0x22,"MeetingRequest"),
            ((byte)0x23,"Organizer"),((byte)0x24,"RecurrenceId"),((byte)0x25,"Reminder"),
            ((byte)0x26,"ResponseRequested"),((byte)0x27,"Recurrences"),((byte)0x28,"Recurrence"),
            ((byte)0x29,"Type"),((byte)0x2A,"Until"),((byte)0x2B,"Occurrences"),
            ((byte)0x2C,"Interval"),((byte)0x2D,"DayOfWeek"),((byte)0x2E,"DayOfMonth"),
            ((byte)0x2F,"WeekOfMonth"),((byte)0x30,"MonthOfYear"),((byte)0x31,"StartTime"),
            ((byte)0x32,"Sensitivity"),((byte)0x33,"TimeZone"),((byte)0x34,"GlobalObjId"),
            ((byte)0x35,"ThreadTopic"),((byte)0x36,"MIMEData"),((byte)0x37,"MIMETruncated"),
            ((byte)0x38,"MIMESize"),((byte)0x39,"InternetCPID"),((byte)0x3A,"Flag"),
            ((byte)0x3B,"Status"),((byte)0x3C,"ContentClass"),((byte)0x3D,"FlagType"),
            ((byte)0x3E,"CompleteTime"),((byte)0x3F,"DisallowNewTimeProposal"),
        });
        Register(4, NsCalendar, new[]{
            ((byte)0x05,"TimeZone"),((byte)0x06,"AllDayEvent"),((byte)0x07,"Attendees"),
            ((byte)0x08,"Attendee"),((byte)0x09,"Email"),((byte)0x0A,"Name"),
            ((byte)0x0B,"Body"),((byte)0x0C,"BodyTruncated"),((byte)0x0D,"BusyStatus"),
            ((byte)0x0E,"Categories"),((byte)0x0F,"Category"),((byte)0x10,"CompressedRTF"),
            ((byte)0x11,"DTStamp"),((byte)0x12,"EndTime"),((byte)0x13,"Exception"),
            ((byte)0x14,"Exceptions"),((byte)0x15,"Deleted"),((byte)0x16,"ExceptionStartTime"),
            ((byte)0x17,"Location"),((byte)0x18,"MeetingStatus"),((byte)0x19,"OrganizerEmail"),
            ((byte)0x1A,"OrganizerName"),((byte)0x1B,"Recurrence"),((byte)0x1C,"Type"),
            ((byte)0x1D,"Until"),((byte)0x1E,"Occurrences"),((byte)0x1F,"Interval"),
            ((byte)0x20,"DayOfWeek"),((byte)0x21,"DayOfMonth"),((byte)0x22,"WeekOfMonth"),
            ((byte)0x23,"MonthOfYear"),((byte)0x24,"Reminder"),((byte)0x25,"Sensitivity"),
            ((byte)0x26,"Subject"),((byte)0x27,"StartTime"),((byte)0x28,"UID"),
            ((byte)0x29,"AttendeeStatus"),((byte)0x2A,"AttendeeType"),((byte)0x2B,"Attachment"),
            ((byte)0x2C,"Attachments"),((byte)0x2D,"AttName"),((byte)0x2E,"AttSize"),
            ((byte)0x2F,"Att0Id"),((byte)0x30,"AttMethod"),((byte)0x31,"AttRemoved"),
            ((byte)0x32,"DisplayName"),((byte)0x33,"DisallowNewTimeProposal"),((byte)0x34,"ResponseRequested"),
            ((byte)0x35,"AppointmentReplyTime"),((byte)0x36,"ResponseType"),((byte)0x37,"CalendarType"),
            ((byte)0x38,"IsLeapMonth"),((byte)0x39,"FirstDayOfWeek"),((byte)0x3A,"OnlineMeetingConfLink"),
            ((byte)0x3B,"OnlineMeetingExternalLink"),((byte)0x3C,"ClientUid"),
        });
        Register(5, NsMove, new[]{
            ((byte)0x05,"MoveItems"),((byte)0x06,"Move"),((byte)0x07,"SrcMsgId"),
            ((byte)0x08,"SrcFldId"),((byte)0x09,"DstFldId"),((byte)0x0A,"Response"),
            ((byte)0x0B,"Status"),((byte)0x0C,"DstMsgId"),
        });
        Register(6, NsGetItemEstimate, new[]{
            ((byte)0x05,"GetItemEstimate"),((byte)0x06,"Version"),((byte)0x07,"Collections"),
            ((byte)0x08,"Collection"),((byte)0x09,"Class"),((byte)0x0A,"CollectionId"),
            ((byte)0x0B,"DateTime"),((byte)0x0C,"Estimate"),((byte)0x0D,"Response"),((byte)0x0E,"Status"),
        });
        Register(7, NsFolderHierarchy, new[]{
            ((byte)0x05,"Folders"),((byte)0x06,"Folder"),((byte)0x07,"DisplayName"),
            ((byte)0x08,"ServerId"),((byte)0x09,"ParentId"),((byte)0x0A,"Type"),
            ((byte)0x0B,"Response"),((byte)0x0C,"Status"),((byte)0x0D,"ContentClass"),
            ((byte)0x0E,"Changes"),((byte)0x0F,"Add"),((byte)0x10,"Delete"),((byte)0x11,"Update"),
            ((byte)0x12,"SyncKey"),((byte)0x13,"FolderCreate"),((byte)0x14,"FolderDelete"),
            ((byte)0x15,"FolderUpdate"),((byte)0x16,"FolderSync"),((byte)0x17,"Count"),((byte)0x18,"Version"),
        });
        // Token 0x0F is not listed on this page, so it decodes to Tag_0F. Because that name is in
        // no table, a tree holding it cannot be encoded again.
        Register(8, NsMeetingResponse, new[]{
            ((byte)0x05,"CalendarId"),((byte)0x06,"CollectionId"),((byte)0x07,"MeetingResponse"),
            ((byte)0x08,"RequestId"),((byte)0x09,"Request"),((byte)0x0A,"Result"),
            ((byte)0x0B,"Status"),((byte)0x0C,"UserResponse"),((byte)0x0D,"Version"),
            ((byte)0x0E,"InstanceId"),((byte)0x10,"ProposedStartTime"),((byte)0x11,"ProposedEndTime"),
            ((byte)0x12,"SendResponse"),
        });
        Register(9, NsTasks, new[]{
            ((byte)0x05,"Body"),((byte)0x06,"BodySize"),((byte)0x07,"BodyTruncated"),
            ((byte)0x08,"Categories"),((byte)0x09,"Category"),((byte)0x0A,"Complete"),
            ((byte)0x0B,"DateCompleted"),((byte)0x0C,"DueDate"),((byte)0x0D,"UtcDueDate"),
            ((byte)0x0E,"Importance"),((byte)0x0F,"Recurrence"),((byte)0x10,"Type"),
            ((byte)0x11,"Start"),((byte)0x12,"Until"),((byte)0x13,"Occurrences"),
            ((byte)0x14,"Interval"),((byte)0x15,"DayOfMonth"),((byte)0x16,"DayOfWeek"),
            ((byte)0x17,"WeekOfMonth"),((byte)0x18,"MonthOfYear"),((byte)0x19,"Regenerate"),
            ((byte)0x1A,"DeadOccur"),((byte)0x1B,"ReminderSet"),((byte)0x1C,"ReminderTime"),
            ((byte)0x1D,"Sensitivity"),((byte)0x1E,"StartDate"),((byte)0x1F,"UtcStartDate"),
            ((byte)0x20,"Subject"),((byte)0x21,"CompressedRTF"),((byte)0x22,"OrdinalDate"),
            ((byte)0x23,"SubOrdinalDate"),((byte)0x24,"CalendarType"),((byte)0x25,"IsLeapMonth"),
            ((byte)0x26,"FirstDayOfWeek"),
        });
        Register(10, NsResolveRecipients, new[]{
            ((byte)0x05,"ResolveRecipients"),((byte)0x06,"Response"),((byte)0x07,"Status"),
            ((byte)0x08,"Type"),((byte)0x09,"Recipient"),((byte)0x0A,"DisplayName"),
            ((byte)0x0B,"EmailAddress"),((byte)0x0C,"Certificates"),((byte)0x0D,"Certificate"),
            ((byte)0x0E,"MiniCertificate"),((byte)0x0F,"Options"),((byte)0x10,"To"),
            ((byte)0x11,"CertificateRetrieval"),((byte)0x12,"RecipientCount"),((byte)0x13,"MaxCertificates"),
            ((byte)0x14,"MaxAmbiguousRecipients"),((byte)0x15,"CertificateCount"),((byte)0x16,"Availability"),
            ((byte)0x17,"StartTime"),((byte)0x18,"EndTime"),((byte)0x19,"MergedFreeBusy"),
            ((byte)0x1A,"Picture"),((byte)0x1B,"MaxSize"),((byte)0x1C,"Data"),((byte)0x1D,"MaxPictures"),
        });
        Register(11, NsValidateCert, new[]{
            ((byte)0x05,"ValidateCert"),((byte)0x06,"Certificates"),((byte)0x07,"Certificate"),
            ((byte)0x08,"CertificateChain"),((byte)0x09,"CheckCRL"),((byte)0x0A,"Status"),
        });
        Register(12, NsContacts2, new[]{
            ((byte)0x05,"CustomerId"),((byte)0x06,"GovernmentId"),((byte)0x07,"IMAddress"),
            ((byte)0x08,"IMAddress2"),((byte)0x09,"IMAddress3"),((byte)0x0A,"ManagerName"),
            ((byte)0x0B,"CompanyMainPhone"),((byte)0x0C,"AccountName"),((byte)0x0D,"NickName"),
            ((byte)0x0E,"MMS"),
        });
        Register(13, NsPing, new[]{
            ((byte)0x05,"Ping"),((byte)0x06,"AutdState"),((byte)0x07,"Status"),
            ((byte)0x08,"HeartbeatInterval"),((byte)0x09,"Folders"),((byte)0x0A,"Folder"),
            ((byte)0x0B,"Id"),((byte)0x0C,"Class"),((byte)0x0D,"MaxFolders"),((byte)0x0E,"Version"),
        });
        Register(14, NsProvision, new[]{
            ((byte)0x05,"Provision"),((byte)0x06,"Policies"),((byte)0x07,"Policy"),
            ((byte)0x08,"PolicyType"),((byte)0x09,"PolicyKey"),((byte)0x0A,"Data"),((byte)0x0B,"Status"),
            ((byte)0x0C,"RemoteWipe"),((byte)0x0D,"EASProvisionDoc"),((byte)0x0E,"DevicePasswordEnabled"),
            ((byte)0x0F,"AlphaNumericDevicePasswordRequired"),((byte)0x10,"RequireStorageCardEncryption"),
            ((byte)0x11,"PasswordRecoveryEnabled"),((byte)0x12,"DocumentBrowseEnabled"),
            ((byte)0x13,"AttachmentsEnabled"),((byte)0x14,"MinDevicePasswordLength"),
            ((byte)0x15,"MaxInactivityTimeDeviceLock"),((byte)0x16,"MaxDevicePasswordFailedAttempts"),
            ((byte)0x17,"MaxAttachmentSize"),((byte)0x18,"AllowSimpleDevicePassword"),
            ((byte)0x19,"DevicePasswordExpiration"),((byte)0x1A,"DevicePasswordHistory"),
            ((byte)0x1B,"AllowStorageCard"),((byte)0x1C,"AllowCamera"),
            ((byte)0x1D,"RequireDeviceEncryption"),((byte)0x1E,"AllowUnsignedApplications"),
            ((byte)0x1F,"AllowUnsignedInstallationPackages"),((byte)0x20,"MinDevicePasswordComplexCharacters"),
            ((byte)0x21,"AllowWiFi"),((byte)0x22,"AllowTextMessaging"),((byte)0x23,"AllowPOPIMAPEmail"),
            ((byte)0x24,"AllowBluetooth"),((byte)0x25,"AllowIrDA"),((byte)0x26,"RequireManualSyncWhenRoaming"),
            ((byte)0x27,"AllowDesktopSync"),((byte)0x28,"MaxCalendarAgeFilter"),((byte)0x29,"AllowHTMLEmail"),
            ((byte)0x2A,"MaxEmailAgeFilter"),((byte)0x2B,"MaxEmailBodyTruncationSize"),
            ((byte)0x2C,"MaxEmailHTMLBodyTruncationSize"),((byte)0x2D,"RequireSignedSMIMEMessages"),
            ((byte)0x2E,"RequireEncryptedSMIMEMessages"),((byte)0x2F,"RequireSignedSMIMEAlgorithm"),
            ((byte)0x30,"RequireEncryptionSMIMEAlgorithm"),((byte)0x31,"AllowSMIMEEncryptionAlgorithmNegotiation"),
            ((byte)0x32,"AllowSMIMESoftCerts"),((byte)0x33,"AllowBrowser"),((byte)0x34,"AllowConsumerEmail"),
            ((byte)0x35,"AllowRemoteDesktop"),((byte)0x36,"AllowInternetSharing"),
            ((byte)0x37,"UnapprovedInROMApplicationList"),((byte)0x38,"ApplicationName"),
            ((byte)0x39,"ApprovedApplicationList"),((byte)0x3A,"Hash"),((byte)0x3B,"AccountOnlyRemoteWipe"),
        });
        Register(15, NsSearch, new[]{
            ((byte)0x05,"Search"),((byte)0x07,"Store"),((byte)0x08,"Name"),
            ((byte)0x09,"Query"),((byte)0x0A,"Options"),((byte)0x0B,"Range"),
            ((byte)0x0C,"Status"),((byte)0x0D,"Response"),((byte)0x0E,"Result"),
            ((byte)0x0F,"Properties"),((byte)0x10,"Total"),((byte)0x11,"EqualTo"),
            ((byte)0x12,"Value"),((byte)0x13,"And"),((byte)0x14,"Or"),
            ((byte)0x15,"FreeText"),((byte)0x17,"DeepTraversal"),((byte)0x18,"LongId"),
            ((byte)0x19,"RebuildResults"),((byte)0x1A,"LessThan"),((byte)0x1B,"GreaterThan"),
            ((byte)0x1C,"Schema"),((byte)0x1D,"Supported"),((byte)0x1E,"UserName"),
            ((byte)0x1F,"Password"),((byte)0x20,"ConversationId"),((byte)0x21,"Picture"),
            ((byte)0x22,"MaxSize"),((byte)0x23,"MaxPictures"),
        });
        Register(16, NsGal, new[]{
            ((byte)0x05,"DisplayName"),((byte)0x06,"Phone"),((byte)0x07,"Office"),
            ((byte)0x08,"Title"),((byte)0x09,"Company"),((byte)0x0A,"Alias"),
            ((byte)0x0B,"FirstName"),((byte)0x0C,"LastName"),((byte)0x0D,"HomePhone"),
            ((byte)0x0E,"MobilePhone"),((byte)0x0F,"EmailAddress"),((byte)0x10,"Picture"),
            ((byte)0x11,"Status"),((byte)0x12,"Data"),
        });
        Register(17, NsAirSyncBase, new[]{
            ((byte)0x05,"BodyPreference"),((byte)0x06,"Type"),((byte)0x07,"TruncationSize"),
            ((byte)0x08,"AllOrNone"),((byte)0x0A,"Body"),((byte)0x0B,"Data"),
            ((byte)0x0C,"EstimatedDataSize"),((byte)0x0D,"Truncated"),((byte)0x0E,"Attachments"),
            ((byte)0x0F,"Attachment"),((byte)0x10,"DisplayName"),((byte)0x11,"FileReference"),
            ((byte)0x12,"Method"),((byte)0x13,"ContentId"),((byte)0x14,"ContentLocation"),
            ((byte)0x15,"IsInline"),((byte)0x16,"NativeBodyType"),((byte)0x17,"ContentType"),
            ((byte)0x18,"Preview"),((byte)0x19,"BodyPartPreference"),((byte)0x1A,"BodyPart"),
            ((byte)0x1B,"Status"),((byte)0x1C,"Add"),((byte)0x1D,"Delete"),
            ((byte)0x1E,"ClientId"),((byte)0x1F,"Content"),((byte)0x20,"Location"),
            ((byte)0x21,"Annotation"),((byte)0x22,"Street"),((byte)0x23,"City"),
            ((byte)0x24,"State"),((byte)0x25,"Country"),((byte)0x26,"PostalCode"),
            ((byte)0x27,"Latitude"),((byte)0x28,"Longitude"),((byte)0x29,"Accuracy"),
            ((byte)0x2A,"Altitude"),((byte)0x2B,"AltitudeAccuracy"),((byte)0x2C,"LocationUri"),
            ((byte)0x2D,"InstanceId"),
        });
        Register(18, NsSettings, new[]{
            ((byte)0x05,"Settings"),((byte)0x06,"Status"),((byte)0x07,"Get"),((byte)0x08,"Set"),
            ((byte)0x09,"Oof"),((byte)0x0A,"OofState"),((byte)0x0B,"StartTime"),((byte)0x0C,"EndTime"),
            ((byte)0x0D,"OofMessage"),((byte)0x0E,"AppliesToInternal"),((byte)0x0F,"AppliesToExternalKnown"),
            ((byte)0x10,"AppliesToExternalUnknown"),((byte)0x11,"Enabled"),((byte)0x12,"ReplyMessage"),
            ((byte)0x13,"BodyType"),((byte)0x14,"DevicePassword"),((byte)0x15,"Password"),
            ((byte)0x16,"DeviceInformation"),((byte)0x17,"Model"),((byte)0x18,"IMEI"),
            ((byte)0x19,"FriendlyName"),((byte)0x1A,"OS"),((byte)0x1B,"OSLanguage"),
            ((byte)0x1C,"PhoneNumber"),((byte)0x1D,"UserInformation"),((byte)0x1E,"EmailAddresses"),
            ((byte)0x1F,"SMTPAddress"),((byte)0x20,"UserAgent"),((byte)0x21,"EnableOutboundSMS"),
            ((byte)0x22,"MobileOperator"),((byte)0x23,"PrimarySmtpAddress"),((byte)0x24,"Accounts"),
            ((byte)0x25,"Account"),((byte)0x26,"AccountId"),((byte)0x27,"AccountName"),
            ((byte)0x28,"UserDisplayName"),((byte)0x29,"SendDisabled"),((byte)0x2B,"RightsManagementInformation"),
        });
        Register(19, NsDocumentLibrary, new[]{
            ((byte)0x05,"LinkId"),((byte)0x06,"DisplayName"),((byte)0x07,"IsFolder"),
            ((byte)0x08,"CreationDate"),((byte)0x09,"LastModifiedDate"),((byte)0x0A,"IsHidden"),
            ((byte)0x0B,"ContentLength"),((byte)0x0C,"ContentType"),
        });
        Register(20, NsItemOperations, new[]{
            ((byte)0x05,"ItemOperations"),((byte)0x06,"Fetch"),((byte)0x07,"Store"),
            ((byte)0x08,"Options"),((byte)0x09,"Range"),((byte)0x0A,"Total"),
            ((byte)0x0B,"Properties"),((byte)0x0C,"Data"),((byte)0x0D,"Status"),
            ((byte)0x0E,"Response"),((byte)0x0F,"Version"),((byte)0x10,"Schema"),
            ((byte)0x11,"Part"),((byte)0x12,"EmptyFolderContents"),((byte)0x13,"DeleteSubFolders"),
            ((byte)0x14,"UserName"),((byte)0x15,"Password"),((byte)0x16,"Move"),
            ((byte)0x17,"DstFldId"),((byte)0x18,"ConversationId"),((byte)0x19,"MoveAlways"),
        });
        Register(21, NsComposeMail, new[]{
            ((byte)0x05,"SendMail"),((byte)0x06,"SmartForward"),((byte)0x07,"SmartReply"),
            ((byte)0x08,"SaveInSentItems"),((byte)0x09,"ReplaceMime"),((byte)0x0A,"Type"),
            ((byte)0x0B,"Source"),((byte)0x0C,"FolderId"),((byte)0x0D,"ItemId"),
            ((byte)0x0E,"LongId"),((byte)0x0F,"InstanceId"),((byte)0x10,"Mime"),
            ((byte)0x11,"ClientId"),((byte)0x12,"Status"),((byte)0x13,"AccountId"),
            ((byte)0x15,"Forwardees"),((byte)0x16,"Forwardee"),((byte)0x17,"Name"),((byte)0x18,"Email"),
        });
        Register(22, NsEmail2, new[]{
            ((byte)0x05,"UmCallerID"),((byte)0x06,"UmUserNotes"),((byte)0x07,"UmAttDuration"),
            ((byte)0x08,"UmAttOrder"),((byte)0x09,"ConversationId"),((byte)0x0A,"ConversationIndex"),
            ((byte)0x0B,"LastVerbExecuted"),((byte)0x0C,"LastVerbExecutionTime"),((byte)0x0D,"ReceivedAsBcc"),
            ((byte)0x0E,"Sender"),((byte)0x0F,"CalendarType"),((byte)0x10,"IsLeapMonth"),
            ((byte)0x11,"AccountId"),((byte)0x12,"FirstDayOfWeek"),((byte)0x13,"MeetingMessageType"),
            ((byte)0x15,"IsDraft"),((byte)0x16,"Bcc"),((byte)0x17,"Send"),
        });
        Register(23, NsNotes, new[]{
            ((byte)0x05,"Subject"),((byte)0x06,"MessageClass"),((byte)0x07,"LastModifiedDate"),
            ((byte)0x08,"Categories"),((byte)0x09,"Category"),
        });
        Register(24, NsRightsManagement, new[]
        {
            ((byte)0x05, "RightsManagementSupport"),
            ((byte)0x06, "RightsManagementTemplates"),
            ((byte)0x07, "RightsManagementTemplate"),
            ((byte)0x08, "RightsManagementLicense"),
            ((byte)0x09, "EditAllowed"),
            ((byte)0x0A, "ReplyAllowed"),
            ((byte)0x0B, "ReplyAllAllowed"),
            ((byte)0x0C, "ForwardAllowed"),
            ((byte)0x0D, "ModifyRecipientsAllowed"),
            ((byte)0x0E, "ExtractAllowed"),
            ((byte)0x0F, "PrintAllowed"),
            ((byte)0x10, "ExportAllowed"),
            ((byte)0x11, "ProgrammaticAccessAllowed"),
            ((byte)0x12, "Owner"),
            ((byte)0x13, "ContentExpiryDate"),
            ((byte)0x14, "TemplateID"),
            ((byte)0x15, "TemplateName"),
            ((byte)0x16, "TemplateDescription"),
            ((byte)0x17, "ContentOwner"),
            ((byte)0x18, "RemoveRightsManagementProtection"),
        });
    }

    /// <summary>
    /// Builds both lookup maps for one page and stores the page under its index and its namespace
    /// name. If an entry list repeated a token or a name, the later entry would win in the matching
    /// map. Registering the same index or namespace twice replaces the earlier page.
    /// </summary>
    private static void Register(byte pageIdx, XNamespace ns, (byte t, string n)[] entries)
    {
        var toName = new Dictionary<byte, string>(entries.Length);
        var toToken = new Dictionary<string, byte>(entries.Length, StringComparer.OrdinalIgnoreCase);
        foreach (var (t, n) in entries)
        {
            toName[t] = n;
            toToken[n] = t;
        }
        var def = new CodePageDef { PageIndex = pageIdx, Namespace = ns, TokenToName = toName, NameToToken = toToken };
        PagesByIndex[pageIdx] = def;
        PagesByNamespace[ns.NamespaceName] = def;
    }

    // ── Encoder (XDocument → WBXML) ──────────────────────────────────
    public static byte[] Encode(XDocument doc)
    {
        // A document without a root yields an empty array, not a header alone.
        if (doc.Root == null) return Array.Empty<byte>();

        using var ms = new MemoryStream(512);
        // WBXML v1.3 header
        ms.WriteByte(0x03); // WBXML 1.3
        ms.WriteByte(0x01); // Public ID: unknown
        WriteMbUInt32(ms, 106); // UTF-8 charset
        // With a zero-length string table, every string is written inline with STR_I, and Encode
        // never produces STR_T.
        WriteMbUInt32(ms, 0);   // no string table

        // Starts at page 0 because a WBXML reader begins on page 0, so a root on the AirSync page
        // needs no SWITCH_PAGE. Decode starts its own currentPage at 0 in the same way.
        byte currentPage = 0;
        // currentPage is passed by reference, so a page switch made deep in the tree stays in
        // effect for every element written after it.
        WriteElement(ms, doc.Root, ref currentPage);
        return ms.ToArray();
    }

    /// <summary>
    /// Writes one element and, recursively, its subtree. The byte written for the tag gets
    /// FlagHasContent only when something follows, and then an END closes it. The content is
    /// exactly one of three things, in priority order: an OPAQUE blob from the base64 attribute,
    /// then the child elements, then sanitized text as STR_I.
    /// </summary>
    private static void WriteElement(Stream outStream, XElement elem, ref byte currentPage)
    {
        string nsUri = elem.Name.NamespaceName;
        CodePageDef targetPage;
        // For a namespace that is not registered, the first page the enumeration reaches whose
        // table has this local name is used. A name shared by several pages, such as Status, can
        // therefore land on any of them. If no page has the name, the element falls to page 0,
        // where the tag lookup below then throws.
        if (!PagesByNamespace.TryGetValue(nsUri, out targetPage!))
        {
            // fallback: find any page containing this tag
            targetPage = PagesByIndex.Values.FirstOrDefault(p => p.NameToToken.ContainsKey(elem.Name.LocalName))
                         ?? PagesByIndex[0]; // AirSync default
        }

        // Switch page if needed
        if (targetPage.PageIndex != currentPage)
        {
            // The switch must come before the tag byte, because a token number only has meaning
            // relative to the active page. Example: an Email Subject inside AirSync
            // ApplicationData writes 0x00 0x02 before its token, and the next AirSync element
            // written after it costs another 0x00 0x00.
            outStream.WriteByte(0x00); // SWITCH_PAGE
            outStream.WriteByte(targetPage.PageIndex);
            currentPage = targetPage.PageIndex;
        }

        // Unknown names are rejected rather than guessed. This includes the Tag_XX placeholders
        // Decode makes for unlisted tokens, so a decoded tree that holds them cannot be encoded
        // back.
        if (!targetPage.NameToToken.TryGetValue(elem.Name.LocalName, out byte token))
            throw new InvalidDataException($"Unknown ActiveSync WBXML tag '{elem.Name.LocalName}' in code page '{targetPage.Namespace.NamespaceName}'.");

        var opaqueAttr = elem.Attribute(OpaqueBase64Attr);
        var childElements = elem.Elements().ToList();
        bool hasOpaque = opaqueAttr != null;
        // Text is read only when there is neither an opaque attribute nor any child element. So
        // mixed content, and the text Decode adds next to an OPAQUE attribute, are dropped on
        // encode. elem.Value passes through SanitizeXmlText first, so control characters never
        // reach the output.
        string sanitizedText = (hasOpaque || childElements.Count > 0) ? string.Empty : SanitizeXmlText(elem.Value);
        // Whitespace-only text still counts as content; only an empty string does not. Example:
        // <GetChanges/> (AirSync 0x13) is written as the single byte 0x13, while
        // <SyncKey>0</SyncKey> (0x0B) becomes 0x4B, 0x03, '0', 0x00, 0x01.
        bool hasContent = hasOpaque || childElements.Count > 0 || sanitizedText.Length > 0;
        byte tokenFlag = hasContent ? (byte)(token | FlagHasContent) : token;
        outStream.WriteByte(tokenFlag);

        // An element without content is complete after its tag byte; writing an END here would
        // close its parent instead.
        if (!hasContent) return;

        if (hasOpaque)
        {
            // FromBase64String throws FormatException for an attribute that is not valid base64,
            // and nothing here catches it.
            byte[] opaqueBytes = Convert.FromBase64String(opaqueAttr!.Value);
            outStream.WriteByte(TokenOpaque); // OPAQUE
            // The length goes before the bytes as a multi-byte integer, so a 300-byte blob is
            // prefixed with 0x82 0x2C.
            WriteMbUInt32(outStream, (uint)opaqueBytes.Length);
            outStream.Write(opaqueBytes, 0, opaqueBytes.Length);
        }
        else if (childElements.Count > 0)
        {
            foreach (var child in childElements)
            {
                // A child may change currentPage, and no switch back is written after it. The next
                // WriteElement call compares against whatever page is now active.
                WriteElement(outStream, child, ref currentPage);
            }
        }
        else if (sanitizedText.Length > 0)
        {
            outStream.WriteByte(TokenStrI); // STR_I
            // STR_I text is raw UTF-8 ended by a zero byte. SanitizeXmlText has already removed
            // U+0000, and no other character encodes to a zero byte, so the terminator cannot
            // appear early.
            byte[] textBytes = Encoding.UTF8.GetBytes(sanitizedText);
            outStream.Write(textBytes, 0, textBytes.Length);
            outStream.WriteByte(0x00); // Null terminator
        }

        // Every element that set FlagHasContent gets exactly one END, which matches one stack pop
        // in Decode.
        outStream.WriteByte(TokenEnd); // END
    }

    // ── Decoder (WBXML → XDocument) ──────────────────────────────────
    public static XDocument Decode(ReadOnlySpan<byte> wbxml)
    {
        // Reads the header, then the body in one pass. Each tag becomes an element in the current
        // page's namespace. An element flagged with content is pushed and receives later text,
        // OPAQUE data and child tags until an END pops it. Running out of bytes inside a token
        // throws InvalidDataException. Ending with elements still open returns the tree built so
        // far. Empty input gives a document with no root.
        if (wbxml.IsEmpty) return new XDocument();

        int pos = 0;
        // Read version byte
        byte version = ReadByte(wbxml, ref pos);
        // Version bytes up to 0x05 are accepted; Encode writes 0x03. The public ID after the
        // version is a multi-byte integer, and when it is 0 a string-table index follows, which is
        // read and discarded. The charset is read and ignored: strings are always decoded as
        // UTF-8.
        if (version > 0x05) throw new InvalidDataException($"Unsupported WBXML version byte 0x{version:X2}.");

        // Public ID raw bytes check
        if (ReadMbUInt32(wbxml, ref pos) == 0)
            ReadMbUInt32(wbxml, ref pos);

        // Charset
        ReadMbUInt32(wbxml, ref pos);

        // String table
        uint stLen = ReadMbUInt32(wbxml, ref pos);
        // pos is an int and stLen a uint, so the sum is computed as a long and a huge length
        // cannot wrap around. The whole table must fit inside the input.
        if (pos + stLen > wbxml.Length) throw new InvalidDataException("Truncated WBXML string table.");
        // The string table stays a slice of the input and is read only when an STR_T token points
        // into it.
        var stringTable = wbxml.Slice(pos, (int)stLen);
        pos += (int)stLen;

        // Only the first element that opens with an empty stack becomes the root. A later
        // top-level element is still created but attached to nothing, so it is lost.
        XElement? root = null;
        byte currentPage = 0;
        Stack<XElement> elementStack = new();
        int totalElements = 0;
        // Counts characters of decoded text, plus 2 per entity, rather than input bytes, against
        // MaxAntiBombBytes. A table string is counted each time STR_T uses it, so one string
        // referenced many times adds up.
        long totalBytesConsumed = 0;
        long totalOpaqueBytes = 0;
        // MaxElements caps tag tokens, MaxDepth caps open elements and MaxAttrList caps the
        // attribute bytes of one tag. Going over any of them throws InvalidDataException instead
        // of returning a partial tree.
        const int MaxElements = 50000;
        const int MaxDepth = 64;
        const int MaxAttrList = 8192;
        const long MaxAntiBombBytes = 1024L * 1024L * 8L;  // 8 MB total text expansion bound (anti-bomb limit)
        // OPAQUE data is bounded separately from text, both per token and as a total over the
        // whole payload.
        const long MaxOpaqueBytes = 1024L * 1024L * 56L;   // 56 MB OPAQUE payload bound

        while (pos < wbxml.Length)
        {
            byte b = wbxml[pos++];

            if (b == TokenSwitchPage)
            {
                // The page stays active across END tokens until the next SWITCH_PAGE, as in
                // WriteElement. An index with no registered page is accepted here and only affects
                // how later tags are named.
                currentPage = ReadByte(wbxml, ref pos);
            }
            else if (b == TokenEnd)
            {
                // An END with no open element is ignored rather than rejected.
                if (elementStack.Count > 0) elementStack.Pop();
            }
            else if (b == TokenEntity)
            {
                // An ENTITY adds one character for code points up to 0x10FFFF. Larger values, and
                // entities outside any element, are counted and then dropped.
                uint entity = ReadMbUInt32(wbxml, ref pos);
                totalBytesConsumed += 2;
                if (totalBytesConsumed > MaxAntiBombBytes) throw new InvalidDataException("WBXML entity expansion exceeded maximum allowed size.");
                if (elementStack.Count > 0 && entity <= 0x10FFFF)
                    elementStack.Peek().Add(new XText(char.ConvertFromUtf32((int)entity)));
            }
            else if (b == TokenStrI)
            {
                // An inline string runs to the next zero byte or to the end of the input. Text
                // that arrives when no element is open is counted and then dropped.
                string val = ReadNullTerminatedUtf8(wbxml, ref pos);
                totalBytesConsumed += val.Length;
                if (totalBytesConsumed > MaxAntiBombBytes) throw new InvalidDataException("WBXML inline string expansion exceeded maximum allowed size.");
                if (elementStack.Count > 0)
                    elementStack.Peek().Add(new XText(val));
            }
            else if (b == TokenStrT)
            {
                uint strOffset = ReadMbUInt32(wbxml, ref pos);
                // Offsets beyond int range are clamped, and any offset at or past the end of the
                // table yields an empty string rather than an error. The read moves only the local
                // off, so pos moves just past the mb_u_int32.
                int off = strOffset <= int.MaxValue ? (int)strOffset : int.MaxValue;
                string val = off < stringTable.Length ? ReadNullTerminatedUtf8(stringTable, ref off) : string.Empty;
                totalBytesConsumed += val.Length;
                if (totalBytesConsumed > MaxAntiBombBytes) throw new InvalidDataException("WBXML string-table expansion exceeded maximum allowed size (anti-bomb guard).");
                if (elementStack.Count > 0)
                    elementStack.Peek().Add(new XText(val));
            }
            else if (b == TokenOpaque)
            {
                uint len = ReadMbUInt32(wbxml, ref pos);
                // Because pos + len is computed as a long, a claimed length that runs past the
                // remaining input, or exceeds 56 MB, throws before any slice is taken.
                if (len > MaxOpaqueBytes || pos + len > wbxml.Length) throw new InvalidDataException("Truncated or oversize WBXML OPAQUE payload.");
                totalOpaqueBytes += (long)len;
                if (totalOpaqueBytes > MaxOpaqueBytes) throw new InvalidDataException("WBXML total OPAQUE payload exceeded maximum allowed size.");
                var opaqueData = wbxml.Slice(pos, (int)len);
                pos += (int)len;

                if (elementStack.Count > 0)
                {
                    var peek = elementStack.Peek();
                    // The raw bytes are always kept as base64 on the open element. A second OPAQUE
                    // token on the same element replaces the attribute value, while any text it
                    // yields is appended.
                    peek.SetAttributeValue(OpaqueBase64Attr, Convert.ToBase64String(opaqueData));

                    // When the bytes decode to a string with no control characters other than tab,
                    // LF and CR, that string is also added as a text node, so Value shows it.
                    // Other payloads are reachable only through the attribute or
                    // ExtractElementRawBytes.
                    if (TryDecodeSafeXmlText(opaqueData, out string? ascii))
                    {
                        // Also expose the payload as text when it decodes to safe XML text.
                        if (!string.IsNullOrEmpty(ascii))
                            peek.Add(new XText(ascii));
                    }
                }
            }
            else
            {
                // is it a tag token?
                if (++totalElements > MaxElements)
                    throw new InvalidDataException("WBXML element count exceeded maximum allowed limit.");

                // Any byte that is none of the five global tokens handled above is read as a tag,
                // including other WBXML global tokens. Example: 0x4E on page 0 is Status (0x0E),
                // with content and without attributes, so it is pushed.
                bool hasContent = (b & FlagHasContent) != 0;
                bool hasAttrs = (b & FlagHasAttributes) != 0;
                byte tokenVal = (byte)(b & 0x3F);

                // An unregistered page falls back to the AirSync namespace, and an unlisted token
                // to a name such as Tag_2A, so unknown input still produces an element instead of
                // failing.
                CodePageDef? pgDef = PagesByIndex.TryGetValue(currentPage, out var pd) ? pd : null;

                XNamespace ns = pgDef?.Namespace ?? NsAirSync;
                string localName = pgDef != null && pgDef.TokenToName.TryGetValue(tokenVal, out var tn)
                                   ? tn : $"Tag_{tokenVal:X2}";

                var el = new XElement(ns + localName);
                if (elementStack.Count == 0)
                {
                    if (root == null) root = el;
                }
                else
                {
                    // A child is attached as soon as its tag is read, so document order follows
                    // byte order.
                    elementStack.Peek().Add(el);
                }

                if (hasAttrs)
                {
                    // Attributes are not decoded. Every byte up to the next END is skipped and no
                    // attribute is set on the element, and if the input ends first the loop just
                    // stops.
                    int attrCount = 0;
                    while (pos < wbxml.Length)
                    {
                        byte attrToken = wbxml[pos++];
                        if (attrToken == TokenEnd) break;
                        if (++attrCount > MaxAttrList) throw new InvalidDataException("WBXML attribute list exceeded maximum allowed length.");
                    }
                }

                if (hasContent)
                {
                    // Depth is checked only when pushing, so an element without content never
                    // counts toward MaxDepth. With 64 elements open, the next tag that has content
                    // throws.
                    if (elementStack.Count >= MaxDepth)
                        throw new InvalidDataException("WBXML element nesting depth exceeded maximum allowed limit.");
                    elementStack.Push(el);
                }
            }
        }

        // A document without a root comes back when the input held no tag at all, for example
        // input with only a header.
        if (root == null) return new XDocument();
        return new XDocument(root);
    }

    // ── Helpers ───────────────────────────────────────────────────────
    public static XElement CreateOpaqueElement(XName name, ReadOnlySpan<byte> rawBytes)
    {
        // Builds an empty element that Encode will write as one OPAQUE token. An empty span gives
        // an empty attribute value, and WriteElement still emits OPAQUE for it, with length 0.
        var el = new XElement(name);
        el.SetAttributeValue(OpaqueBase64Attr, Convert.ToBase64String(rawBytes));
        return el;
    }

    public static byte[]? ExtractElementRawBytes(XElement elem)
    {
        // Prefers the base64 attribute and treats an empty one as absent, then falls back to the
        // UTF-8 bytes of the element's text, which includes all descendant text. Returns null when
        // neither gives anything.
        if (elem == null) return null;
        string? b64 = elem.Attribute(OpaqueBase64Attr)?.Value;
        if (!string.IsNullOrEmpty(b64)) return Convert.FromBase64String(b64);

        string val = elem.Value;
        if (!string.IsNullOrEmpty(val)) return Encoding.UTF8.GetBytes(val);
        return null;
    }

    public static string SanitizeXmlText(string? input)
    {
        // Works in two passes. The first scan stops at the first character XML 1.0 cannot hold: a
        // C0 control other than tab, LF or CR, U+FFFE, U+FFFF or an unpaired surrogate. If none is
        // found, the input itself is returned; only otherwise is the string rebuilt. Null and
        // empty both give an empty string.
        if (string.IsNullOrEmpty(input)) return string.Empty;
        bool hasIllegal = false;
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];

            // Illegal ASCII control characters (0x00-0x1F except \t, \n, \r)
            if ((c < 0x20 && c != '\t' && c != '\n' && c != '\r') ||
                c == 0xFFFE || c == 0xFFFF)
            {
                hasIllegal = true;
                break;
            }

            // High surrogate without following low surrogate
            if (char.IsHighSurrogate(c) && (i + 1 >= input.Length || !char.IsLowSurrogate(input[i + 1])))
            {
                hasIllegal = true;
                break;
            }

            // Low surrogate without preceding high surrogate
            if (char.IsLowSurrogate(c) && (i == 0 || !char.IsHighSurrogate(input[i - 1])))
            {
                hasIllegal = true;
                break;
            }
        }

        if (!hasIllegal) return input;

        var sb = new StringBuilder(input.Length);
        foreach (System.Text.Rune r in input.EnumerateRunes())
        {
            int cp = r.Value;
            if (cp >= 0x20 || cp == '\t' || cp == '\n' || cp == '\r')
            {
                if (cp != 0xFFFE && cp != 0xFFFF)
                    sb.Append(r.ToString());
            }
        }
        return sb.ToString();
    }

    public static string TruncateUtf8Safe(string? input, int maxUtf8Bytes, out bool truncated)
    {
        // Sanitizes first, then cuts on rune boundaries, so the result never ends in a partial
        // UTF-8 sequence or half of a surrogate pair. truncated reports whether any sanitized text
        // was left out.
        string clean = SanitizeXmlText(input);
        if (maxUtf8Bytes <= 0)
        {
            // A budget of zero or less returns empty text and sets truncated only if there was
            // something to drop.
            truncated = clean.Length > 0;
            return string.Empty;
        }
        // Text that already fits is returned whole.
        if (Encoding.UTF8.GetByteCount(clean) <= maxUtf8Bytes)
        {
            truncated = false;
            return clean;
        }

        truncated = true;
        // The capacity is counted in chars. Each char costs at least one UTF-8 byte, so the result
        // never holds more than maxUtf8Bytes chars.
        var sb = new StringBuilder(Math.Min(clean.Length, maxUtf8Bytes));
        int currentBytes = 0;
        foreach (System.Text.Rune r in clean.EnumerateRunes())
        {
            int runeBytes = r.Utf8SequenceLength;
            // Stops at the first rune that would overflow and never skips ahead to a shorter one.
            // Example: "héllo" with a budget of 2 keeps "h" (1 byte), since é needs 2 more bytes
            // and 3 > 2.
            if (currentBytes + runeBytes > maxUtf8Bytes) break;
            sb.Append(r.ToString());
            currentBytes += runeBytes;
        }
        return sb.ToString();
    }

    // ── EAS URI query parser (Section 2.1.9) ──────────────────────────
    public static EasParsedQuery ParseHttpQuery(string? rawQueryString, IDictionary<string, string> plainParams, string? headerProtocolVersion)
    {
        // Format 1: Direct plain parameters (?Cmd=Sync&User=jdoe&DeviceId=xyz&DeviceType=iOS)
        if (plainParams.TryGetValue("Cmd", out var cmd) && !string.IsNullOrWhiteSpace(cmd))
        {
            // The plain form is chosen whenever plainParams has a non-blank Cmd, even if
            // rawQueryString also holds base64. Key lookups use the dictionary's own comparer, so
            // the caller decides case sensitivity. A PolicyKey that is absent, non-numeric or
            // outside uint range yields null.
            uint? polKey = plainParams.TryGetValue("PolicyKey", out var pks) && uint.TryParse(pks, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var pk)
                           ? pk : null;
            // SaveInSent defaults to true, and only the value F, in any case, turns it off; T,
            // empty or any other value leaves it on.
            bool saveInSent = !plainParams.TryGetValue("SaveInSent", out var sis) || !sis.Equals("F", StringComparison.OrdinalIgnoreCase);

            // The header's protocol version wins, trimmed, and 14.1 is the fallback on every
            // return path of this method.
            string protoVer = !string.IsNullOrWhiteSpace(headerProtocolVersion) ? headerProtocolVersion.Trim() : "14.1";

            // A missing User becomes empty, and a missing DeviceId or DeviceType gets the default
            // device or ActiveSync. AttachmentName, CollectionId and ItemId pass through
            // untrimmed.
            return new EasParsedQuery(
                Cmd: cmd.Trim(),
                User: plainParams.TryGetValue("User", out var u) ? (u ?? string.Empty).Trim() : string.Empty,
                DeviceId: plainParams.TryGetValue("DeviceId", out var did) ? (did ?? "device").Trim() : "device",
                DeviceType: plainParams.TryGetValue("DeviceType", out var dt) ? (dt ?? "ActiveSync").Trim() : "ActiveSync",
                ProtocolVersion: protoVer,
                PolicyKey: polKey,
                AttachmentName: plainParams.TryGetValue("AttachmentName", out var an) ? an : null,
                CollectionId: plainParams.TryGetValue("CollectionId", out var cid) ? cid : null,
                ItemId: plainParams.TryGetValue("ItemId", out var iid) ? iid : null,
                SaveInSent: saveInSent);
        }

        // Format 2: Binary packed query parameter (base64)
        // Byte 0: protocol code, Byte 1: command code, Bytes 2-3: language,
        // then length-prefixed Device ID, optional PolicyKey, Device Type and TLV parameters.
        string firstParam = Uri.UnescapeDataString((rawQueryString ?? string.Empty).TrimStart('?').Trim().Split('&', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty);

        // The first query segment, URL-unescaped, is treated as base64 only if it has no '=' apart
        // from trailing padding. "abcd==" qualifies and "Cmd=Sync" does not. Later segments are
        // ignored.
        if (!string.IsNullOrEmpty(firstParam) && !firstParam.TrimEnd('=').Contains('='))
        {
            // Any exception while decoding, such as invalid base64, is swallowed, and the method
            // then returns the defaults at its end.
            try
            {
                // Base64 decode
                byte[] buf = Convert.FromBase64String(firstParam);
                // Fewer than four bytes cannot hold the protocol, command and language fields, so
                // such input also ends with the defaults.
                if (buf.Length >= 4)
                {
                    int pos = 0;
                    byte protoCode = buf[pos++];
                    byte cmdCode = buf[pos++];
                    ushort lang = BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(pos, 2));
                    pos += 2;

                    // Device ID length-prefixed or hex string
                    string deviceId = ReadLenPrefixedHexOrAscii(buf, ref pos, asHex: true);

                    // Optional PolicyKey if present
                    uint? ppk = null;
                    // PolicyKey is a length byte followed by that many bytes. Only length 4 is
                    // read, as a little-endian uint; any other length, including 0, skips its
                    // bytes and leaves the key null.
                    if (pos < buf.Length)
                    {
                        int len = buf[pos++];
                        if (len == 4 && pos + 4 <= buf.Length)
                        {
                            ppk = BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(pos, 4));
                            pos += 4;
                        }
                        else
                        {
                            // The skip is clamped to the end of the buffer, so a length that
                            // overruns leaves nothing for the fields after it.
                            pos = Math.Min(buf.Length, pos + len);
                        }
                    }

                    // Device type is read as UTF-8 text and never converted to hex.
                    string devType = ReadLenPrefixedHexOrAscii(buf, ref pos, asHex: false);
                    string user = string.Empty;
                    string? attName = null, collId = null, itemId = null;
                    // SaveInSent starts true, and only a tag 0x07 value whose low bit is clear
                    // turns it off.
                    bool sis = true;

                    // Parse remaining TLVs
                    while (pos + 2 <= buf.Length)
                    {
                        // Each trailing field is a tag byte, a length byte and the value. A value
                        // that would run past the end stops parsing, and the fields read so far
                        // are kept. Unlisted tags are skipped, and a repeated tag keeps its last
                        // value.
                        byte tag = buf[pos++];
                        byte vlen = buf[pos++];
                        if (pos + vlen > buf.Length) break;
                        var val = buf.AsSpan(pos, vlen);
                        pos += vlen;

                        switch (tag)
                        {
                            case 0x00: attName = System.Text.Encoding.UTF8.GetString(val); break;
                            case 0x01: collId = System.Text.Encoding.UTF8.GetString(val); break;
                            case 0x03: itemId = System.Text.Encoding.UTF8.GetString(val); break;
                            // Only the lowest bit of the first value byte is used.
                            case 0x07: if (vlen >= 1) sis = (val[0] & 0x01) != 0; break;
                            case 0x08: user = System.Text.Encoding.UTF8.GetString(val); break;
                            default: break;
                        }
                    }

                    // Protocol codes >= 100 encode major/minor digits; otherwise use the header or the default
                    string protoVersion = protoCode >= 100 ? $"{protoCode / 10}.{protoCode % 10}" :
                                          (!string.IsNullOrWhiteSpace(headerProtocolVersion) ? headerProtocolVersion.Trim() : "14.1");

                    // The tens and units of the protocol code sit on either side of the point: 141
                    // becomes "14.1" and 121 becomes "12.1". An empty device ID or type falls back
                    // to device or SmartPhone, a different type default from the plain form.
                    return new EasParsedQuery(
                        Cmd: MapBinaryCommandCode(cmdCode),
                        User: user,
                        DeviceId: string.IsNullOrEmpty(deviceId) ? "device" : deviceId,
                        DeviceType: string.IsNullOrEmpty(devType) ? "SmartPhone" : devType,
                        ProtocolVersion: protoVersion,
                        PolicyKey: ppk,
                        AttachmentName: attName,
                        CollectionId: collId,
                        ItemId: itemId,
                        SaveInSent: sis);
                }
            }
            catch
            {
                // Fall through to absolute defaults below if q parameter cannot be decoded
            }
        }

        // Reached when there is no Cmd and no decodable binary query. Command and user are empty,
        // there is no policy key, and SaveInSent is true.
        return new EasParsedQuery(string.Empty, string.Empty, "device", "ActiveSync", !string.IsNullOrWhiteSpace(headerProtocolVersion) ? headerProtocolVersion.Trim() : "14.1", null, null, null, null, true);
    }

    private static string MapBinaryCommandCode(byte code)
    {
        // A code missing from this table becomes Unknown_ followed by the code in decimal, so 0x05
        // gives Unknown_5 and 0x1A gives Unknown_26.
        return code switch
        {
            0x00 => "Sync",
            0x01 => "SendMail",
            0x02 => "SmartForward",
            0x03 => "SmartReply",
            0x04 => "GetAttachment",
            0x09 => "FolderSync",
            0x0A => "FolderCreate",
            0x0B => "FolderDelete",
            0x0C => "FolderUpdate",
            0x0D => "MoveItems",
            0x0E => "GetItemEstimate",
            0x0F => "MeetingResponse",
            0x10 => "Search",
            0x11 => "Settings",
            0x12 => "Ping",
            0x13 => "ItemOperations",
            0x14 => "Provision",
            0x15 => "ResolveRecipients",
            0x16 => "ValidateCert",
            0x19 => "Find",
            _ => $"Unknown_{code}"
        };
    }

    private static string ReadLenPrefixedHexOrAscii(byte[] buf, ref int pos, bool asHex)
    {
        // Reads one length byte and then that many value bytes. At the end of the buffer it
        // returns empty without moving. A zero length consumes only the length byte, and a length
        // that overruns moves pos to the end, so later reads find nothing.
        if (pos >= buf.Length) return string.Empty;
        int len = buf[pos++];
        if (len <= 0 || pos + len > buf.Length)
        {
            pos = Math.Min(buf.Length, pos + Math.Max(0, len));
            return string.Empty;
        }
        var v = buf.AsSpan(pos, len);
        pos += len;
        if (!asHex) return System.Text.Encoding.UTF8.GetString(v);

        bool isAscii = true;
        foreach (byte b in v)
        {
            if (b < 32 || b > 126) { isAscii = false; break; }
        }
        // With asHex set, a value made only of printable ASCII (32 to 126) is returned as text,
        // and anything else as lowercase hex of all its bytes. Example: bytes 0x01 0xAB become
        // "01ab".
        if (!isAscii) return Convert.ToHexStringLower(v);
        return System.Text.Encoding.ASCII.GetString(v);
    }

    private static bool TryDecodeSafeXmlText(ReadOnlySpan<byte> bytes, out string? text)
    {
        // Accepts a payload only if its decoded string has no C0 control character besides tab, LF
        // and CR. Encoding.UTF8 replaces invalid byte sequences with U+FFFD instead of rejecting
        // them. An empty payload succeeds with an empty string, which Decode then skips.
        text = null;
        try
        {
            string s = Encoding.UTF8.GetString(bytes);

            // Allow standard printable characters and common formatting whitespace (tab, LF, CR).
            // Reject the entire payload if it contains any illegal/control characters (< 0x20).
            foreach (char c in s)
            {
                if (c < 0x20 && c != '\t' && c != '\n' && c != '\r')
                    return false;
            }

            text = s;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static byte ReadByte(ReadOnlySpan<byte> span, ref int pos)
    {
        // Every header field and every multi-byte token read goes through this check, so truncated
        // input surfaces as InvalidDataException.
        if (pos >= span.Length) throw new InvalidDataException("Unexpected end of WBXML payload.");
        return span[pos++];
    }

    private static uint ReadMbUInt32(ReadOnlySpan<byte> span, ref int pos)
    {
        // Big-endian base 128: each byte adds its low seven bits, and a set high bit means another
        // byte follows. Example: 0x81 0x00 gives (1 << 7) | 0 = 128, and 0x6A alone gives 106.
        // Five bytes that all carry the continuation bit throw.
        uint result = 0;
        for (int i = 0; i < 5; i++)
        {
            byte b = ReadByte(span, ref pos);
            result = (result << 7) | (b & 0x7Fu);
            if ((b & 0x80) == 0) return result;
        }
        throw new InvalidDataException("Malformed WBXML mb_u_int32 integer.");
    }

    private static void WriteMbUInt32(Stream s, uint value)
    {
        // Max 5 bytes for uint32: ceil(32/7) = 5
        Span<byte> buf = stackalloc byte[5];
        // Fills the buffer from the end, so the lowest seven bits land last. Only that final byte
        // lacks 0x80, and just the used tail is written. Example: 0 is the single byte 0x00, and
        // 128 is 0x81 0x00.
        int idx = 4;
        buf[idx--] = (byte)(value & 0x7F);
        value >>= 7;
        while (value > 0)
        {
            buf[idx--] = (byte)((value & 0x7F) | 0x80);
            value >>= 7;
        }
        s.Write(buf.Slice(idx + 1));
    }

    private static string ReadNullTerminatedUtf8(ReadOnlySpan<byte> span, ref int pos)
    {
        // Reads up to the next zero byte. With no terminator, the string runs to the end of the
        // span and pos stops there without error. Otherwise pos ends just past the terminator,
        // which is never part of the text.
        int end = pos;
        while (end < span.Length && span[end] != 0x00) end++;
        string val = Encoding.UTF8.GetString(span.Slice(pos, end - pos));
        pos = end;
        if (pos < span.Length && span[pos] == 0x00) pos++;
        return val;
    }
}
