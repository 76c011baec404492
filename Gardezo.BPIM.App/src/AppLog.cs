/*
 * Keeps an in-memory copy of the log for display and mirrors each entry to a file through Logger.
 * Every Log call appends a timestamped line to Text, whose setter raises PropertyChanged so
 * ServerViewModel can copy it, and then writes the entry to the file.
 */
using System;
using System.IO;
using System.ComponentModel;
using Mirotix.Platform;

namespace Gardezo.BPIM
{
    public class AppLog : ILogger, INotifyPropertyChanged
    {
        private string m_text;
        private Logger Logger;
        public AppLog(string logFileName)
        {
            Logger = new Logger();
            // A blank name skips the file; if opening it throws, only file logging is disabled and
            // in-memory logging still works.
            if (!string.IsNullOrWhiteSpace(logFileName))
            {
                try
                {
                    Logger.Stream = new StreamWriter(logFileName);
                    Logger.Enabled = true;
                }
                catch (Exception)
                {
                    Logger.Enabled = false;
                }
            }

            m_text = DateTime.Now.ToString() + "   Log created - " + SoftwareInfo.GetText() + "\r\n";
            Logger.Log(m_text);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Text
        {
            get
            {
                return m_text;
            }
            set
            {
                m_text = value;
                OnPropertyChanged("Text");
            }
        }

        public void Log(string value)
        {
            // Each entry adds a line of long time, three spaces and the message, so Text grows
            // until something replaces it.
            Text = Text + "\r\n" + DateTime.Now.ToLongTimeString() + "   " + value;
            Logger.Log(value);
        }

        public void Log(string format, params object[] args)
        {
            Text = Text + "\r\n" + DateTime.Now.ToLongTimeString() + "   " + string.Format(format, args);
            // The file logger gets the raw format and arguments and formats them itself.
            Logger.Log(format, args);
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
