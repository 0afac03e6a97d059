// Stand-in for Microsoft.Exchange.Data.ContentTypes.Tnef.TnefReader (Microsoft.Exchange.Data.Common.dll):
// reads the attributes of a TNEF stream, handing on to MimeKit's TnefReader.
using System.IO;

namespace Microsoft.Exchange.Data.ContentTypes.Tnef
{
    public class TnefReader
    {
        internal readonly MimeKit.Tnef.TnefReader reader;

        public TnefReader(Stream inputStream, int defaultMessageCodepage, TnefComplianceMode complianceMode)
        {
            // The complianceMode argument is ignored in this stub, and MimeKit always reads in
            // Loose mode. The library's reader applies the mode it is given.
            reader = new MimeKit.Tnef.TnefReader(inputStream, defaultMessageCodepage, MimeKit.Tnef.TnefComplianceMode.Loose);
        }

        public short AttachmentKey
        {
            get { return reader.AttachmentKey; }
        }

        public TnefComplianceStatus ComplianceStatus
        {
            get { return (TnefComplianceStatus)(int)reader.ComplianceStatus; }
        }

        public TnefAttributeLevel AttributeLevel
        {
            get { return (TnefAttributeLevel)(int)reader.AttributeLevel; }
        }

        public TnefAttributeTag AttributeTag
        {
            get { return (TnefAttributeTag)(int)reader.AttributeTag; }
        }

        public TnefPropertyReader PropertyReader
        {
            get { return new TnefPropertyReader(reader.TnefPropertyReader); }
        }

        public bool ReadNextAttribute()
        {
            return reader.ReadNextAttribute();
        }
    }
}
