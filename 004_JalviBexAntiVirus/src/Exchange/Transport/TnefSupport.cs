/*
 * Builds TNEF streams with the Exchange TNEF library. createTnefWarningMessageFromOriginal copies
 * selected message-level attributes and properties from a source TNEF stream into a new writer and
 * sets a new subject, body, code pages and optional sender, then returns the still-open writer.
 * embedOriginalTnefMessage takes such a writer and appends one attachment whose data object is a
 * fixed 16-byte prefix followed by the raw bytes of a stream. The byte helpers produce the
 * little-endian values written as raw attribute and property data.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.IO;
using Microsoft.Exchange.Data.ContentTypes.Tnef;

using JalviBex.AntiVirus.Utils;

namespace JalviBex.AntiVirus.Exchange.Transport
{
    internal static class TnefSupport
    {
        /// <summary>
        /// Splits value into four little-endian bytes, so 0x12345678 becomes 78 56 34 12.
        /// </summary>
        public static Byte[] Uint32ToByteArray(UInt32 value)
        {
            Byte[] res = new Byte[4];
            res[0] = ((Byte)(value >> 0));
            res[1] = ((Byte)(value >> 8));
            res[2] = ((Byte)(value >> 16));
            res[3] = ((Byte)(value >> 24));
            return res;
        }

        /// <summary>
        /// Lays out 14 bytes: the type in byte 0, a zero in byte 1, position little-endian in bytes
        /// 2–5, icosize little-endian in both bytes 6–7 and 8–9, and flags little-endian in bytes
        /// 10–13. For position 1 and icosize 32, bytes 2–9 are 01 00 00 00 20 00 20 00.
        /// </summary>
        public static Byte[] attachRenderData(tnefAttachType type, UInt32 position, UInt16 icosize, UInt32 flags)
        {
            Byte[] res = new Byte[14];
            res[0] = ((Byte)type);
            res[1] = ((Byte)0);
            res[2] = ((Byte)(position >> 0));
            res[3] = ((Byte)(position >> 8));
            res[4] = ((Byte)(position >> 16));
            res[5] = ((Byte)(position >> 24));
            res[6] = ((Byte)(icosize >> 0));
            res[7] = ((Byte)(icosize >> 8));
            res[8] = ((Byte)(icosize >> 0));
            res[9] = ((Byte)(icosize >> 8));
            res[10] = ((Byte)(flags >> 0));
            res[11] = ((Byte)(flags >> 8));
            res[12] = ((Byte)(flags >> 16));
            res[13] = ((Byte)(flags >> 24));
            return res;
        }

        /// <summary>
        /// Returns the writer on success, or null after tracing any exception. The writer is not
        /// closed, so attachment attributes can be added afterwards with embedOriginalTnefMessage.
        /// </summary>
        public static TnefWriter createTnefWarningMessageFromOriginal(
            Stream    src,
            Stream    dest,
            String    text,
            String    subj,
            String    sender)
        {
            TnefWriter    wrtr = null;
            
            try
            {
                Byte[]          tmp;
                // Loose compliance lets a non-conforming source be opened, but the copy loop below
                // still stops at the first non-compliant attribute.
                TnefReader      rdr = new TnefReader(src, System.Text.Encoding.Default.CodePage, TnefComplianceMode.Loose);
                int             mCP = System.Text.Encoding.UTF8.CodePage;
                System.Text.Encoding    mEnc = System.Text.Encoding.GetEncoding(mCP);
                Int16           aKey = rdr.AttachmentKey;

                // The output keeps the source's attachment key and declares the UTF-8 code page,
                // which the code page properties written below repeat.
                wrtr = new TnefWriter(dest, aKey, mCP, TnefWriterFlags.AllowAnyCodePage);
                wrtr.WriteTnefVersion();
                wrtr.WriteOemCodePage(mCP);
                
                while (rdr.ReadNextAttribute() && (rdr.ComplianceStatus == TnefComplianceStatus.Compliant))
                {
                    // Only message-level attributes are copied; the first attribute of any other
                    // level ends the loop, so the source's attachments are not carried over.
                    if (rdr.AttributeLevel != TnefAttributeLevel.Message)
                    {
                        // Reached end of message attributes.
                        break;
                    }

                    // Subject, body, OEM code page and TNEF version are dropped because this
                    // method writes its own; the default tag value is dropped as well.
                    if (excludedAttributes.Contains(rdr.AttributeTag))
                    {
                        continue;
                    }

                    if (rdr.AttributeTag == TnefAttributeTag.MapiProperties)
                    {
                        wrtr.StartAttribute(rdr.AttributeTag, rdr.AttributeLevel);

                        TnefPropertyReader  pr = rdr.PropertyReader;
                        while (pr.ReadNextProperty())
                        {
                            // Of the source's MAPI properties, only those listed in
                            // includedProperties are copied.
                            if (includedProperties.Contains(pr.PropertyTag))
                            {
                                wrtr.WriteProperty(pr);
                            }
                        }

                        // Subject and body are written as UTF-16 little-endian raw values after
                        // the copied properties, inside the same MapiProperties attribute; subj
                        // and text must not be null.
                        tmp = UnicodeEncoding.Unicode.GetBytes(subj.ToCharArray());
                        wrtr.StartProperty(TnefPropertyTag.SubjectW);
                        wrtr.StartPropertyValue();
                        wrtr.WritePropertyRawValue(tmp, 0, tmp.Length);

                        tmp = System.Text.Encoding.Unicode.GetBytes(text.ToCharArray());
                        wrtr.StartProperty(TnefPropertyTag.BodyW);
                        wrtr.StartPropertyValue();
                        wrtr.WritePropertyRawValue(tmp, 0, tmp.Length);
                        
                        // The UTF-8 code page number is written as four little-endian bytes and
                        // reused for both InternetCPID and MessageCodepage.
                        tmp = Uint32ToByteArray((UInt32) mCP);
                        wrtr.StartProperty(TnefPropertyTag.InternetCPID);
                        wrtr.StartPropertyValue();
                        wrtr.WritePropertyRawValue(tmp, 0, tmp.Length);

                        wrtr.StartProperty(TnefPropertyTag.MessageCodepage);
                        wrtr.StartPropertyValue();
                        wrtr.WritePropertyRawValue(tmp, 0, tmp.Length);
                        
                        // The sender address is written only when one is given; otherwise no
                        // SenderEmailAddressW property appears.
                        if (!string.IsNullOrEmpty(sender))
                        {
                            tmp = UnicodeEncoding.Unicode.GetBytes(sender.ToCharArray());
                            wrtr.StartProperty(TnefPropertyTag.SenderEmailAddressW);
                            wrtr.StartPropertyValue();
                            wrtr.WritePropertyRawValue(tmp, 0, tmp.Length);
                        }
                    }
                    else
                    {
                        // Other message-level attributes are copied unchanged.
                        wrtr.WriteAttribute(rdr);
                    }
                }
            }
            catch (Exception ex)
            {
                // On any exception the message is traced and null is returned instead of the
                // partly used writer.
                FSTrace.Trace(FSTrace.SEVR_ERR, "createTnefMessageFromOriginal() FAILED : {0}", ex.Message);
                wrtr = null;
            }

            return wrtr;
        }
        
        /// <summary>
        /// Appends one attachment to tnefWriter: render data and title attributes, then an
        /// Attachment attribute with name, method, position, flags and a data object holding the
        /// bytes of src from its current position to the end. Returns true only if every write
        /// finished; otherwise the exception is traced and false is returned.
        /// </summary>
        public static bool embedOriginalTnefMessage(
            TnefWriter  tnefWriter,
            Stream      src,
            String      name,
            UInt32      position)
        {
            bool    bRes = false;

            try
            {
                Byte[]  tmp;
                // The title attribute is encoded in the writer's message code page, while the
                // display name below is written as UTF-16.
                int     cp = tnefWriter.MessageCodePage;
                Encoding enc = System.Text.Encoding.GetEncoding(cp);

                // Render data uses the same position as RenderingPosition below and an icon size
                // of 32.
                tmp = attachRenderData(tnefAttachType.atypeFile, position, 32, 0);
                tnefWriter.StartAttribute(TnefAttributeTag.AttachRenderData, TnefAttributeLevel.Attachment);
                tnefWriter.WriteAttributeRawValue(tmp, 0, tmp.Length);

                tmp = enc.GetBytes(name.ToCharArray());
                tnefWriter.StartAttribute(TnefAttributeTag.AttachTitle, TnefAttributeLevel.Attachment);
                tnefWriter.WriteAttributeRawValue(tmp, 0, tmp.Length);

                tnefWriter.StartAttribute(TnefAttributeTag.Attachment, TnefAttributeLevel.Attachment);
                
                tmp = UnicodeEncoding.Unicode.GetBytes(name.ToCharArray());
                tnefWriter.StartProperty(TnefPropertyTag.DisplayNameW);
                tnefWriter.StartPropertyValue();
                tnefWriter.WritePropertyRawValue(tmp, 0, tmp.Length);

                // AttachMethod, RenderingPosition and AttachFlags each take a four-byte
                // little-endian integer.
                tmp = Uint32ToByteArray(5);
                tnefWriter.StartProperty(TnefPropertyTag.AttachMethod);
                tnefWriter.StartPropertyValue();
                tnefWriter.WritePropertyRawValue(tmp, 0, tmp.Length);

                tmp = Uint32ToByteArray(position);
                tnefWriter.StartProperty(TnefPropertyTag.RenderingPosition);
                tnefWriter.StartPropertyValue();
                tnefWriter.WritePropertyRawValue(tmp, 0, tmp.Length);

                tmp = Uint32ToByteArray(0);
                tnefWriter.StartProperty(TnefPropertyTag.AttachFlags);
                tnefWriter.StartPropertyValue();
                tnefWriter.WritePropertyRawValue(tmp, 0, tmp.Length);

                // The data object value starts with the 16 bytes of mapiMessageGUID, and the
                // source stream is appended to the same value.
                tnefWriter.StartProperty(TnefPropertyTag.AttachDataObj);
                tnefWriter.StartPropertyValue();
                tmp = mapiMessageGUID;
                tnefWriter.WritePropertyRawValue(tmp, 0, tmp.Length);

                copyStreamToPropertyRawValue(src, tnefWriter);

                bRes = true;
            }
            catch (Exception ex)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "embedOriginalTnefMessage() FAILED : {0}", ex.Message);
                bRes = false;
            }
            
            return bRes;
        }

        /// <summary>
        /// Copies src into the current property value in 8 KB reads until Read returns 0, flushes
        /// the writer and returns the byte count. A 20000-byte stream is written as 8192, 8192 and
        /// 3616 bytes, and 20000 is returned.
        /// </summary>
        internal static long copyStreamToPropertyRawValue(Stream src, TnefWriter dest)
        {
            long    subtotal = 0;
            int     part = 0;
            Byte[]  buf = new Byte[8192]; // 8 kb
            
            while ((part = src.Read(buf, 0, buf.Length)) > 0)
            {
                dest.WritePropertyRawValue(buf, 0, part);
                
                subtotal += part;
            }
            
            dest.Flush();
            
            return subtotal;
        }

        /// <summary>
        /// Source message attributes skipped during the copy in
        /// createTnefWarningMessageFromOriginal.
        /// </summary>
        public static Collection<TnefAttributeTag> excludedAttributes = new Collection<TnefAttributeTag>(new TnefAttributeTag[] {
            TnefAttributeTag.Body,
            default(TnefAttributeTag),
            TnefAttributeTag.Subject,
            TnefAttributeTag.OemCodepage,
            TnefAttributeTag.TnefVersion
        });

        /// <summary>
        /// The only source MAPI properties copied into the new message; all others, including the
        /// original subject and body properties, are left out.
        /// </summary>
        public static Collection<TnefPropertyTag> includedProperties = new Collection<TnefPropertyTag>(new TnefPropertyTag[] {
            TnefPropertyTag.TnefCorrelationKey,
            TnefPropertyTag.Importance,
            TnefPropertyTag.Priority,
            TnefPropertyTag.ClientSubmitTime,
            TnefPropertyTag.InternetMessageIdA,
            TnefPropertyTag.InternetMessageIdW,   
            TnefPropertyTag.CreationTime,
            TnefPropertyTag.MdbProvider,
        });

        /// <summary>
        /// Written unchanged as the first 16 bytes of the attachment data object in
        /// embedOriginalTnefMessage.
        /// </summary>
        public static Byte[] mapiMessageGUID = {0x07, 0x03, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46};
    }
}
