// Part of the stand-in for Microsoft.Exchange.Data.Common.dll: the write stream that content write streams
// (MimePart, Body, Attachment, MailItem) hand out; what was written is committed when the stream is closed.
using System;
using System.IO;

namespace Microsoft.Exchange.Data.Mime
{
    internal sealed class CommitStream : MemoryStream
    {
        private Action<byte[]> commit;

        public CommitStream(Action<byte[]> commit)
        {
            this.commit = commit;
        }

        protected override void Dispose(bool disposing)
        {
            Action<byte[]> action = commit;
            commit = null;
            if (action != null)
                action(ToArray());
            base.Dispose(disposing);
        }
    }
}
