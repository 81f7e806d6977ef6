namespace Utilities
{
    using System;
    using System.Collections.Generic;

    public enum NotificationType
    {
        ExtLogger,
        CriticalWarnings
    }

    /// <summary>
    /// Hands each logged exception to the added loggers. Unless built with false, it also logs
    /// the application domain's unhandled exceptions itself.
    /// </summary>
    public class ExceptionLogger
    {
        private readonly List<TextFileLogger> loggers = new List<TextFileLogger>();

        // A fault inside a logger raises a first-chance exception, which the server logs again.
        [ThreadStatic]
        private static bool logging;

        public ExceptionLogger() : this(true)
        {
        }

        public ExceptionLogger(bool logUnhandledExceptions)
        {
            if (logUnhandledExceptions)
            {
                AppDomain.CurrentDomain.UnhandledException += (sender, e) => LogException((Exception)e.ExceptionObject);
            }
        }

        public NotificationType NotificationType { get; set; }

        public void AddLogger(TextFileLogger logger)
        {
            lock (loggers)
            {
                loggers.Add(logger);
            }
        }

        public void LogException(Exception exception)
        {
            if (logging)
                return;
            logging = true;
            try
            {
                TextFileLogger[] current;
                lock (loggers)
                {
                    current = loggers.ToArray();
                }
                foreach (var logger in current)
                {
                    logger.Log(exception.ToString());
                }
            }
            finally
            {
                logging = false;
            }
        }
    }
}
