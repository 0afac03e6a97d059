// Stand-in for the enumerations of Microsoft.Exchange.Data.Mime (Microsoft.Exchange.Data.Common.dll)
// that the transport agent uses: HeaderId, ContentTransferEncoding, CachingMode, MimeComplianceStatus.
namespace Microsoft.Exchange.Data.Mime
{
    /// <summary>
    /// Only some of Exchange's header ids are defined here, and MimeComplianceStatus below likewise
    /// holds only a few of its flags.
    /// </summary>
    public enum HeaderId
    {
        Unknown = 0,
        Received = 1,
        Date = 2,
        From = 3,
        Subject = 4,
        To = 6,
        Cc = 7,
        Bcc = 8,
        MessageId = 9,
        Keywords = 14,
        DispositionNotificationTo = 26,
        ContentDescription = 30,
        ContentDisposition = 31,
        ContentId = 32,
        ContentLocation = 34,
        ContentTransferEncoding = 36,
        ContentType = 37,
        Importance = 38,
        ContentDuration = 40,
        ContentFeatures = 41,
        Priority = 42,
        ThreadTopic = 43,
        ApparentlyTo = 47,
    }

    public enum ContentTransferEncoding
    {
        Unknown = 0,
        SevenBit,
        EightBit,
        Binary,
        QuotedPrintable,
        Base64,
        UUEncode,
        BinHex,
    }

    public enum CachingMode
    {
        Copy = 0,
        Source,
    }

    public enum MimeComplianceStatus
    {
        Compliant = 0,
        MissingBoundary = 1,
        MissingBodySeparator = 32,
        InvalidHeader = 512,
    }
}
