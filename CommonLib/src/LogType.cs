namespace CommonLib {
    /// <summary>
    /// Severity of a message reported to the Logger.
    /// </summary>
    public enum LogType {
        Error,
        Warning,
        CriticalError
    }
}
