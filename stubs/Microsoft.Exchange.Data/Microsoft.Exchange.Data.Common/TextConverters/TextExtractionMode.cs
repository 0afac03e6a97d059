// Stand-in for Microsoft.Exchange.Data.TextConverters.TextExtractionMode (Microsoft.Exchange.Data.Common.dll).
namespace Microsoft.Exchange.Data.TextConverters
{
    public enum TextExtractionMode
    {
        ExtractText = 1,
    }
}
