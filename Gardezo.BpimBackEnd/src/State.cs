/*
 * Holds settings in a PropertyBag layered over optional defaults and writes them back to a file a
 * short time after they change. Open binds a file name and loads it if present, property changes
 * schedule a single delayed Save, and Close flushes a pending save before unbinding the file.
 * Open, Save, Close and Import run under one lock, and load and save errors are swallowed, leaving
 * the in-memory values as they were. Subclasses override Init() to react whenever a new bag is
 * installed.
 */
using Gardezo.Platform;
using System;
using System.IO;
using Gardezo.BpimCommon;
using System.Threading.Tasks;
using System.Threading;
using System.ComponentModel;

namespace Gardezo.BpimBackEnd
{
    public class State
    {
        private object m_lock = new object();
        private string m_fileName;
        protected PropertyBag m_props;
        // Default values for properties if unspecified.
        protected PropertyBag m_defaults;
        /// <summary>
        /// 1 while a delayed save is scheduled and 0 otherwise; this collapses a burst of changes
        /// into one save.
        /// </summary>
        private int m_ignoreChanges;
        // Save configuration changes SaveDelay_ms after the first change notification.
        public State(string defaultsFileName)
        {
            if (!string.IsNullOrEmpty(defaultsFileName))
            {
                m_defaults = new PropertyBag(defaultsFileName);
            }
            SaveDelay_ms = 1000;
            // m_defaults stays null when no defaults file name is given, and that null is what the
            // new bag receives.
            Init(new PropertyBag(m_defaults));
        }

        public int SaveDelay_ms { get; set; }

        public void Open(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) { throw new ArgumentNullException("fileName"); }

            lock (m_lock)
            {
                m_fileName = fileName;
                if (System.IO.File.Exists(m_fileName))
                {
                    try
                    {
                        Import(m_fileName);
                        return;
                    }
                    catch (System.Exception)
                    {
                        // A file that fails to load leaves the current values in place but stays
                        // bound, and the next save writes the in-memory values to it.
                        return;
                    }
                }
            }
        }
        public void Save()
        {
            lock (m_lock)
            {
                if (!string.IsNullOrEmpty(m_fileName))
                {
                    try
                    {
                        Export(m_fileName);
                        return;
                    }
                    catch (System.Exception)
                    {
                        return;
                    }
                }
            }
        }

        public void Close()
        {
            lock (m_lock)
            {
                // A save still pending would find no file name, so it is written now.
                if (Volatile.Read(ref m_ignoreChanges) != 0)
                {
                    Save();
                }
                m_fileName = null;
            }
        }

        public void Import(string fileName)
        {
            lock (m_lock)
            {
                Init(new PropertyBag(fileName, m_defaults));
            }
        }

        public void Export(string fileName)
        {
            m_props.Write(fileName);
        }

        private void Init(PropertyBag props)
        {
            if (m_props != null)
            {
                // Unsubscribing the old bag stops its changes from scheduling saves once it has
                // been replaced.
                m_props.PropertyChanged -= OnPropertyChanged;
            }
            m_props = props;
            m_props.PropertyChanged += OnPropertyChanged;
            Init();
        }

        protected virtual void Init() { }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Interlocked.CompareExchange(ref m_ignoreChanges, 1, 0) == 0)
            {
                // Example: with SaveDelay_ms at 1000, changes at 0, 200 and 700 ms schedule one
                // save at about 1000 ms that writes all three; the flag is cleared before saving,
                // so a change at 1100 ms schedules the next one.
                Task.Delay(SaveDelay_ms).ContinueWith(cancellationToken =>
                {
                    m_ignoreChanges = 0;
                    Save();
                });
            }
        }

        public override string ToString()
        {
            return m_props.ToString();
        }
    }
}
