// Stand-in for the envelope enumerations of Microsoft.Exchange.Data.Transport (Microsoft.Exchange.Data.Transport.dll):
// DeliveryMethod, DeliveryPriority, DsnFormatRequested, DsnTypeRequested.
using System;

namespace Microsoft.Exchange.Data.Transport
{
    public enum DeliveryMethod
    {
        Smtp = 1,
        File = 3,
    }

    public enum DeliveryPriority
    {
        Normal = 0,
    }

    public enum DsnFormatRequested
    {
        Default = 0,
    }

    [Flags]
    public enum DsnTypeRequested
    {
        Default = 0,
    }
}
