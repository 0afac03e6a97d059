/*
 * Exceptions that carry an ErrorCode, with a message built from that code's Desc text after the
 * prefix "FTR library error: ".
 */
using System;

namespace JalviBex.FileTypeRecognition
{
    [Serializable()]
    public class FTRException : ApplicationException
    {
        private ErrorCode code;
        /// <summary>
        /// Codes with no named member still get a message, ending in "unknown enum", rather than
        /// failing.
        /// </summary>
        public FTRException(ErrorCode err)
            : base("FTR library error: " + Helpers.GetEnumValueDesrc(err).Value)
        {
            this.code = err;
        }

        public ErrorCode Code
        {
            get
            {
				return this.code;
            }
        }

    }///class FTRException


    /// <summary>
    /// Exception that corresponds to a multile instances attempt
    /// </summary>
    [Serializable()]
    public class FTRMultipleInstanceException : FTRException
    {
        /// <summary>
        /// Always uses MultipleInstance, code 256, so its message is that member's Desc text.
        /// </summary>
        public FTRMultipleInstanceException():
            base(ErrorCode.MultipleInstance)
        {
        }
    }
}
