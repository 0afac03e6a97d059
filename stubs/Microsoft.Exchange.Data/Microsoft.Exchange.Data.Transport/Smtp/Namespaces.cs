// Part of the stand-in for Microsoft.Exchange.Data.Transport.dll: the transport agent imports this namespace of the
// real assembly (using directive) without naming a type from it; it holds one empty marker so the name exists.
namespace Microsoft.Exchange.Data.Transport.Smtp.Tarpit
{
    internal static class NamespaceMarker
    {
    }
}
