/*
 * Enumerates error codes as fixed integers: zero is Success, and each failure kind has its own
 * value, running without gaps from 0x01 to 0x1F.
 */
namespace Themisto.Common
{
    public enum ErrorCode
    {
        /// <summary>
        /// Each member has an explicit value, so inserting a member elsewhere does not shift the
        /// numbers of the others.
        /// </summary>
        Success = 0,
        GeneralException = 0x01,
        ProtocolVersionError = 0x02,
        AssociationError = 0x03,
        ApplicationContextNameNotSupported = 0x04,
        NoReasonGiven = 0x05,
        ReasonNotSpecified = 0x06,
        InvalidPresentationContextId = 0x07,
        UnsupportedAbstractSyntax = 0x08,
        UnsupportedTransferSyntax = 0x09,
        InvalidAcceptedPresentationContext = 0x0A,
        InvalidUserInformation = 0x0B,
        UnsupportedCommandField = 0x0C,
        UnrecognizedPduType = 0x0D,
        UnsupportedImageFormat = 0x0E,
        InvalidImageData = 0x0F,
        InvalidData = 0x10,
        InvalidDataLength = 0x11,
        InvalidFile = 0x12,
        InvalidVrType = 0x13,
        InvalidVmType = 0x14,
        InvalidArg = 0x15,
        CodecError = 0x16,
        InvalidFunctionCall = 0x17,
        InvalidPropertyCall = 0x18,
        ElementNotContain = 0x19,
        UnsupportedUid = 0x1A,
        NoElementInDictionary = 0x1B,
        ValueNull = 0x1C,
        LocalServerError = 0x1D,
        FileFormat = 0x1E,
        FileOpen = 0x1F
    }
}
