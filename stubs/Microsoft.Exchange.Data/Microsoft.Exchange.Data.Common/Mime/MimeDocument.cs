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

        public void Load(Stream stream, CachingMode cachingMode)
        {
            MemoryStream data = new MemoryStream();
            stream.CopyTo(data);
            data.Position = 0;
            complianceStatus = MimeComplianceStatus.Compliant;
            MimeEntity entity;
            try
            {
                entity = MimeEntity.Load(ParserOptions.Default, data);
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
            CountingStream counter = new CountingStream(stream);
            rootPart.WriteTo(counter);
            return counter.Count;
        }

        public void Dispose()
        {
            rootPart = null;
        }

        private sealed class CountingStream : Stream
        {
            private readonly Stream inner;

            public CountingStream(Stream inner)
            {
                this.inner = inner;
            }

            public long Count { get; private set; }

            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { return Count; } }
            public override long Position { get { return Count; } set { throw new NotSupportedException(); } }
            public override void Flush() { inner.Flush(); }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }

            public override void Write(byte[] buffer, int offset, int count)
            {
                inner.Write(buffer, offset, count);
                Count += count;
            }
        }
    }
}
