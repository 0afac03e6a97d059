// Stand-in for Microsoft.Exchange.Data.ContentTypes.Tnef.TnefWriter (Microsoft.Exchange.Data.Common.dll):
// a small TNEF writer: signature, attributes (level, tag, length, data, checksum) and MAPI property lists.
// An attribute is kept until the next attribute starts or Flush is called, then written whole.
using System;
using System.IO;
using System.Text;

namespace Microsoft.Exchange.Data.ContentTypes.Tnef
{
    public class TnefWriter
    {
        private const int TnefSignature = 0x223E9F78;

        private readonly Stream output;
        private int messageCodePage;

        private MemoryStream attribute;
        private TnefAttributeTag attributeTag;
        private TnefAttributeLevel attributeLevel;
        private bool propertyList;
        private int propertyCount;

        private TnefPropertyTag propertyTag;
        private MemoryStream propertyValue;

        /// <summary>
        /// The flags argument is ignored in this stub, so AllowAnyCodePage changes nothing, whereas
        /// the Exchange writer takes its flags into account.
        /// </summary>
        public TnefWriter(Stream outputStream, short attachmentKey, int messageCodePage, TnefWriterFlags flags)
        {
            output = outputStream;
            this.messageCodePage = messageCodePage;
            BinaryWriter header = new BinaryWriter(output);
            header.Write(TnefSignature);
            header.Write(attachmentKey);
            header.Flush();
        }

        public int MessageCodePage
        {
            get { return messageCodePage; }
        }

        public void WriteTnefVersion()
        {
            StartAttribute(TnefAttributeTag.TnefVersion, TnefAttributeLevel.Message);
            WriteAttributeRawValue(BitConverter.GetBytes(0x00010000), 0, 4);
        }

        public void WriteOemCodePage(int codePage)
        {
            messageCodePage = codePage;
            StartAttribute(TnefAttributeTag.OemCodepage, TnefAttributeLevel.Message);
            WriteAttributeRawValue(BitConverter.GetBytes(codePage), 0, 4);
            WriteAttributeRawValue(BitConverter.GetBytes(0), 0, 4);
        }

        public void StartAttribute(TnefAttributeTag tag, TnefAttributeLevel level)
        {
            EndAttribute();
            attribute = new MemoryStream();
            attributeTag = tag;
            attributeLevel = level;
            propertyList = tag == TnefAttributeTag.MapiProperties || tag == TnefAttributeTag.Attachment;
            propertyCount = 0;
        }

        public void WriteAttributeRawValue(byte[] buffer, int offset, int count)
        {
            attribute.Write(buffer, offset, count);
        }

        public void WriteAttribute(TnefReader reader)
        {
            StartAttribute(reader.AttributeTag, reader.AttributeLevel);
            // of a property list MimeKit has read the count already: the raw value is the properties
            if (propertyList)
                propertyCount = reader.reader.TnefPropertyReader.PropertyCount;
            byte[] buffer = new byte[8192];
            int read;
            while ((read = reader.reader.ReadAttributeRawValue(buffer, 0, buffer.Length)) > 0)
                attribute.Write(buffer, 0, read);
        }

        public void StartProperty(TnefPropertyTag tag)
        {
            EndProperty();
            propertyTag = tag;
            propertyValue = new MemoryStream();
            propertyCount++;
        }

        /// <summary>
        /// This is empty in this stub, so raw values written after it go into the same buffer as
        /// the earlier ones and are closed as one value, whereas in Exchange it starts the next
        /// value of a multivalued property.
        /// </summary>
        public void StartPropertyValue()
        {
        }

        public void WritePropertyRawValue(byte[] buffer, int offset, int count)
        {
            propertyValue.Write(buffer, offset, count);
        }

        // copies the property the reader stands on
        public void WriteProperty(TnefPropertyReader reader)
        {
            EndProperty();
            propertyCount++;
            TnefPropertyTag tag = reader.PropertyTag;
            BinaryWriter w = new BinaryWriter(attribute);
            w.Write((ushort)tag.Type);
            w.Write((ushort)tag.Id);
            if (reader.reader.IsNamedProperty)
            {
                MimeKit.Tnef.TnefNameId name = reader.reader.PropertyNameId;
                w.Write(name.PropertySetGuid.ToByteArray());
                w.Write((int)name.Kind);
                if (name.Kind == MimeKit.Tnef.TnefNameIdKind.Id)
                    w.Write(name.Id);
                else
                    WriteCounted(w, Encoding.Unicode.GetBytes(name.Name + "\0"));
            }
            object value = reader.reader.ReadValue();
            int type = tag.Type & 0x0FFF;
            if ((tag.Type & 0x1000) != 0)
            {
                Array values = (Array)value;
                w.Write(values.Length);
                foreach (object item in values)
                    WriteValue(w, type, ValueBytes(type, item), true);
            }
            else
            {
                WriteValue(w, type, ValueBytes(type, value), false);
            }
        }

        public void Flush()
        {
            EndAttribute();
            output.Flush();
        }

        private void EndProperty()
        {
            if (propertyValue == null)
                return;
            BinaryWriter w = new BinaryWriter(attribute);
            w.Write((ushort)propertyTag.Type);
            w.Write((ushort)propertyTag.Id);
            byte[] data = propertyValue.ToArray();
            int type = propertyTag.Type & 0x0FFF;
            if (type == 0x1E)
                data = Append(data, 1);
            else if (type == 0x1F)
                data = Append(data, 2);
            WriteValue(w, type, data, (propertyTag.Type & 0x1000) != 0);
            propertyValue = null;
        }

        private void EndAttribute()
        {
            if (attribute == null)
                return;
            EndProperty();
            byte[] data = attribute.ToArray();
            if (propertyList)
            {
                byte[] list = new byte[data.Length + 4];
                BitConverter.GetBytes(propertyCount).CopyTo(list, 0);
                data.CopyTo(list, 4);
                data = list;
            }
            ushort checksum = 0;
            foreach (byte b in data)
                checksum = (ushort)(checksum + b);
            BinaryWriter w = new BinaryWriter(output);
            w.Write((byte)attributeLevel);
            w.Write((int)attributeTag);
            w.Write(data.Length);
            w.Write(data);
            w.Write(checksum);
            w.Flush();
            attribute = null;
        }

        private static bool IsVariable(int type)
        {
            return type == 0x1E || type == 0x1F || type == 0x102 || type == 0x0D;
        }

        private static void WriteValue(BinaryWriter w, int type, byte[] data, bool counted)
        {
            if (IsVariable(type))
            {
                if (!counted)
                    w.Write(1);
                WriteCounted(w, data);
            }
            else
            {
                w.Write(data);
                Pad(w, data.Length);
            }
        }

        private static void WriteCounted(BinaryWriter w, byte[] data)
        {
            w.Write(data.Length);
            w.Write(data);
            Pad(w, data.Length);
        }

        private static void Pad(BinaryWriter w, int length)
        {
            for (int i = length; (i & 3) != 0; i++)
                w.Write((byte)0);
        }

        private static byte[] Append(byte[] data, int zeros)
        {
            byte[] result = new byte[data.Length + zeros];
            data.CopyTo(result, 0);
            return result;
        }

        private byte[] ValueBytes(int type, object value)
        {
            switch (type)
            {
                case 0x02: return BitConverter.GetBytes(Convert.ToInt16(value));
                case 0x03:
                case 0x0A: return BitConverter.GetBytes(Convert.ToInt32(value));
                case 0x04: return BitConverter.GetBytes(Convert.ToSingle(value));
                case 0x05:
                case 0x07: return BitConverter.GetBytes(Convert.ToDouble(value));
                case 0x06:
                case 0x14: return BitConverter.GetBytes(Convert.ToInt64(value));
                case 0x0B: return BitConverter.GetBytes(Convert.ToBoolean(value) ? 1 : 0);
                case 0x40: return BitConverter.GetBytes(((DateTime)value).ToFileTimeUtc());
                case 0x48: return ((Guid)value).ToByteArray();
                case 0x1E: return Append(Encoding.GetEncoding(messageCodePage).GetBytes((string)value), 1);
                case 0x1F: return Append(Encoding.Unicode.GetBytes((string)value), 2);
                default: return value as byte[] ?? new byte[0];
            }
        }
    }
}
