// Stand-in for Microsoft.Exchange.Data.Mime.MimeDocument (Microsoft.Exchange.Data.Common.dll):
// a MIME message loaded from a stream (parsed by MimeKit) into a tree of MimePart nodes, written back with WriteTo.
using System;
using System.IO;
using MimeKit;

namespace Microsoft.Exchange.Data.Mime
{
    public class MimeDocument : IDisposable
    {
        private MimePart rootPart;
        private MimeComplianceStatus complianceStatus;

        public MimePart RootPart
        {
            get { return rootPart; }
        }

        public MimeComplianceStatus ComplianceStatus
        {
            get { return complianceStatus; }
        }

        /// <summary>
        /// cachingMode is ignored in this stub, which parses the whole stream at once with MimeKit;
        /// in Exchange the mode sets how the source stream is cached.
        /// </summary>
        public void Load(Stream stream, CachingMode cachingMode)
        {
            complianceStatus = MimeComplianceStatus.Compliant;
            MimeEntity entity;
            try
            {
                entity = MimeEntity.Load(ParserOptions.Default, stream);
            }
            catch (FormatException)
            {
                complianceStatus = MimeComplianceStatus.MissingBodySeparator | MimeComplianceStatus.InvalidHeader;
                rootPart = new MimePart();
                return;
            }
            if (entity.Headers.Count == 0)
                complianceStatus |= MimeComplianceStatus.MissingBodySeparator | MimeComplianceStatus.InvalidHeader;
            if (entity is Multipart && string.IsNullOrEmpty(entity.ContentType.Boundary))
                complianceStatus |= MimeComplianceStatus.MissingBoundary;
            rootPart = MimePart.FromEntity(entity);
        }

        public long WriteTo(Stream stream)
        {
            MemoryStream data = new MemoryStream();
            rootPart.WriteTo(data);
            data.WriteTo(stream);
            return data.Length;
        }

        public void Dispose()
        {
            rootPart = null;
        }
    }
}
