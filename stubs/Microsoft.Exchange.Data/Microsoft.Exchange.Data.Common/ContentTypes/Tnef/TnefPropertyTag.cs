// Stand-in for Microsoft.Exchange.Data.ContentTypes.Tnef.TnefPropertyTag (Microsoft.Exchange.Data.Common.dll):
// a MAPI property tag (id << 16 | type) with the tags the transport agent names.
namespace Microsoft.Exchange.Data.ContentTypes.Tnef
{
    /// <summary>
    /// Only the property tags listed below exist in this stub, whereas the Exchange struct defines
    /// constants for many more MAPI properties.
    /// </summary>
    public struct TnefPropertyTag
    {
        public static readonly TnefPropertyTag Importance = new TnefPropertyTag(0x00170003);
        public static readonly TnefPropertyTag Priority = new TnefPropertyTag(0x00260003);
        public static readonly TnefPropertyTag SubjectW = new TnefPropertyTag(0x0037001F);
        public static readonly TnefPropertyTag ClientSubmitTime = new TnefPropertyTag(0x00390040);
        public static readonly TnefPropertyTag TnefCorrelationKey = new TnefPropertyTag(0x007F0102);
        public static readonly TnefPropertyTag SenderEmailAddressW = new TnefPropertyTag(0x0C1F001F);
        public static readonly TnefPropertyTag BodyW = new TnefPropertyTag(0x1000001F);
        public static readonly TnefPropertyTag InternetMessageIdA = new TnefPropertyTag(0x1035001E);
        public static readonly TnefPropertyTag InternetMessageIdW = new TnefPropertyTag(0x1035001F);
        public static readonly TnefPropertyTag DisplayNameW = new TnefPropertyTag(0x3001001F);
        public static readonly TnefPropertyTag CreationTime = new TnefPropertyTag(0x30070040);
        public static readonly TnefPropertyTag MdbProvider = new TnefPropertyTag(0x34140102);
        public static readonly TnefPropertyTag AttachDataObj = new TnefPropertyTag(0x3701000D);
        public static readonly TnefPropertyTag AttachMethod = new TnefPropertyTag(0x37050003);
        public static readonly TnefPropertyTag RenderingPosition = new TnefPropertyTag(0x370B0003);
        public static readonly TnefPropertyTag AttachFlags = new TnefPropertyTag(0x37140003);
        public static readonly TnefPropertyTag InternetCPID = new TnefPropertyTag(0x3FDE0003);
        public static readonly TnefPropertyTag MessageCodepage = new TnefPropertyTag(0x3FFD0003);

        internal readonly int Value;

        internal TnefPropertyTag(int value)
        {
            Value = value;
        }

        // MimeKit's tag as an int is type << 16 | id
        internal static TnefPropertyTag FromMimeKit(MimeKit.Tnef.TnefPropertyTag tag)
        {
            int value = (int)tag;
            return new TnefPropertyTag(((value & 0xFFFF) << 16) | ((value >> 16) & 0xFFFF));
        }

        internal int Id
        {
            get { return (Value >> 16) & 0xFFFF; }
        }

        internal int Type
        {
            get { return Value & 0xFFFF; }
        }

        public override bool Equals(object obj)
        {
            return obj is TnefPropertyTag && ((TnefPropertyTag)obj).Value == Value;
        }

        public override int GetHashCode()
        {
            return Value;
        }
    }
}
