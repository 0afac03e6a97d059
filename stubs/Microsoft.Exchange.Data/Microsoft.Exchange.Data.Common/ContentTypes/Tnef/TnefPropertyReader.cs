// Stand-in for Microsoft.Exchange.Data.ContentTypes.Tnef.TnefPropertyReader (Microsoft.Exchange.Data.Common.dll):
// reads the MAPI properties of the current TNEF attribute, handing on to MimeKit's TnefPropertyReader.
namespace Microsoft.Exchange.Data.ContentTypes.Tnef
{
    public struct TnefPropertyReader
    {
        internal MimeKit.Tnef.TnefPropertyReader reader;

        internal TnefPropertyReader(MimeKit.Tnef.TnefPropertyReader reader)
        {
            this.reader = reader;
        }

        public TnefPropertyTag PropertyTag
        {
            get { return TnefPropertyTag.FromMimeKit(reader.PropertyTag); }
        }

        public bool ReadNextProperty()
        {
            return reader.ReadNextProperty();
        }
    }
}
