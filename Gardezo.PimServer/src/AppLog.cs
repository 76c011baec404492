/*
 * Wraps one NLog logger that writes to a size-archived file and keeps a Text string of on-screen
 * log lines that raises PropertyChanged for binding. The constructor replaces the global NLog
 * configuration with a single file target for levels Info to Fatal. EnableDebugLogging can later
 * widen that to Debug and add stack traces. Info, warning and error messages go both to the file
 * and to Text, while debug messages go to the file only.
 */
using Gardezo.Platform;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.ComponentModel;

namespace Gardezo.PimServer
{
    public class AppLog : ILevelledLogger, INotifyPropertyChanged
    {
        private string m_text;
        private const string m_consoleTargetName = "consoleLog";
        private const string m_fileTargetName = "fileLog";

        /// <summary>
        /// Static, so every AppLog shares it, and each constructor call resets the global
        /// LogManager configuration.
        /// </summary>
        private static readonly NLog.Logger m_logger = LogManager.GetCurrentClassLogger();

        public AppLog(string logFileName)
        {
            var loggingConfiguration = new LoggingConfiguration();
            // Archives when the file grows past about 5,000,000 bytes and on each startup, keeping
            // at most 3 archives.
            var fileTarget = new FileTarget()
            {
                Name = m_fileTargetName,
                FileName = logFileName,
                Layout = "${longdate}\t${level}\t${message:withexception=true}",
                ArchiveAboveSize = 5000000,                            // about 5MB
                ArchiveSuffixFormat = "_{1:yyyyMMdd}_{0:00}",
                ArchiveOldFileOnStartup = true,
                MaxArchiveFiles = 3,
                CreateDirs = true,
                KeepFileOpen = true,
            };

            // The rule matches only this logger's name, so other loggers are not written to the
            // file, and Debug stays off until EnableDebugLogging runs.
            loggingConfiguration.AddRule(LogLevel.Info, LogLevel.Fatal, fileTarget, m_logger.Name);
            LogManager.Configuration = loggingConfiguration;
            // Applies the new configuration to loggers already created, including the static
            // m_logger.
            LogManager.ReconfigExistingLoggers();
            // Starts the on-screen text with a header line in the same format that App's Clear
            // handler writes.
            m_text = $"{DateTime.Now}   Log created - {SoftwareInfo.GetText()}\r\n";

            m_logger.Info(SoftwareInfo.GetText());
        }

        public void EnableDebugLogging()
        {
            // If no target has this name, only the levels below change.
            var fileTarget = LogManager.Configuration.FindTargetByName<FileTarget>(m_fileTargetName);
            if (fileTarget != null)
            {
                fileTarget.Layout = "${longdate}\t${level}\t${message:withexception=true}\t${stacktrace}";
            }

            foreach (var rule in LogManager.Configuration.LoggingRules)
            {
                // Applies to every rule in the current global configuration, not only the one
                // added in the constructor.
                rule.EnableLoggingForLevels(LogLevel.Debug, LogLevel.Fatal);
            }

            LogManager.ReconfigExistingLoggers();
        }

        public string Text
        {
            get => m_text;
            set
            {
                m_text = value;
                // Raised on each append, so every LogInfo, LogWarning or LogError call sends one
                // change notification.
                OnPropertyChanged("Text");
            }
        }

        /// <summary>
        /// Assume the logger is an Info log
        /// </summary>
        /// <param name="value"></param>
        public void Log(string value)
        {
            LogInfo(value);
        }

        /// <summary>
        /// Assume the logger is an Info log
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void Log(string format, params object[] args)
        {
            // For example, Log("{0} of {1}", 3, 5) logs "3 of 5" at Info level.
            LogInfo(string.Format(format, args));
        }

        public void LogError(string value, Exception exception)
        {
            m_logger.Error(exception, value);
            // The file gets the full exception through the withexception layout, while Text gets
            // only its message on a new line.
            Text += $"{Environment.NewLine}{DateTime.Now.ToLongTimeString()} {value}.{Environment.NewLine}{exception.Message}";
        }

        public void LogWarning(string value)
        {
            m_logger.Warn(value);
            Text += Environment.NewLine + DateTime.Now.ToLongTimeString() + " " + value;
        }

        public void LogInfo(string value)
        {
            m_logger.Info(value);
            Text += Environment.NewLine + DateTime.Now.ToLongTimeString() + " " + value;
        }

        public void LogDebug(string value)
        {
            // Never added to Text, and dropped entirely until EnableDebugLogging is called.
            m_logger.Debug(value);
        }

        /// <summary>
        /// Property changed event handler
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
