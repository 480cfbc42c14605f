namespace utilities.Loggers
{
    /// <summary>
    /// Severity of a line written by Utils.Log.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Fatal,
    }
}
