namespace SystemLibrary
{
    /// <summary>
    /// The level of a log line. The libraries name the same levels in their own spelling.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// The log line shows the member's name, so renaming a member changes the log text.
        /// </summary>
        Debug,
        Startup,
        Info,
        Warning,
        Error,
        DEBUG_INFO,
        DEBUG_ERROR,
        INFO,
        ERROR,
        LL_INFO,
        LL_ERROR,
        LL_FATAL
    }
}
