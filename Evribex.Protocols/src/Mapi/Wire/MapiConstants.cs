/*
 * Defines restriction value-form codes and named MAPI error codes as plain numbers that are
 * compared by value.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace Evribex.Protocols.Mapi.Wire
{
    /// <summary>
    /// Members carry explicit values 0, 1 and 2, so reordering them leaves each code unchanged.
    /// </summary>
    public enum RestrictionValueForm
    {
        Plain = 0, // SHORT_CHARS_Form
        AddressBook = 1, // SHORT_CHARS_ADRLIST_Form
        ShortBinary = 2, // SHORT_BIN_Form
    }

    // Well-known MAPI error codes.
    public static class MapiError
    {
        /// <summary>
        /// Success is 0; codes with the high bit set, such as 0x80040111, are negative when cast to
        /// int, while SyncIgnore 0x00040801 and the 0x000003xx-0x000007xx codes stay positive, so
        /// an int sign test alone won't separate failures from the rest.
        /// </summary>
        public const uint Success                   = 0x00000000;
        public const uint ServerOom                 = 0x000003F0;
        public const uint UnknownUser                   = 0x000003EB;
        public const uint LoginFailure              = 0x80040111;
        public const uint WrongServer               = 0x00000478;
        public const uint NullObject                = 0x000004B9;
        public const uint RpcFormat                 = 0x000004B6;
        public const uint BufferTooSmall            = 0x0000047D;
        public const uint TooBig                    = 0x80040305;
        public const uint NotFound                  = 0x8004010F;
        /// <summary>
        /// NotSupported and NoSupport share 0x80040102, so a switch cannot list both as case
        /// labels, and a value-to-name lookup cannot tell them apart.
        /// </summary>
        public const uint NotSupported                      = 0x80040102;
        public const uint NoSupport                 = 0x80040102;
        public const uint InvalidParam              = 0x80070057;
        public const uint AccessDenied              = 0x80070005;
        public const uint CallFailed                = 0x80004005;
        public const uint InvalidObject             = 0x80040108;
        public const uint ObjectModified            = 0x80040109;
        public const uint ObjectDeleted             = 0x8004010A;
        public const uint NotInitialized            = 0x80040605;
        public const uint TableTooBig               = 0x80040403;
        public const uint InvalidBookmark           = 0x80040405;
        public const uint NotEnoughMemory           = 0x8007000E;
        /// <summary>
        /// Collision and DuplicateName share 0x80040604, with the same switch and lookup limits.
        /// </summary>
        public const uint Collision                 = 0x80040604;
        public const uint DuplicateName             = 0x80040604;
        public const uint NoReceiveFolder           = 0x00000463;
        public const uint UnableToComplete          = 0x80040400;
        public const uint TooComplex                = 0x80040117;
        public const uint Computed                  = 0x8004011A;
        public const uint NotImplemented            = 0x80040FFF;
        public const uint Rejected                  = 0x000007EE;
        public const uint MaxObjsExceeded           = 0x00000477;
        public const uint TooManyRecips             = 0x80040203;
        public const uint TooManyNamedProps         = 0x80040900;
        public const uint SyncIgnore                = 0x00040801;
        public const uint SyncObjectDeleted         = 0x80040800;
        public const uint SyncConflict              = 0x80040802;
        public const uint NotPrivateStore                = 0x80040115;
        public const uint ShutoffQuotaExceeded      = 0x80040120;
    }
}
