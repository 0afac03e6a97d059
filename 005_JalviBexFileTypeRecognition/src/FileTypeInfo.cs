namespace JalviBex.FileTypeRecognition
{
    /// <summary>
    /// This structure contains information details relative to the file being tested.
    /// </summary>
    public class FileTypeInfo
    {
        #region	  POUBLIC DATA MEMBERS

        /// <summary>
        /// Specifies ext
        /// </summary>
        public string Extension;
        /// <summary>
        /// Specifies content_type
        /// </summary>
        public string ContentType;
        /// <summary>
        /// Specifies encoding_type
        /// </summary>
        public string EncodeType;
        /// <summary>
        /// Specifies desc
        /// </summary>
        public string Description;

        #endregion //POUBLIC DATA MEMBERS
    }
}
