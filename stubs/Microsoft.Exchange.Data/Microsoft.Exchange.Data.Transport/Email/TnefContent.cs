// Part of the stand-in for Microsoft.Exchange.Data.Transport.Email (Microsoft.Exchange.Data.Transport.dll):
// the content of a TNEF (application/ms-tnef) message as EmailMessage shows it: the body and the attachments,
// read with MimeKit's TnefReader; a changed body or attachment is written back by copying the TNEF stream
// attribute by attribute (TnefWriter) with the change made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MimeKit.IO;
using MimeKit.Tnef;
using Microsoft.Exchange.Data.ContentTypes.Tnef;
using TnefAttributeLevel = Microsoft.Exchange.Data.ContentTypes.Tnef.TnefAttributeLevel;
using TnefAttributeTag = Microsoft.Exchange.Data.ContentTypes.Tnef.TnefAttributeTag;
using TnefComplianceMode = Microsoft.Exchange.Data.ContentTypes.Tnef.TnefComplianceMode;
using TnefPropertyTag = Microsoft.Exchange.Data.ContentTypes.Tnef.TnefPropertyTag;
using TnefReader = Microsoft.Exchange.Data.ContentTypes.Tnef.TnefReader;
using MapiPropertyReader = MimeKit.Tnef.TnefPropertyReader;

namespace Microsoft.Exchange.Data.Transport.Email
{
    internal sealed class TnefContent
    {
        internal const int AttachMethodEmbedded = 5;
        internal const int AttachMethodOle = 6;

        private const int PropBody = 0x1000, PropRtfCompressed = 0x1009, PropBodyHtml = 0x1013, PropSubject = 0x0037,
            PropMessageId = 0x1035, PropCpid = 0x3FDE, PropMessageCodepage = 0x3FFD, PropAttachData = 0x3701,
            PropAttachFilename = 0x3704, PropAttachMethod = 0x3705, PropAttachLongFilename = 0x3707,
            PropDisplayName = 0x3001, PropAttachSize = 0x0E20;

        private static readonly byte[] IidMessage = { 0x07, 0x03, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 };

        internal sealed class Item
        {
            public string Name;
            public int Method = 1;
            public byte[] Data;
            public bool ObjectData;
        }

        private byte[] data;
        private readonly Action<byte[]> commit;
        private int codePage = 1252;
        private string rtf, html, text;

        internal readonly List<Item> Items = new List<Item>();

        internal string Subject;
        internal string MessageId;

        public TnefContent(byte[] data, Action<byte[]> commit)
        {
            this.data = data;
            this.commit = commit;
            Parse();
        }

        internal int CodePage
        {
            get { return codePage; }
        }

        internal BodyFormat BodyFormat
        {
            get { return rtf != null ? BodyFormat.Rtf : html != null ? BodyFormat.Html : text != null ? BodyFormat.Text : BodyFormat.None; }
        }

        internal byte[] GetBody()
        {
            Encoding encoding = Encoding.GetEncoding(codePage);
            return encoding.GetBytes(rtf ?? html ?? text ?? "");
        }

        internal void SetBody(byte[] body)
        {
            Encoding encoding = Encoding.GetEncoding(codePage);
            string value = encoding.GetString(body);
            BodyFormat format = BodyFormat;
            byte[] raw;
            TnefPropertyTag tag;
            if (format == BodyFormat.Rtf)
            {
                // compressed RTF in its uncompressed form: sizes, "MELA", CRC 0, then the RTF
                byte[] rtfBytes = encoding.GetBytes(value);
                raw = new byte[16 + rtfBytes.Length];
                BitConverter.GetBytes(12 + rtfBytes.Length).CopyTo(raw, 0);
                BitConverter.GetBytes(rtfBytes.Length).CopyTo(raw, 4);
                BitConverter.GetBytes(0x414C454D).CopyTo(raw, 8);
                rtfBytes.CopyTo(raw, 16);
                tag = new TnefPropertyTag(PropRtfCompressed << 16 | 0x0102);
                rtf = value;
            }
            else if (format == BodyFormat.Html)
            {
                raw = body;
                tag = new TnefPropertyTag(PropBodyHtml << 16 | 0x0102);
                html = value;
            }
            else
            {
                raw = Encoding.Unicode.GetBytes(value);
                tag = TnefPropertyTag.BodyW;
                text = value;
            }
            Rewrite(-1, null, tag, raw);
        }

        internal void Remove(Item item)
        {
            Rewrite(Items.IndexOf(item), null, default(TnefPropertyTag), null);
            Items.Remove(item);
        }

        internal void SetData(Item item, byte[] newData)
        {
            item.Data = newData;
            Rewrite(Items.IndexOf(item), item, default(TnefPropertyTag), null);
        }

        private void Parse()
        {
            MimeKit.Tnef.TnefReader reader = new MimeKit.Tnef.TnefReader(new MemoryStream(data, false), 1252, MimeKit.Tnef.TnefComplianceMode.Loose);
            Item item = null;
            while (reader.ReadNextAttribute())
            {
                int tag = (int)reader.AttributeTag;
                if ((int)reader.AttributeLevel == (int)TnefAttributeLevel.Attachment)
                {
                    if (tag == (int)TnefAttributeTag.AttachRenderData || item == null)
                    {
                        item = new Item();
                        Items.Add(item);
                    }
                    if (tag == (int)TnefAttributeTag.AttachTitle && item.Name == null)
                        item.Name = Encoding.GetEncoding(codePage).GetString(ReadRaw(reader)).TrimEnd('\0');
                    else if (tag == (int)TnefAttributeTag.AttachData)
                        item.Data = ReadRaw(reader);
                    else if (tag == (int)TnefAttributeTag.Attachment)
                        ReadAttachmentProperties(reader.TnefPropertyReader, item);
                }
                else if (tag == (int)TnefAttributeTag.OemCodepage)
                {
                    codePage = BitConverter.ToInt32(ReadRaw(reader), 0);
                }
                else if (tag == (int)TnefAttributeTag.MapiProperties)
                {
                    ReadMessageProperties(reader.TnefPropertyReader);
                }
                else if (tag == (int)TnefAttributeTag.Subject && Subject == null)
                {
                    Subject = Encoding.GetEncoding(codePage).GetString(ReadRaw(reader)).TrimEnd('\0');
                }
                else if (tag == (int)TnefAttributeTag.Body && text == null)
                {
                    text = Encoding.GetEncoding(codePage).GetString(ReadRaw(reader)).TrimEnd('\0');
                }
            }
        }

        private void ReadMessageProperties(MapiPropertyReader properties)
        {
            while (properties.ReadNextProperty())
            {
                switch (TnefPropertyTag.FromMimeKit(properties.PropertyTag).Id)
                {
                    case PropCpid:
                    case PropMessageCodepage:
                        codePage = properties.ReadValueAsInt32();
                        break;
                    case PropSubject:
                        Subject = properties.ReadValueAsString();
                        break;
                    case PropMessageId:
                        MessageId = properties.ReadValueAsString();
                        break;
                    case PropBody:
                        text = properties.ReadValueAsString();
                        break;
                    case PropBodyHtml:
                        html = Encoding.GetEncoding(codePage).GetString(properties.ReadValueAsBytes());
                        break;
                    case PropRtfCompressed:
                        MemoryStream decompressed = new MemoryStream();
                        using (FilteredStream filtered = new FilteredStream(decompressed))
                        {
                            filtered.Add(new RtfCompressedToRtf());
                            byte[] compressed = properties.ReadValueAsBytes();
                            filtered.Write(compressed, 0, compressed.Length);
                            filtered.Flush();
                        }
                        rtf = Encoding.GetEncoding(28591).GetString(decompressed.ToArray());
                        break;
                }
            }
        }

        private static void ReadAttachmentProperties(MapiPropertyReader properties, Item item)
        {
            while (properties.ReadNextProperty())
            {
                TnefPropertyTag tag = TnefPropertyTag.FromMimeKit(properties.PropertyTag);
                switch (tag.Id)
                {
                    case PropAttachLongFilename:
                        item.Name = properties.ReadValueAsString();
                        break;
                    case PropAttachFilename:
                    case PropDisplayName:
                        if (item.Name == null)
                            item.Name = properties.ReadValueAsString();
                        break;
                    case PropAttachMethod:
                        item.Method = properties.ReadValueAsInt32();
                        break;
                    case PropAttachData:
                        MemoryStream value = new MemoryStream();
                        properties.GetRawValueReadStream().CopyTo(value);
                        byte[] bytes = value.ToArray();
                        item.ObjectData = tag.Type == 0x000D;
                        if (item.ObjectData && bytes.Length >= 16)
                        {
                            byte[] rest = new byte[bytes.Length - 16];
                            Array.Copy(bytes, 16, rest, 0, rest.Length);
                            bytes = rest;
                        }
                        item.Data = bytes;
                        break;
                }
            }
        }

        private static byte[] ReadRaw(MimeKit.Tnef.TnefReader reader)
        {
            MemoryStream value = new MemoryStream();
            byte[] buffer = new byte[8192];
            int read;
            while ((read = reader.ReadAttributeRawValue(buffer, 0, buffer.Length)) > 0)
                value.Write(buffer, 0, read);
            return value.ToArray();
        }

        // copies the TNEF stream: the attachment at index is left out (changed == null) or gets changed.Data;
        // a body property given takes the place of the message's body properties
        private void Rewrite(int index, Item changed, TnefPropertyTag bodyTag, byte[] body)
        {
            TnefReader source = new TnefReader(new MemoryStream(data, false), 1252, TnefComplianceMode.Loose);
            MemoryStream result = new MemoryStream();
            TnefWriter writer = new TnefWriter(result, source.AttachmentKey, codePage, TnefWriterFlags.AllowAnyCodePage);
            int current = -1;
            bool first = true;
            while (source.ReadNextAttribute())
            {
                TnefAttributeTag tag = source.AttributeTag;
                if (source.AttributeLevel == TnefAttributeLevel.Attachment)
                {
                    if (tag == TnefAttributeTag.AttachRenderData || first)
                        current++;
                    first = false;
                    if (current == index)
                    {
                        if (changed == null)
                            continue;
                        if (tag == TnefAttributeTag.AttachData)
                        {
                            writer.StartAttribute(tag, TnefAttributeLevel.Attachment);
                            writer.WriteAttributeRawValue(changed.Data, 0, changed.Data.Length);
                            continue;
                        }
                        if (tag == TnefAttributeTag.Attachment)
                        {
                            writer.StartAttribute(tag, TnefAttributeLevel.Attachment);
                            Microsoft.Exchange.Data.ContentTypes.Tnef.TnefPropertyReader properties = source.PropertyReader;
                            while (properties.ReadNextProperty())
                            {
                                TnefPropertyTag property = properties.PropertyTag;
                                int id = property.Id;
                                if (id == PropAttachData)
                                {
                                    writer.StartProperty(changed.ObjectData ? TnefPropertyTag.AttachDataObj : new TnefPropertyTag(PropAttachData << 16 | 0x0102));
                                    writer.StartPropertyValue();
                                    if (changed.ObjectData)
                                        writer.WritePropertyRawValue(IidMessage, 0, IidMessage.Length);
                                    writer.WritePropertyRawValue(changed.Data, 0, changed.Data.Length);
                                }
                                else if (id == PropAttachSize)
                                {
                                    writer.StartProperty(property);
                                    writer.StartPropertyValue();
                                    writer.WritePropertyRawValue(BitConverter.GetBytes(changed.Data.Length), 0, 4);
                                }
                                else
                                {
                                    writer.WriteProperty(properties);
                                }
                            }
                            continue;
                        }
                    }
                }
                else if (body != null && tag == TnefAttributeTag.Body)
                {
                    continue;
                }
                else if (body != null && tag == TnefAttributeTag.MapiProperties)
                {
                    writer.StartAttribute(tag, TnefAttributeLevel.Message);
                    Microsoft.Exchange.Data.ContentTypes.Tnef.TnefPropertyReader properties = source.PropertyReader;
                    while (properties.ReadNextProperty())
                    {
                        int id = properties.PropertyTag.Id;
                        if (id != PropBody && id != PropRtfCompressed && id != PropBodyHtml)
                            writer.WriteProperty(properties);
                    }
                    writer.StartProperty(bodyTag);
                    writer.StartPropertyValue();
                    writer.WritePropertyRawValue(body, 0, body.Length);
                    continue;
                }
                writer.WriteAttribute(source);
            }
            writer.Flush();
            data = result.ToArray();
            commit(data);
        }

        internal static byte[] ReadAll(Stream stream)
        {
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }
}
