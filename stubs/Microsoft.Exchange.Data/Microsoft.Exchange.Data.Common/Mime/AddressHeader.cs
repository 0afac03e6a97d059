// Stand-in for Microsoft.Exchange.Data.Mime.AddressHeader (Microsoft.Exchange.Data.Common.dll):
// an address list header (From, To, Cc, ...) whose children are MimeRecipient nodes, parsed and written by MimeKit.
using System.Collections.Generic;
using System.Text;
using MimeKit;

namespace Microsoft.Exchange.Data.Mime
{
    /// <summary>
    /// The class is internal in this stub, unlike the library, where AddressHeader is public. Code
    /// outside this assembly therefore can't name or cast to it here.
    /// </summary>
    internal class AddressHeader : Header
    {
        private string unparsed;

        internal AddressHeader(string name, HeaderId headerId)
            : base(name, headerId)
        {
        }

        public override string Value
        {
            get { return GetRawValue(); }
            set
            {
                children.Clear();
                unparsed = null;
                Load(Encoding.UTF8.GetBytes(value ?? ""), value);
            }
        }

        public override MimeNode AppendChild(MimeNode newChild)
        {
            if (!(newChild is MimeRecipient))
                throw new System.ArgumentException("An address header holds recipients only.", "newChild");
            return base.AppendChild(newChild);
        }

        public override MimeNode Clone()
        {
            AddressHeader header = new AddressHeader(Name, HeaderId) { unparsed = unparsed };
            foreach (MimeNode child in children)
                header.AppendChild(child.Clone());
            return header;
        }

        internal override void Load(byte[] raw, string decoded)
        {
            InternetAddressList list;
            if (!InternetAddressList.TryParse(ParserOptions.Default, raw, out list))
            {
                // kept as it is when it is no address list
                unparsed = decoded;
                return;
            }
            foreach (MailboxAddress mailbox in list.Mailboxes)
            {
                MimeRecipient recipient = new MimeRecipient();
                recipient.DisplayName = mailbox.Name;
                recipient.Email = mailbox.Address;
                AppendChild(recipient);
            }
        }

        internal override string GetRawValue()
        {
            if (unparsed != null && !HasChildren)
                return unparsed;
            InternetAddressList list = new InternetAddressList();
            foreach (MimeNode child in children)
            {
                MimeRecipient recipient = (MimeRecipient)child;
                list.Add(new MailboxAddress(recipient.DisplayName ?? "", recipient.Email ?? ""));
            }
            return list.ToString(FormatOptions.Default, true);
        }
    }
}
