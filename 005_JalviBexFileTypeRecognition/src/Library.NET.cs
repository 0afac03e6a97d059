namespace JalviBex.FileTypeRecognition
{
    /// <summary>
    /// Should be used for any logging
    /// </summary>
    /// <param name="severity">a severity level</param>
    /// <param name="message">a message</param>
    public delegate void LogHandler(int severity, string message);

}
