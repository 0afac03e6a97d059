// Part of the stand-in for Microsoft.Exchange.Data.Common.dll: the transport agent imports these namespaces of the
// real assembly (using directives) without naming a type from them; each holds one empty marker so the names exist.
namespace Microsoft.Exchange.Data.Common
{
    internal static class NamespaceMarker
    {
    }
}

namespace Microsoft.Exchange.Data.Common.EventLog
{
    internal static class NamespaceMarker
    {
    }
}

namespace Microsoft.Exchange.Data.Common.SenderManagement
{
    internal static class NamespaceMarker
    {
    }
}

namespace Microsoft.Exchange.Data.Mime.Decoders
{
    internal static class NamespaceMarker
    {
    }
}
