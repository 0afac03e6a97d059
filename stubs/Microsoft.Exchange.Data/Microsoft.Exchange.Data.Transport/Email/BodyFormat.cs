// Stand-in for Microsoft.Exchange.Data.Transport.Email.BodyFormat and AttachmentType (Microsoft.Exchange.Data.Transport.dll).
namespace Microsoft.Exchange.Data.Transport.Email
{
    public enum BodyFormat
    {
        None = 0,
        Text,
        Rtf,
        Html,
    }

    public enum AttachmentType
    {
        Regular = 0,
        EmbeddedMessage,
        OleObject,
    }
}
