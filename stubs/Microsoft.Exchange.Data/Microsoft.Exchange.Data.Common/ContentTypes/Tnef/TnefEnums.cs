// Stand-in for the TNEF enumerations of Microsoft.Exchange.Data.ContentTypes.Tnef (Microsoft.Exchange.Data.Common.dll)
// that the transport agent uses; attribute tags carry the TNEF wire values (type << 16 | id).
using System;

namespace Microsoft.Exchange.Data.ContentTypes.Tnef
{
    public enum TnefAttributeTag
    {
        Subject = 0x00018004,
        AttachTitle = 0x00018010,
        Body = 0x0002800C,
        AttachData = 0x0006800F,
        AttachRenderData = 0x00069002,
        MapiProperties = 0x00069003,
        Attachment = 0x00069005,
        OemCodepage = 0x00069007,
        TnefVersion = 0x00089006,
    }

    public enum TnefAttributeLevel
    {
        Message = 1,
        Attachment = 2,
    }

    public enum TnefComplianceMode
    {
        Loose = 1,
    }

    [Flags]
    public enum TnefComplianceStatus
    {
        Compliant = 0,
    }

    [Flags]
    public enum TnefWriterFlags
    {
        Default = 0,
        AllowAnyCodePage = 1,
    }
}
