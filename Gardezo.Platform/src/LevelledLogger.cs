using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using System;

namespace Gardezo.Platform
{
    public class LevelledLogger : ILevelledLogger
    {
        private readonly NLog.Logger m_logger;
        private readonly object m_lock = new object();

        private const string m_consoleTargetName = "consoleLog";

        public LevelledLogger() : this("", "", LogLevel.Info, false)
        {
        }

        /// <summary>
        /// Without both a name and a file, no file target is added and the class logger is used
        /// with whatever configuration is already in place. With saveHistoryFile the previous log
        /// file is kept as an archive at startup; without it the log file is continued.
        /// </summary>
        public LevelledLogger(string name, string logFile, LogLevel logLevel, bool enabled = true, bool saveHistoryFile = true)
        {
            Enabled = enabled;

            // Creates an empty configuration the first time, so later instances add their rules to
            // the same shared configuration.
            if (LogManager.Configuration == null)
                LogManager.Configuration = new LoggingConfiguration();
            var config = LogManager.Configuration;

            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(logFile))
            {
                m_logger = config.LogFactory.GetLogger(name);
                // Levels below Info also add a stack trace to every entry.
                Layout logLayout = logLevel < LogLevel.Info ? "${longdate}\t${level}\t${message:withexception=true}\t${stacktrace}"
                                                            : "${longdate}\t${level}\t${message:withexception=true}";

                // Archives when the file passes about 5 MB and (with saveHistoryFile) at startup, and keeps at most 3
                // archives. The archive name is the log name plus the date and a two-digit
                // sequence.
                var fileTarget = new FileTarget()
                {
                    Name = name,
                    FileName = logFile,
                    Layout = logLayout,
                    ArchiveAboveSize = 5000000,
                    ArchiveFileName = logFile,
                    ArchiveSuffixFormat = "_{1:yyyyMMdd}_{0:00}",
                    ArchiveOldFileOnStartup = saveHistoryFile,
                    MaxArchiveFiles = 3,
                    CreateDirs = true
                };

                config.AddRule(logLevel, LogLevel.Fatal, fileTarget, m_logger.Name);
            }
            else
                m_logger = LogManager.GetCurrentClassLogger();

            // Applies the new rule to loggers that were created before it.
            LogManager.ReconfigExistingLoggers();
        }

        public bool Enabled { get; set; }

        /// <summary>
        /// Log writes at Info level.
        /// </summary>
        public void Log(string value)
        {
            if (Enabled)
                LogInfo(value);
        }

        public void Log(string format, params object[] args)
        {
            if (Enabled)
                LogInfo(string.Format(format, args));
        }

        public void LogDebug(string value)
        {
            if (Enabled)
                m_logger?.Debug(value);
        }

        public void LogError(string value, Exception exception)
        {
            if (Enabled)
                m_logger?.Error(exception, value);
        }

        public void LogInfo(string value)
        {
            // Unlike the other methods, this one uses no null-conditional call on the logger.
            if (Enabled)
                m_logger.Info(value);
        }

        public void LogWarning(string value)
        {
            if (Enabled)
                m_logger?.Warn(value);
        }
    }
}
