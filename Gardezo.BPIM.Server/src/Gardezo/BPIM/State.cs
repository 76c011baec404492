/*
 * Keeps a property bag layered over optional defaults and writes it to a file shortly after
 * changes. Open binds the file and imports it, property changes schedule one delayed Save per
 * burst, and Close flushes a pending save before unbinding. Import swaps in a new bag, rewires the
 * change handler and calls the virtual Init hook.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Mirotix.Platform;

namespace Gardezo.BPIM {
  internal class State {
    string m_fileName;
    protected PropertyBag m_props, m_defaults;
    int m_ignoreChanges;  // 0 = live, else we are ignoring changes (since last saved)
    object m_lock = new object(); 

    // Interface
    public State(string defaultsFileName) {
      if (!String.IsNullOrEmpty(defaultsFileName)) {
        m_defaults = new PropertyBag(defaultsFileName);
      }
      SaveDelay_ms = 1000;
      // m_defaults is still null here when no defaults file name is given.
      Init(new PropertyBag(m_defaults));
    }
    public int SaveDelay_ms { get; set; }
    public void Open(String fileName) {
      if (String.IsNullOrEmpty(fileName)) {
        throw new ArgumentNullException("fileName");
      }
      lock (m_lock) {
        m_fileName = fileName;
        if (File.Exists(m_fileName)) {
          Import(m_fileName);
        }
      }
    }
    public void Save() {
      lock (m_lock) {
        if (m_fileName != null) {
          Export(m_fileName);
        }
      }
    }
    public void Close() {
      lock (m_lock) {
        // A nonzero flag means a delayed save is pending, so it is written now; the later timed
        // Save finds no file name and writes nothing.
        if (Volatile.Read(ref m_ignoreChanges) != 0) {
          Save();
        }
        m_fileName = null;
      }
    }

    public void Import(String fileName) {
      lock (m_lock) {
        Init(new PropertyBag(fileName, m_defaults));
      }
    }
    public void Export(String fileName) {
      m_props.Write(fileName);
    }

    private void Init(PropertyBag props) {
      if (m_props != null) {
        m_props.PropertyChanged -= OnPropertyChanged;
      }
      m_props = props;
      m_props.PropertyChanged += OnPropertyChanged;
      Init();
    }
    protected virtual void Init() {
    }
    private void OnPropertyChanged(object sender, PropertyChangedEventArgs e) {
      // Only the change that moves the flag from 0 to 1 schedules a save, and later changes in the
      // window share it. The flag is cleared before Save, so changes made during the write
      // schedule another.
      if (Interlocked.CompareExchange(ref m_ignoreChanges, 1, 0) == 0) {
        Task.Delay(SaveDelay_ms).ContinueWith((cancellationToken) => {
          m_ignoreChanges = 0;
          Save();
        });
      }
    }

    public override String ToString() {
      return m_props.ToString();
    }
  }
}
