// Stand-in for Microsoft.Exchange.Data.Mime.MimeParameter (Microsoft.Exchange.Data.Common.dll):
// one parameter (name=value) of a Content-Type or Content-Disposition header.
namespace Microsoft.Exchange.Data.Mime
{
    public class MimeParameter : MimeNode
    {
        private readonly string name;

        public MimeParameter(string name, string value)
        {
            this.name = name;
            Value = value;
        }

        public string Name
        {
            get { return name; }
        }

        public string Value { get; set; }

        public override MimeNode Clone()
        {
            return new MimeParameter(name, Value);
        }
    }
}
