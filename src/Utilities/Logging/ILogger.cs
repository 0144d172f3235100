namespace DeepL.Utilities.Logging
{
    /// <summary>
    /// Structured logger handed in by the application; each call takes a message template and its
    /// arguments.
    /// </summary>
    public interface ILogger
    {
        void Info(string messageTemplate, params object[] args);

        void Warning(string messageTemplate, params object[] args);

        void Error(string messageTemplate, params object[] args);

        void Fatal(string messageTemplate, params object[] args);
    }
}
