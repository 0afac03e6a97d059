// Stand-in for Microsoft.Exchange.Data.Mime.ComplexHeader (Microsoft.Exchange.Data.Common.dll):
// a header with a value and MimeParameter children (Content-Type, Content-Disposition), parsed and written by MimeKit.
using System;
using System.Text;
using MimeKit;

namespace Microsoft.Exchange.Data.Mime
{
    /// <summary>
    /// This one class serves both Content-Type and Content-Disposition here, told apart by
    /// HeaderId, whereas Exchange has separate ContentTypeHeader and ContentDispositionHeader
    /// classes.
    /// </summary>
    public class ComplexHeader : Header
    {
        private string value;

        internal ComplexHeader(string name, HeaderId headerId)
            : base(name, headerId)
        {
        }

        public override string Value
        {
            get { return value; }
            set { this.value = value; }
        }

        public MimeParameter this[string name]
        {
            get
            {
                foreach (MimeNode child in children)
                {
                    MimeParameter parameter = (MimeParameter)child;
                    if (string.Equals(parameter.Name, name, StringComparison.OrdinalIgnoreCase))
                        return parameter;
                }
                return null;
            }
        }

        public override MimeNode AppendChild(MimeNode newChild)
        {
            MimeParameter parameter = newChild as MimeParameter;
            if (parameter == null)
                throw new ArgumentException("A complex header holds parameters only.", "newChild");
            MimeParameter old = this[parameter.Name];
            if (old != null)
                RemoveChild(old);
            return base.AppendChild(newChild);
        }

        public override MimeNode Clone()
        {
            ComplexHeader header = new ComplexHeader(Name, HeaderId) { value = value };
            foreach (MimeNode child in children)
                header.AppendChild(child.Clone());
            return header;
        }

        internal override void Load(byte[] raw, string decoded)
        {
            ParameterList parameters = null;
            if (HeaderId == HeaderId.ContentType)
            {
                ContentType type;
                if (ContentType.TryParse(ParserOptions.Default, raw, out type))
                {
                    value = type.MimeType;
                    parameters = type.Parameters;
                }
            }
            else
            {
                ContentDisposition disposition;
                if (ContentDisposition.TryParse(ParserOptions.Default, raw, out disposition))
                {
                    value = disposition.Disposition;
                    parameters = disposition.Parameters;
                }
            }
            if (parameters == null)
            {
                value = (decoded ?? "").Trim();
                return;
            }
            foreach (Parameter parameter in parameters)
                AppendChild(new MimeParameter(parameter.Name, parameter.Value));
        }

        internal override string GetRawValue()
        {
            string text;
            if (HeaderId == HeaderId.ContentType)
            {
                ContentType type = ContentType.Parse(string.IsNullOrEmpty(value) ? "text/plain" : value);
                foreach (MimeNode child in children)
                    type.Parameters[((MimeParameter)child).Name] = ((MimeParameter)child).Value ?? "";
                text = type.ToString(FormatOptions.Default, Encoding.UTF8, true);
            }
            else
            {
                ContentDisposition disposition = new ContentDisposition(string.IsNullOrEmpty(value) ? ContentDisposition.Attachment : value);
                foreach (MimeNode child in children)
                    disposition.Parameters[((MimeParameter)child).Name] = ((MimeParameter)child).Value ?? "";
                text = disposition.ToString(FormatOptions.Default, Encoding.UTF8, true);
            }
            // MimeKit writes "Name: value" folded; keep the value, unfolded
            text = text.Substring(text.IndexOf(':') + 1).Replace("\r\n", "").Replace("\n", "");
            return text.Trim();
        }
    }
}
